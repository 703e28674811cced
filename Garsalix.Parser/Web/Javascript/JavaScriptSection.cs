/*
 * Holds script text, given directly or read from a file, and lists the string literals in it that
 * read as addresses. ReplaceLink changes quoted addresses in the text, and SaveDocument writes the
 * text with the file's encoding, which is UTF-8 by default. Each address keeps the exact text
 * between its quotes, escapes included, so a value from GetReferences can be handed back to
 * ReplaceLink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Garsalix.Parser.Web.Javascript
{
    /// <summary>
    /// Script code and the address strings in it.
    /// </summary>
    public class JavaScriptSection
    {
        /// <summary>
        /// Group 2 is the text between matching quotes; a backslash escapes the next character, and
        /// a literal may not span a line.
        /// </summary>
        private static readonly Regex _stringLiteral = new Regex(@"([""'])((?:\\.|(?!\1)[^\\\r\n])*)\1");
        private readonly Uri _baseUri;
        private readonly Encoding _encoding = Encoding.UTF8;

        public JavaScriptSection(string code, string uri)
        {
            JavaScriptCode = code ?? "";
            // A uri that is not absolute leaves the base null, and then the candidates are not
            // checked against it.
            Uri.TryCreate(uri, UriKind.Absolute, out _baseUri);
            SuccessfullyParsed = true;
        }

        public JavaScriptSection(string path, string uri, Encoding encoding)
        {
            _encoding = encoding ?? Encoding.UTF8;
            Uri.TryCreate(uri, UriKind.Absolute, out _baseUri);
            try
            {
                // On an I/O or access error JavaScriptCode stays null and SuccessfullyParsed
                // false, and GetReferences then finds nothing.
                JavaScriptCode = File.ReadAllText(path, _encoding);
                SuccessfullyParsed = true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        public string JavaScriptCode { get; private set; }

        public bool SuccessfullyParsed { get; private set; }

        /// <summary>
        /// The string literals that read as addresses and resolve against the script's address,
        /// each once.
        /// </summary>
        public List<string> GetReferences()
        {
            var references = new List<string>();
            foreach (Match match in _stringLiteral.Matches(JavaScriptCode ?? ""))
            {
                string value = match.Groups[2].Value;
                // Candidates keep the order of their first appearance; when there is a base, each
                // must also combine with it into a valid address.
                if (!references.Contains(value) && ParserUtils.IsAddress(value) && (_baseUri == null || Uri.TryCreate(_baseUri, value, out _)))
                {
                    references.Add(value);
                }
            }
            return references;
        }

        /// <summary>
        /// Replaces every string literal that holds oldLink; false when there was none.
        /// </summary>
        public bool ReplaceLink(string newLink, string oldLink)
        {
            string code = JavaScriptCode;
            foreach (char quote in "\"'")
            {
                // Only the quoted form is replaced, wherever it stands in the code, so the same
                // text inside a longer literal is left alone.
                code = code.Replace(quote + oldLink + quote, quote + newLink + quote);
            }
            bool replaced = code != JavaScriptCode;
            JavaScriptCode = code;
            return replaced;
        }

        public void SaveDocument(string path)
        {
            File.WriteAllBytes(path, _encoding.GetBytes(JavaScriptCode));
        }
    }
}
