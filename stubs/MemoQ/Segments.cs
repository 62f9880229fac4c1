// Stand-in for memoQ's plugin SDK (MemoQ.Addins.Common.DataStructures and .Utils): segments with
// inline tags, their XML form and back. Formatting is not modelled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MemoQ.Addins.Common.DataStructures;

namespace MemoQ.Addins.Common.DataStructures
{
    public enum InlineTagTypes
    {
        Open,
        Close,
        Empty,
    }

    public class InlineTag
    {
        public InlineTagTypes TagType { get; }
        public int Id { get; }

        public InlineTag(InlineTagTypes tagType, int id)
        {
            TagType = tagType;
            Id = id;
        }
    }

    /// <summary>
    /// A segment is a run of text pieces (strings) and inline tags, in order.
    /// </summary>
    public class Segment
    {
        public IReadOnlyList<object> Elements { get; }

        public Segment(params object[] elements)
        {
            Elements = elements;
        }

        public string PlainText
        {
            get { return string.Concat(Elements.OfType<string>()); }
        }

        public InlineTag[] ITags
        {
            get { return Elements.OfType<InlineTag>().ToArray(); }
        }
    }
}

namespace MemoQ.Addins.Common.Utils
{
    /// <summary>
    /// Text is escaped; each inline tag is one empty element, bpt, ept or ph, carrying its id.
    /// </summary>
    public static class SegmentXMLConverter
    {
        // Indexed by InlineTagTypes.
        private static readonly string[] TagElementNames = { "bpt", "ept", "ph" };

        public static string ConvertSegment2Xml(Segment segment, bool includeTags, bool includeFormatting)
        {
            StringBuilder xml = new StringBuilder();
            foreach (object element in segment.Elements)
            {
                if (element is InlineTag tag)
                {
                    if (includeTags)
                        xml.Append($"<{TagElementNames[(int)tag.TagType]} id=\"{tag.Id}\"/>");
                }
                else
                {
                    xml.Append(((string)element).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
                }
            }
            return xml.ToString();
        }

        /// <summary>
        /// Puts the original tags back by their id; throws on malformed XML or a tag that is not
        /// among itags.
        /// </summary>
        public static Segment ConvertXML2Segment(string xml, InlineTag[] itags)
        {
            List<object> elements = new List<object>();
            using XmlReader reader = XmlReader.Create(new StringReader("<seg>" + xml + "</seg>"));
            reader.Read();
            while (reader.Read() && reader.Depth > 0)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    int tagType = Array.IndexOf(TagElementNames, reader.Name);
                    string id = reader.GetAttribute("id");
                    InlineTag tag = itags?.FirstOrDefault(t => (int)t.TagType == tagType && t.Id.ToString() == id);
                    if (tag == null || !reader.IsEmptyElement)
                        throw new FormatException($"Unknown inline tag <{reader.Name} id=\"{id}\"> in segment XML.");
                    elements.Add(tag);
                }
                else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.SignificantWhitespace)
                {
                    elements.Add(reader.Value);
                }
            }
            return new Segment(elements.ToArray());
        }
    }

    public static class SegmentBuilder
    {
        /// <summary>
        /// The text becomes the segment's text and the inline tags follow it, so none is lost.
        /// </summary>
        public static Segment CreateFromTrimmedStringAndITags(string text, InlineTag[] itags)
        {
            return new Segment(new object[] { text }.Concat(itags ?? new InlineTag[0]).ToArray());
        }
    }
}
