/*
 * Maps between MIME types and file extensions using a text file that is read once, and classifies
 * MIME type strings as HTML, JavaScript, CSS or RSS. Init stores the file path and builds the
 * single shared instance. Its constructor fills two dictionaries: one from each MIME type to its
 * default extension, and one from every listed extension back to its MIME type. Lookups drop any
 * parameters after a semicolon, while the classification methods match by prefix against fixed
 * lists. The path is read only in the constructor, so Init must run before any other GetInstance
 * call, or the cached instance keeps empty dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.NCollector.Core
{
    /// <summary>
    /// Singleton class for getting Mime information, needs mimetypes.txt in file folder
    /// </summary>
    public sealed class MimeHelper
    {
        private static MimeHelper _instance;

        /// <summary>
        /// Prefixes are checked case-insensitively by IsJavascriptMimetype, so
        /// "application/javascript; charset=utf-8" matches because only the start is compared.
        /// </summary>
        private static readonly List<string> _javascriptMimeTypes = new List<string>
            {
                "text/javascript","application/javascript", "application/x-javascript"
            };

        private static readonly List<string> _cssMimeTypes = new List<string>
            {
                "text/css"
            };

        private static readonly List<string> _rssMimeTypes = new List<string>
            {
                "application/rss+xml"
            };

        /// <summary>
        /// key: mimeType Value: default extension
        /// </summary>
        private readonly Dictionary<string, string> _mimeToExtDict;

        /// <summary>
        /// key: extension Value: mimeType
        /// </summary>
        private readonly Dictionary<string, string> _extToMimeDict;

        #region Properties

        public static MimeHelper GetInstance()
        {
            // Creates the instance on the first call and keeps it for the process, so later calls
            // never reread the mappings file.
            if (_instance == null)
            {
                _instance = new MimeHelper();
            }

            return _instance;
        }

        #endregion


        private MimeHelper()
        {
            _mimeToExtDict = new Dictionary<string, string>();
            _extToMimeDict = new Dictionary<string, string>();

            const string commentChar = "#";

            // A missing file is not an error: both dictionaries stay empty, so every lookup
            // returns null and IsCorrectExtensionForMimeType returns false.
            if (File.Exists(_mimeMappingsFileName))
            {
                foreach (var line in File.ReadAllLines(_mimeMappingsFileName))
                {
                    var trimLine = line.Trim();

                    if (!string.IsNullOrEmpty(trimLine) && (!trimLine.StartsWith(commentChar)))
                    {
                        // Each line is expected as the MIME type followed by one or more
                        // extensions without dots, all separated by semicolons, e.g.
                        // "image/jpeg;jpg;jpeg".
                        var itemLine = trimLine.Split(new[] {';'});

                        var mimeType = itemLine[0];
                        // The first extension becomes the default: for "image/jpeg;jpg;jpeg" the
                        // MIME map gets "image/jpeg" -> ".jpg", while the loop below maps both
                        // ".jpg" and ".jpeg" to "image/jpeg".
                        var ext = ("." + itemLine[1]);

                        //Register mimeType (first register default ext)
                        if (!_mimeToExtDict.ContainsKey(mimeType))
                        {
                            _mimeToExtDict.Add(mimeType, ext);
                        }
                        else
                        {
                            // With duplicates the first entry seen is kept; later lines only log a
                            // warning.
                            Log.WarningMessage(
                                $"{mimeType} already exist, please check your mimetypes.txt for redundant items");
                        }

                        //Register extensions (including default ext)
                        for (int i = 1; i < itemLine.Length; i++) //begin at 1, index 0 is the mimetype
                        {
                            var possibleExt = ("." + itemLine[i]);
                            if (!_extToMimeDict.ContainsKey(possibleExt))
                            {
                                _extToMimeDict.Add(possibleExt, mimeType);
                            }
                            else
                            {
                                Log.WarningMessage(
                                    $"{possibleExt} already exist, please check your mimetypes.txt for redundant items");
                            }
                        }
                    }
                }
            }
            else
            {
                Log.WarningMessage("mimetypes.txt not found, NCollector will continue, but with reduced functionality");
            }
        }

        #region PublicMethods

        /// <summary>
        /// Gets the extension from given mimetype
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns>Preferred extension</returns>
        public string GetExtensionFromMimeType(string mimeType)
        {
            if (mimeType == null)
            {
                return null;
            }

            // Drops parameters, so "text/html; charset=utf-8" is looked up as "text/html"; the
            // lookup itself is case-sensitive.
            var trimmedMimetype = mimeType.Split(new[] {';'})[0]; //don't take any charset or srcs into consideration

            return _mimeToExtDict.ContainsKey(trimmedMimetype) ? _mimeToExtDict[trimmedMimetype] : null;
        }

        public string GetMimeTypeFromExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return null;
            }

            // Keys include the leading dot, so callers must pass ".jpg" rather than "jpg".
            return _extToMimeDict.ContainsKey(extension) ? _extToMimeDict[extension] : null;
        }

        public bool IsCorrectExtensionForMimeType(string mimeType, string extension)
        {
            // Compares the whole MIME string exactly, so a value that carries parameters such as a
            // charset does not match.
            if (_extToMimeDict.ContainsKey(extension) && _extToMimeDict[extension] == mimeType)
            {
                return true;
            }

            return false;
        }

        public static string GetMimeTypePartFromMimeType(string mimeType)
        {
            var mimeTypeAndOptionalEncoding = mimeType.Split(new[] {';'});

            // Static and independent of the mappings; returns the text before the first semicolon,
            // or the input unchanged when there is none.
            return mimeTypeAndOptionalEncoding.Length >= 2 ? mimeTypeAndOptionalEncoding[0] : mimeType;
        }

        public bool IsHtmlMimetype(string mimeType)
        {
            // Unlike the other classification methods, this prefix test is case-sensitive.
            return mimeType != null && mimeType.StartsWith("text/html");
        }

        public bool IsJavascriptMimetype(string mimeType)
        {
            return mimeType != null &&
                   _javascriptMimeTypes.Any(
                       javascriptMimetype =>
                           mimeType.StartsWith(javascriptMimetype, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsCssMimetype(string mimeType)
        {
            return mimeType != null &&
                   _cssMimeTypes.Any(cssMimetype => mimeType.StartsWith(cssMimetype, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsRssMimetype(string mimeType)
        {
            return mimeType != null &&
                   _rssMimeTypes.Any(
                       rssMimetype => mimeType.StartsWith(rssMimetype, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Initialization

        private static ILog Log = Garsalix.Utils.Log.For(typeof(MimeHelper));

        private static string _mimeMappingsFileName;

        /// <summary>
        /// Calling Init again after the instance exists only changes the stored path; the cached
        /// mappings are not rebuilt.
        /// </summary>
        public static void Init(string mimeTypeMappingFileName)
        {
            _mimeMappingsFileName = mimeTypeMappingFileName;

            GetInstance(); //Autoinit
        }

        #endregion
    }
}
