/*
 * Adapts memoQ's synchronous ISession calls to the asynchronous API client. Each batch of segments
 * is converted to XML and sent through TelnerioApiClient with the credentials and general settings
 * from the options. The results are mapped back to memoQ segments with a confidence for each, and
 * a failing primary request falls back to the VCAT path on TelnerioMTEngine. Each call runs under
 * a token linked to a session-wide source, so Dispose cancels in-flight work, and a five-minute
 * limit per call becomes a TimeoutException. A failure in a batch is reported as an MTException
 * attached to every result of that batch instead of being thrown.
 */
using MemoQ.Addins.Common.DataStructures;
using MemoQ.Addins.Common.Utils;
using MemoQ.MTInterfaces;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace JalleBex
{
    public class TelnerioMTSession : ISession, IDisposable
    {
        /// <summary>
        /// Confidence given when the API text could not be parsed as segment XML and was used as
        /// plain text instead.
        /// </summary>
        private const double DegradedConfidence = 0.5;
        private static readonly TimeSpan TranslateCallTimeout = TimeSpan.FromMinutes(5);

        private string srcLangCode;
        private string trgLangCode;

        private TelnerioMTOptions options;
        private TelnerioApiClient apiClient;

        // Cancelled by Dispose(); propagated into every TranslateCorrectSegment call so
        // in-flight API requests are aborted when memoQ releases the engine.
        private readonly CancellationTokenSource sessionCts = new CancellationTokenSource();

        public TelnerioMTSession(string srcLangCode, string trgLangCode, TelnerioMTOptions options)
        {
            this.srcLangCode = srcLangCode;
            this.trgLangCode = trgLangCode;

            this.options = options;
            this.apiClient = new TelnerioApiClient(options);
        }

        /// <summary>
        /// Translates segments via the configured API. On failure, falls back to the VCAT endpoint.
        /// </summary>
        private async Task<string[]> TranslateWithFallbackAsync(string[] textsToTranslate, Segment[] originalSegments, bool handleXml, CancellationToken cancellationToken)
        {
            try
            {
                // Any exception here, cancellation included, is caught below and retried through
                // the VCAT path with the same token.
                return await apiClient.TranslateAsync(
                    options.SecureSettings.Email,
                    options.SecureSettings.Password,
                    srcLangCode,
                    trgLangCode,
                    textsToTranslate,
                    options.GeneralSettings.Domain,
                    options.GeneralSettings.Formality,
                    options.GeneralSettings.SelectedMemoryIds,
                    options.GeneralSettings.SelectedGlossaryId,
                    handleXml,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("TelnerioMT: primary translation request failed ({0}: {1}), falling back to VCAT endpoint.", ex.GetType().Name, ex.Message);
                return await TelnerioMTEngine.TryTranslateViaVcatAsync(srcLangCode, trgLangCode, textsToTranslate, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Synchronous entry point for memoQ's <see cref="ISession"/> interface. The async
        /// translation flow is run on the thread pool and its result is awaited here.
        /// Cancellation flows from the session (see Dispose) and from a per-call timeout,
        /// which surfaces as a <see cref="TimeoutException"/>.
        /// </summary>
        private string[] RunTranslateSync(string[] textsToTranslate, Segment[] originalSegments, bool handleXml)
        {
            using CancellationTokenSource callCts = CancellationTokenSource.CreateLinkedTokenSource(sessionCts.Token);
            try
            {
                // The linked source is cancelled either by Dispose through sessionCts or by this
                // timer, whichever comes first.
                callCts.CancelAfter(TranslateCallTimeout);
                // Task.Run keeps the awaits off the calling thread's context, and
                // GetAwaiter().GetResult() rethrows the original exception instead of wrapping it
                // in an AggregateException.
                return Task.Run(async () => await TranslateWithFallbackAsync(textsToTranslate, originalSegments, handleXml, callCts.Token).ConfigureAwait(false)).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (callCts.IsCancellationRequested && !sessionCts.IsCancellationRequested)
            {
                // The filter tells the two cancellation sources apart: it reports a timeout only
                // when the call's own timer fired and the session is still alive; cancellation
                // from Dispose propagates as OperationCanceledException.
                throw new TimeoutException($"Telnerio translation request timed out after {TranslateCallTimeout.TotalSeconds:F0} seconds.");
            }
        }

        public TranslationResult TranslateCorrectSegment(Segment segm, Segment tmSource, Segment tmTarget)
        {
            // Single-segment calls go through the batch path and take its only result.
            return TranslateCorrectSegment(new[] { segm }, new[] { tmSource }, new[] { tmTarget })[0];
        }

        public TranslationResult[] TranslateCorrectSegment(Segment[] segs, Segment[] tmSources, Segment[] tmTargets)
        {
            if (segs == null || segs.Length == 0)
            {
                return new TranslationResult[0];
            }

            TranslationResult[] results = new TranslationResult[segs.Length];

            try
            {
                // Segments are sent as XML so inline tags survive the round trip, and each source
                // segment's ITags are used to rebuild them.
                var segmentsAsXml = segs.Select(s => SegmentXMLConverter.ConvertSegment2Xml(s, true, false)).ToArray();

                var translations = RunTranslateSync(segmentsAsXml, segs, true);

                for (int i = 0; i < segs.Length; i++)
                {
                    results[i] = new TranslationResult();

                    // A missing or blank translation gets the source text copied with confidence
                    // 0; for example, the third of three segments gets this when the API returns
                    // only two strings.
                    if (translations != null && i < translations.Length && !string.IsNullOrWhiteSpace(translations[i]))
                    {
                        try
                        {
                            results[i].Translation = SegmentXMLConverter.ConvertXML2Segment(translations[i], segs[i].ITags);
                            // confidence is a 0..1 scale
                            results[i].Confidence = 1d;
                        }
                        catch (Exception convEx)
                        {
                            // Bad XML from the API (e.g. unescaped <, missing tags) — fall through to raw string
                            Trace.TraceWarning("TelnerioMT: XML→Segment conversion failed (segment {0}), falling back to plain text. {1}", i, convEx);
                            results[i].Translation = SegmentBuilder.CreateFromTrimmedStringAndITags(translations[i], segs[i].ITags);
                            results[i].Confidence = DegradedConfidence;
                        }
                    }
                    else
                    {
                        results[i].Translation = SegmentBuilder.CreateFromTrimmedStringAndITags(segs[i].PlainText, segs[i].ITags);
                        results[i].Confidence = 0d;
                    }
                }
            }
            catch (Exception ex)
            {
                var mtException = new MTException(
                    string.Format(LocalizationHelper.Instance.GetResourceString("NetworkError"), ex.Message),
                    $"A network error occurred ({ex.Message}).",
                    ex);

                // Any exception from the request or from the plain-text rebuild, the timeout
                // included, lands here; every slot gets the same exception, and slots filled
                // before the failure keep their translation.
                for (int i = 0; i < results.Length; ++i)
                {
                    if (results[i] == null) results[i] = new TranslationResult();
                    results[i].Exception = mtException;
                }
            }

            return results;
        }

        /// <summary>
        /// Cancels in-flight API translation requests and releases the API client.
        /// </summary>
        public void Dispose()
        {
            try { sessionCts.Cancel(); }
            catch (Exception ex)
            {
                // Cancel throws only if a registered callback throws; log so a real leak is visible.
                Trace.TraceWarning("TelnerioMT: session cancellation threw during Dispose. {0}", ex);
            }
            // Disposed after Cancel so that callbacks registered by in-flight requests run first;
            // the API client is released last.
            sessionCts.Dispose();
            apiClient?.Dispose();
        }
    }
}
