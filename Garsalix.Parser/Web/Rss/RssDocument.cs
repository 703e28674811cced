/*
 * Loads an RSS or Atom feed as XML and, in one pass over all its elements, keeps a reference to
 * each node that holds an address: item and entry links, enclosure url attributes and image url
 * elements. Reading, replacing and saving all go through these nodes, so replaced addresses are
 * written back into the same XML tree. A feed that fails to load leaves the document null,
 * SuccessfullyParsed false and the reference list empty, so lookups find nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Garsalix.Parser.Web.Rss
{
    /// <summary>
    /// A RSS or Atom feed with the addresses of its item links, enclosures and images.
    /// </summary>
    public class RssDocument
    {
        private readonly Encoding _encoding = Encoding.UTF8;
        private readonly XDocument _document;
        /// <summary>
        /// The element or attribute holding each address, and whether it is embedded.
        /// </summary>
        private readonly List<KeyValuePair<XObject, bool>> _references = new List<KeyValuePair<XObject, bool>>();

        public RssDocument(string path, Encoding encoding)
        {
            _encoding = encoding ?? Encoding.UTF8;
            try
            {
                // This StreamReader overload also honours a byte order mark at the start of the
                // file ahead of the given encoding.
                using (var reader = new StreamReader(path, _encoding))
                {
                    _document = Read(XDocument.Load(reader));
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException)
            {
            }
        }

        internal RssDocument(string xml)
        {
            try
            {
                _document = Read(XDocument.Parse(xml));
            }
            catch (XmlException)
            {
            }
        }

        public bool SuccessfullyParsed
        {
            get { return _document != null; }
        }

        public List<string> GetReferences()
        {
            // Each address appears once, without its embedded flag.
            return GetLinks().Select(link => link.Key).Distinct().ToList();
        }

        /// <summary>
        /// Replaces every address equal to oldLink; false when there was none.
        /// </summary>
        public bool ReplaceLink(string newLink, string oldLink)
        {
            bool replaced = false;
            // Values are compared after trimming, so a match that has surrounding whitespace is
            // replaced as a whole, and the whitespace is lost.
            foreach (XObject reference in _references.Select(r => r.Key).Where(r => GetValue(r) == oldLink))
            {
                if (reference is XAttribute attribute)
                {
                    attribute.Value = newLink;
                }
                else
                {
                    ((XElement)reference).Value = newLink;
                }
                replaced = true;
            }
            return replaced;
        }

        public void SaveDocument(string path)
        {
            using (var writer = new StreamWriter(path, false, _encoding))
            {
                _document.Save(writer);
            }
        }

        internal IEnumerable<KeyValuePair<string, bool>> GetLinks()
        {
            // Gives pairs of trimmed address and embedded flag in document order; empty values are
            // dropped and duplicates are kept.
            return _references.Select(r => new KeyValuePair<string, bool>(GetValue(r.Key), r.Value)).Where(link => link.Key.Length > 0);
        }

        private static string GetValue(XObject reference)
        {
            return (reference is XAttribute attribute ? attribute.Value : ((XElement)reference).Value).Trim();
        }

        private XDocument Read(XDocument document)
        {
            foreach (XElement element in document.Descendants())
            {
                // Elements are matched by local name only, so Atom's namespaced elements match as
                // well as plain RSS ones.
                string name = element.Name.LocalName;
                string parent = element.Parent?.Name.LocalName;
                XObject reference = null;
                if (name == "link" && (parent == "item" || parent == "entry"))
                {
                    // RSS gives the address as text, Atom in href.
                    reference = (XObject)element.Attribute("href") ?? element;
                }
                else if (name == "enclosure")
                {
                    // An enclosure without a url attribute gives null and is not recorded.
                    reference = element.Attribute("url");
                }
                else if (name == "url" && parent == "image")
                {
                    reference = element;
                }
                if (reference != null)
                {
                    // Enclosures and image urls are embedded; links are external.
                    _references.Add(new KeyValuePair<XObject, bool>(reference, name != "link"));
                }
            }
            return document;
        }
    }
}
