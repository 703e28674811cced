/*
 * Loads a stylesheet file into a CssDefinition with the given encoding, or UTF-8 when it is null,
 * and writes it back with that same encoding.
 */
using System;
using System.IO;
using System.Text;

namespace Garsalix.Parser.Web.Css.Dom
{
    /// <summary>
    /// A stylesheet file.
    /// </summary>
    public class CssDocument
    {
        private readonly Encoding _encoding;

        public CssDocument(string path, Encoding encoding)
        {
            _encoding = encoding ?? Encoding.UTF8;
            try
            {
                // An I/O or access error leaves SuccessfullyParsed false and CssDefinition null.
                CssDefinition = new CssDefinition(File.ReadAllText(path, _encoding));
                SuccessfullyParsed = true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        public bool SuccessfullyParsed { get; private set; }

        public CssDefinition CssDefinition { get; private set; }

        public void SaveDocument(string path)
        {
            var sb = new StringBuilder();
            CssDefinition.Write(sb);
            // GetBytes adds no byte order mark, so the saved file starts with the first character
            // of the text.
            File.WriteAllBytes(path, _encoding.GetBytes(sb.ToString()));
        }
    }
}
