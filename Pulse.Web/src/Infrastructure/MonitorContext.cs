using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Pulse.Web.Infrastructure
{
    // Turns a monitor's raw context XML into a bounded, display-safe summary. The XML is
    // UNTRUSTED input, so the summary is bounded (count + per-value length) and the
    // document is parsed without an XmlResolver.
    public static class MonitorContext
    {
        /// <summary>
        /// One display row: k is the label, v the bounded value.
        /// </summary>
        public class Pair { public string k; public string v; }

        public class Summary
        {
            public string type;          // the root element's "type" attribute
            public List<Pair> values;    // flattened name/value pairs
            public string raw;           // the bounded original XML, for the verbatim details
            public string error;         // a parse failure, when the XML did not read
        }

        private const int MaxValues = 40;
        private const int MaxValueChars = 400;
        /// <summary>
        /// Kept at 20000 characters plus an ellipsis, so the verbatim details stay bounded whatever
        /// size the monitor sends.
        /// </summary>
        private const int MaxRawChars = 20000;

        public static Summary Summarise(string xml)
        {
            var summary = new Summary { values = new List<Pair>(), raw = Trim(xml, MaxRawChars) };
            // Blank input returns null, not an empty summary; callers must handle both.
            if (string.IsNullOrWhiteSpace(xml)) return null;
            XmlDocument doc;
            XmlElement root;
            try
            {
                // With no resolver, external entities and DTD references are not fetched while
                // loading.
                doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);
            }
            catch (Exception ex)
            {
                // The parser's message is passed on so the page shows where the XML broke.
                summary.error = "Context is not well-formed XML (" + ex.Message + ")";
                return summary;
            }
            root = doc.DocumentElement;
            if (root == null) return summary;
            summary.type = Attr(root, "type");
            Collect(root, summary.values, 0);
            // A root with text only, such as <Ctx>42</Ctx>, becomes a single "Value" pair.
            if (summary.values.Count == 0 && !string.IsNullOrWhiteSpace(root.InnerText))
                summary.values.Add(new Pair { k = "Value", v = Trim(root.InnerText.Trim(), MaxValueChars) });
            return summary;
        }

        // A leaf element's text is its value (or, when it has none, its attributes are);
        // a container element recurses.
        private static void Collect(XmlNode node, List<Pair> into, int depth)
        {
            // Nesting deeper than 8 levels and anything past 40 pairs is dropped without an error.
            if (depth > 8 || into.Count >= MaxValues) return;
            foreach (XmlNode child in node.ChildNodes)
            {
                if (into.Count >= MaxValues) return;
                var el = child as XmlElement;
                if (el == null) continue;
                string name = Attr(el, "Name");
                if (string.IsNullOrEmpty(name)) name = Attr(el, "Property");
                // Only child elements make a container; text and comments beside them do not.
                bool leaf = !el.ChildNodes.Cast<XmlNode>().Any(n => n is XmlElement);
                if (leaf)
                {
                    string text = (el.InnerText ?? "").Trim();
                    string label = !string.IsNullOrEmpty(name) ? name : el.LocalName;
                    if (text.Length > 0)
                        into.Add(new Pair { k = label, v = Trim(text, MaxValueChars) });
                    else
                    {
                        foreach (XmlAttribute a in el.Attributes)
                        {
                            // Only Name and type are skipped, so a Property attribute used for the
                            // label is also listed again as its own value.
                            if (a.LocalName == "Name" || a.LocalName == "type") continue;
                            // The count is rechecked per attribute, since one empty element can
                            // carry many attributes.
                            if ((a.Value ?? "").Trim().Length > 0 && into.Count < MaxValues)
                                into.Add(new Pair { k = label + " · " + a.LocalName, v = Trim(a.Value, MaxValueChars) });
                        }
                    }
                }
                else
                    Collect(el, into, depth + 1);
            }
        }

        private static string Attr(XmlElement el, string name)
        {
            XmlAttribute a = el.Attributes[name];
            return a == null ? "" : a.Value;
        }

        private static string Trim(string s, int max)
        {
            s = s ?? "";
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }
    }
}
