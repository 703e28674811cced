/*
 * Rewrites the links in a downloaded HTML file so that they point at local copies.
 * TranslateToLocal loads the document, or takes it from a test hook. It removes the base element
 * and keeps that element's href to resolve relative links, and it can strip iframes and scripts.
 * It then passes script references, style blocks, style attributes and the listed link attributes
 * through LinkCollection.TranslateLinks. The callbacks of that method write each translated value
 * back into the DOM. Only when something changed is the title signature appended and the document
 * saved. _linkCollection is set at the start of each call and used by the helpers during that
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using HtmlAgilityPack;
using NCollectorStudio.Repository.Core;
using Garsalix.Parser;
using Garsalix.Parser.Web;
using Garsalix.Parser.Web.Css.Dom;
using Garsalix.Parser.Web.Javascript;

namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public class HtmlAgilityTranslator : IHtmlContentTranslator, ITranslator
    {
        // const strings
        private const string WEBRIPPER_TITLE_TEXT = " [NCollector Studio by Garsalix Software - Save the Web]";
        private LinkCollection _linkCollection;
        /// <summary>
        /// This array and the XPath below must name the same attributes: the XPath selects elements
        /// that carry any of them, and the array decides which attributes are tried on each
        /// selected element.
        /// </summary>
        private static readonly string[] _translatableAttributes = new[] { "href", "lowsrc", "src", "background", "data", "data-src", "data-original", "data-src-small", "data-src-normal" };
        private const string XPATH_TRANSLATABLE_HTMLATTRIBUTES = @"//*[@background or @lowsrc or @src or @href or @data or @data-src or @data-original or @data-src-small or @data-src-normal]";
        private const char PAGEANCHOR_INDICATOR = '#';
        private const string MAILTO_FRAGMENT = "mailto:";
        private const string JAVASCRIPT_FRAGMENT = "javascript:";

        /// <summary>
        /// Always false: links are resolved against the page's own address, not its source.
        /// </summary>
        public bool LinksRelativeToSource
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// CSS and JavaScript translation are on unless turned off.
        /// </summary>
        private bool _translateCss = true;
        public bool TranslateCss
        {
            get { return _translateCss; }
            set { _translateCss = value; }
        }

        private bool _translateJavascript = true;
        public bool TranslateJavascript
        {
            get { return _translateJavascript; }
            set { _translateJavascript = value; }
        }

        public bool RemoveFrames { get; set; }
        public bool RemoveJavascript { get; set; }
        /// <summary>
        /// When set, these hooks replace saving to disk and loading from disk.
        /// </summary>
        public Action<TranslationTask, HtmlDocument> SaveDocumentFunc; // this func is used for external tests
        public Func<TranslationTask, HtmlDocument> GetContentDocumentFunc; // this func is used for external tests

        // Get base element, remove base element and return href attributes value
        private string ReadBaseElement(HtmlDocument document)
        {
            // read base element and get base uri, we must append base element base uri to relative urls to make
            // them resolveable later.
            var node = document.DocumentNode.SelectSingleNode("//head/base[@href]");
            // Only the first base element in head that has an href is used. It is removed so the
            // local page does not resolve its rewritten relative links against the online base.
            if (node != null)
            {
                string baseUri = node.GetAttributeValue("href", "");
                node.Remove();
                return baseUri;
            }
            return null;
        }

        /// <summary>
        /// Returns the url unchanged when it is empty, when there is no base, when it starts with
        /// '/', or when it is not a well-formed relative reference; absolute URLs therefore pass
        /// through untouched.
        /// </summary>
        private string MakeResolvedUri(string url, string baseUri)
        {
            if (string.IsNullOrEmpty(url)) return url;

            if (!string.IsNullOrEmpty(baseUri) &&
                url[0] != '/' &&
                Uri.IsWellFormedUriString(url, UriKind.Relative))
            {
                // Resolved as a browser does: a base naming a document, or without a trailing
                // slash, stands for its folder. A relative base keeps its folder part, and the
                // result is resolved against the page's own address later.
                Uri absoluteBase;
                Uri.TryCreate(baseUri, UriKind.Absolute, out absoluteBase);
                return UrlUtil.ValidateValidAbsoluteUri(absoluteBase) ? new Uri(absoluteBase, url).AbsoluteUri : baseUri.Substring(0, baseUri.LastIndexOf('/') + 1) + url;
            }
            return url;
        }
            

        private static ILog Log = Utils.Log.For(typeof(HtmlAgilityTranslator));
        /// <summary>
        /// The steps run in a fixed order. Removal comes before translation, so when
        /// RemoveJavascript and TranslateJavascript are both on, the translation loop finds no
        /// scripts left. Everything is resolved with the base read first.
        /// </summary>
        public void TranslateToLocal(TranslationTask task, LinkCollection linkCollection)
        {
            _linkCollection = linkCollection;

            // A file that cannot be loaded is logged and skipped; nothing is written.
            var htmlDocument = GetContentDocument(task);
            if (htmlDocument == null)
            {
                Log.ErrorMessage("Html document was not successfully parsed, so will not perform offline translation.");
                return;
            }

            string baseUri = this.ReadBaseElement(htmlDocument);

            bool modified = false;

            // handle iframes
            if (RemoveFrames)
            {
                var iframes = htmlDocument.DocumentNode.SelectNodes("//iframe");
                if (iframes != null)
                {
                    foreach (var iframe in iframes)
                    {
                        iframe.Remove();
                        modified = true;
                    }
                }
            }

            // handle javascript removal
            if (RemoveJavascript)
            {
                var scripts = htmlDocument.DocumentNode.SelectNodes("//script");
                if (scripts != null)
                {
                    foreach (var script in scripts)
                    {
                        script.Remove();
                        modified = true;
                    }
                }

                // handle noscript tags
                var noscript = htmlDocument.DocumentNode.SelectNodes("//noscript");
                if (noscript != null)
                {
                    foreach (var node in noscript)
                    {
                        // Renaming to span keeps the fallback content in the page as ordinary
                        // markup once scripts are gone.
                        node.Name = "span";
                        modified = true;
                    }
                }
            }

            // translate script tags
            if (this.TranslateJavascript)
            {
                var scripts = htmlDocument.DocumentNode.SelectNodes("//script");
                if (scripts != null)
                {
                    foreach (var scriptNode in scripts)
                    {
                        bool currentNodeModified = false;
                        // References found in the script text are resolved against the base. The
                        // callback replaces each translated reference inside the section's code.
                        JavaScriptSection jsSection = new JavaScriptSection(scriptNode.InnerText, task.DocumentLink.RequestUri);
                        foreach (string reference in jsSection.GetReferences())
                        {
                            _linkCollection.TranslateLinks(task, this.MakeResolvedUri(reference, baseUri), (translatedUrl) =>
                            {
                                if(jsSection.ReplaceLink(translatedUrl, reference))
                                {
                                    currentNodeModified = true;
                                }
                            });
                        }

                        if (currentNodeModified)
                        {
                            var parent = scriptNode.ParentNode;
                            // A fresh node built from the rewritten code replaces the old one. The
                            // old attributes are copied over so that type, src and similar
                            // attributes are kept.
                            var newScriptNode = HtmlNode.CreateNode("<script>" + jsSection.JavaScriptCode + "</script>");
                            foreach (var attribute in scriptNode.Attributes)
                            {
                                newScriptNode.Attributes.Add(attribute);
                            }
                            parent.ReplaceChild(newScriptNode, scriptNode);
                            modified = true;
                        }
                    }
                }
            }

            // translate css
            if (this.TranslateCss)
            {
                // handle style tags
                var styles = htmlDocument.DocumentNode.SelectNodes("//style");
                if (styles != null)
                {
                    foreach (var styleNode in styles)
                    {
                        // The style block is parsed into imports and sections. It is written back
                        // only when at least one link inside it was translated.
                        CssDefinition cssDef = new CssDefinition(styleNode.InnerText);
                        bool currentNodeModified = false;
                        foreach (CssImport import in cssDef.Imports)
                        {
                            // Each iteration captures its own import in a local, so the callback
                            // updates the right one.
                            CssImport localCssImport = import;
                            if(_linkCollection.TranslateLinks(task, this.MakeResolvedUri(import.Value, baseUri), (translatedUrl) =>
                            {
                                localCssImport.Value = translatedUrl;
                            }))
                            {
                                currentNodeModified = true;
                            }
                        }

                        foreach (CssSection section in cssDef.Sections)
                        {
                            if (this.TranslateCssSection(task, section, baseUri))
                            {
                                currentNodeModified = true;
                            }
                        }

                        if (currentNodeModified)
                        {
                            StringBuilder sb = new StringBuilder();
                            cssDef.Write(sb);
                            var parent = styleNode.ParentNode;
                            var newStyleNode = HtmlNode.CreateNode("<style>" + sb.ToString() + "</style>");
                            foreach (var attrib in styleNode.Attributes)
                            {
                                newStyleNode.Attributes.Add(attrib);
                            }
                            parent.ReplaceChild(newStyleNode, styleNode);
                            modified = true;
                        }
                    }
                }

                // handle style attributes
                var elementsWithStyleAttrib = htmlDocument.DocumentNode.SelectNodes("//*[@style]");
                if (elementsWithStyleAttrib != null)
                {
                    foreach (var node in elementsWithStyleAttrib)
                    {
                        // An inline style is parsed as a single section and written back with CRLF
                        // pairs removed, which keeps the attribute value on one line.
                        CssSection section = new CssSection(node.Attributes["style"].Value);
                        if (this.TranslateCssSection(task, section, baseUri))
                        {
                            StringBuilder sb = new StringBuilder();
                            section.Write(sb);
                            node.Attributes["style"].Value = sb.ToString().Replace("\r\n", "");
                            modified = true;                
                        }
                    }
                }
            }

            // This final pass over link attributes runs after the script and style handling, so it
            // also rewrites attributes such as script src.
            var nodes = htmlDocument.DocumentNode.SelectNodes(XPATH_TRANSLATABLE_HTMLATTRIBUTES);
            if (nodes != null)
            {
                foreach (var node in nodes)
                {
                    foreach (string attrib in _translatableAttributes)
                    {
                        if (this.HandleAttributeNode(task, attrib, node, baseUri)) modified = true;
                    }
                }
            }

            // save if modified
            if (modified)
            {
                // The signature is added and the file written only when something changed; an
                // unchanged page stays on disk as it was.
                InsertWebripperSignature(htmlDocument); // edit content title
                this.SaveDocument(task, htmlDocument);
            }
        }

        /// <summary>
        /// Returns true when any URL inside the section was translated. Each URL pulled out of a
        /// value that contains "url" is swapped in by a plain string Replace over the whole value,
        /// so "url(a.png) url(a.png)" has both copies replaced on the first match.
        /// </summary>
        private bool TranslateCssSection(TranslationTask task, CssSection cssSection, string baseUri)
        {
            bool modified = false;
            // handle style attributes
            List<CssAttribute> linkAttributes = cssSection.GetAllLinkAttributes();
            foreach (var attrib in linkAttributes)
            {
                if (attrib.Value != null && attrib.Value.Contains("url"))
                {
                    foreach (var cssUrl in CssUtil.StripCssUrl(attrib.Value))
                    {
                        CssAttribute localcssAttribute = attrib;
                        // The loop values are copied into locals so each callback works on its own
                        // attribute and URL.
                        string localCssUrl = cssUrl;
                        if (!string.IsNullOrEmpty(cssUrl) && _linkCollection.TranslateLinks(task, this.MakeResolvedUri(cssUrl, baseUri), (translatedUrl) =>
                            {
                                localcssAttribute.Value = localcssAttribute.Value.Replace(localCssUrl, translatedUrl);
                            }))
                        {
                            modified = true;
                        }
                    }
                }
            }
            return modified;
        }

        
        private void SaveDocument(TranslationTask task, HtmlDocument htmlDocument)
        {
            if (this.SaveDocumentFunc != null)
            {
                this.SaveDocumentFunc(task, htmlDocument);
            }
            else
            {
                Log.InfoMessage(string.Format("Saving translated document to \"{0}\"", task.DocumentLink.LocalFullPath));
                try
                {
                    // Only IOException is caught and logged; any other exception reaches the
                    // caller.
                    htmlDocument.Save(task.DocumentLink.LocalFullPath);
                }
                catch (IOException x)
                {
                    Log.ErrorMessage(string.Format("An error occurred while saving translated document to \"{0}\". File might be in use by another process.", task.DocumentLink.LocalFullPath), x);
                }
            }
        }

        private bool HandleAttributeNode(TranslationTask task, string attribute, HtmlNode node, string baseUri)
        {
            if (node.Attributes[attribute] == null)
                return false;

            // The value is decoded first, so "&amp;" in a URL becomes "&" before the address is
            // looked up.
            string link = node.Attributes[attribute].DeEntitizeValue;
            if (IsUnTranslatable(link))
                return false;

            return _linkCollection.TranslateLinks(task, this.MakeResolvedUri(link, baseUri), (translatedUrl) =>
            {
                node.Attributes[attribute].Value = translatedUrl;
            });
        }

        /// <summary>
        /// Mail links, javascript: links, links starting with '#' and data URIs are left as they
        /// are.
        /// </summary>
        private bool IsUnTranslatable(string attributeValue)
        {
            return IsMailToLink(attributeValue) || 
                IsJavascriptFragment(attributeValue) || 
                IsPageAnchorLink(attributeValue) ||
                ParserUtils.IsDataUri(attributeValue);
        }

        private bool IsPageAnchorLink(string currentLink)
        {
            //this is here because if it's an internal link we keep it intact 
            return currentLink.Length > 0 && currentLink[0] == PAGEANCHOR_INDICATOR;
        }

        private static bool IsJavascriptFragment(string currentLink)
        {
            // The check ignores case and matches anywhere in the string, so "JavaScript:void(0)"
            // is skipped, and so is any URL that merely contains that text.
            return currentLink.IndexOf(JAVASCRIPT_FRAGMENT, StringComparison.OrdinalIgnoreCase) != -1;
        }

        private static bool IsMailToLink(string currentLink)
        {
            return currentLink.IndexOf(MAILTO_FRAGMENT, StringComparison.OrdinalIgnoreCase) != -1;
        }

        private void InsertWebripperSignature(HtmlDocument contentDocument)
        {
            try
            {
                // The signature is appended to every child of every title element, e.g. "Home"
                // becomes "Home [NCollector Studio ...]". A failure here is only logged as a
                // warning, and saving still goes ahead.
                HtmlNodeCollection titles = contentDocument.DocumentNode.SelectNodes("//title");
                if (titles != null)
                {
                    foreach (HtmlNode htmlNode in titles)
                    {
                        if (htmlNode.ChildNodes != null)
                        {
                            foreach (HtmlNode node in htmlNode.ChildNodes)
                            {
                                node.InnerHtml += WEBRIPPER_TITLE_TEXT;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Log.WarningMessage("Failed to insert signature to the page");
            }
        }

        private HtmlDocument GetContentDocument(TranslationTask task)
        {
            if (this.GetContentDocumentFunc != null)
            {
                return this.GetContentDocumentFunc(task);
            }
            // An empty encoding name falls back to UTF-8. An unknown name throws here, outside the
            // try block below.
            System.Text.Encoding encoding = string.IsNullOrEmpty(task.DocumentLink.EncodingName) ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(task.DocumentLink.EncodingName);

            var contentDocument = new HtmlDocument();
            contentDocument.OptionCheckSyntax = false;
            Log.InfoMessage(string.Format("Loading document \"{0}\" for translation using charset \"{1}\".", task.DocumentLink.LocalFullPath, encoding));
            try
            {
                contentDocument.Load(task.DocumentLink.LocalFullPath, encoding);
            }
            catch (Exception x)
            {
                // I/O and access errors are logged and turn into null, which the caller treats as
                // "skip". All other exceptions are rethrown.
                if (x is FileNotFoundException || x is IOException || x is UnauthorizedAccessException)
                {
                    Log.ErrorMessage(string.Format("Not able to load html document for translation from file \"{0}\"", task.DocumentLink.LocalFullPath), x);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            return contentDocument;
        }
    }
}
