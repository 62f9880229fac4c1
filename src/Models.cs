/*
 * Joins URL parts and defines the formality levels, with All listing them in order.
 */
namespace JalleBex
{
    internal static class UrlUtil
    {
        public static string Combine(string baseUrl, string suffix)
        {
            // A blank base returns the suffix unchanged, even when it is null.
            if (string.IsNullOrWhiteSpace(baseUrl))
                return suffix;
            baseUrl = baseUrl.TrimEnd('/');
            suffix = suffix?.TrimStart('/') ?? string.Empty;
            return baseUrl + "/" + suffix;
        }
    }

    internal static class Formality
    {
        public const string Auto = "auto";
        public const string Formal = "formal";
        public const string Informal = "informal";

        public static readonly string[] All = new[] { Auto, Formal, Informal };
    }
}
