using System;
using System.IO;
using System.Security.Policy;
using System.Text;
using System.Threading;
using Garsalix.Parser;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core
{
	/// <summary>
	///  Represents a link while processing.
	/// </summary>
	/// <remarks>
	///  This class represents a link that is being traversed: this object forwards to the underlying <see cref="SessionLink"/> whenever necessary.
	///  Forwarding also takes care of and stores the URI resolution once the link is determined to be part of the project.
	/// </remarks>
	[System.Diagnostics.DebuggerDisplay("RequestUri: {RequestUri}")]
	public sealed class WebripperLink
	{
		private const string HTML_FILE_EXTENSION = ".html";
		private const string TMP_FILE_EXTENSION = ".tmp";
		private const string HTML_INDEX_FILENAME = "index.html";
		private static ILog Log = Garsalix.Utils.Log.For(typeof(WebripperLink));

		private static readonly Encoding _defaultEncoding = Encoding.UTF8;

		private readonly SessionLink _sessionLink;

		private Encoding _charset;
		private string _localDownloadPath;
		private string _mimeType;
		private static int _uniqueFileNameCounter;

		/// <summary>
		///  Initialize a new instance of the <see cref="WebripperLink"/> class for the specified session link.
		/// </summary>
		/// <param name="sessionLink">The stored link this object forwards to.</param>
		public WebripperLink(SessionLink sessionLink)
		{
			_sessionLink = sessionLink;

			// ResponseUri starts equal to RequestUri and is only replaced when a redirect is
			// recorded; SourcePageAddress falls back to the link's own address when no source page
			// is stored.
			RequestUri = new Uri(_sessionLink.RequestUri);
			ResponseUri = RequestUri;
			if (!string.IsNullOrEmpty(_sessionLink.SourceUri))
			{
				SourcePageAddress = _sessionLink.SourceUri;
			}
			else
			{
				SourcePageAddress = RequestUri.AbsoluteUri;
			}
			MimeType = _sessionLink.MimeType;
			if (!string.IsNullOrEmpty(_sessionLink.EncodingName))
			{
				// An explicit encoding name from the stored link wins over the charset in the MIME
				// type, because CharSet only parses the MIME type when _charset is still null. It
				// must be set after MimeType, whose setter clears _charset.
				CharSet = Encoding.GetEncoding(_sessionLink.EncodingName);
			}
		}

		/// <summary>
		///  Gets the original URI of this link. Might change after the object is instantiated.
		/// </summary>
		public Uri RequestUri { get; private set; }

		/// <summary>
		/// Returns an empty string instead of throwing when AbsoluteUri cannot be produced for
		/// RequestUri.
		/// </summary>
		public string GetSafeAbsoluteUriString()
		{
			var result = string.Empty;
			try
			{
				result = RequestUri.AbsoluteUri;
			}
			catch (System.UriFormatException)
			{
			}
			return result;
		}

		/// <summary>
		///  Gets the actual (redirected) URI of this link.
		/// </summary>
		public Uri ResponseUri { get; set; }

		/// <summary>
		///  Gets the address of the page where this link was taken from.
		/// </summary>
		public string SourcePageAddress { get; private set; }

		/// <summary>
		///  Gets or sets the full path to the file where the resource behind this link will be saved at.
		/// </summary>
		public string LocalDownloadPath
		{
			get { return _localDownloadPath; }
			set
			{
				// Writes the path through to the stored session link as well, so code that
				// persists the session sees the same file location.
				_localDownloadPath = value;
				if (_sessionLink != null)
				{
					_sessionLink.LocalFullPath = _localDownloadPath;
				}
			}
		}

		/// <summary>
		///  Gets the nesting level.
		/// </summary>
		public int Level
		{
			get { return _sessionLink.Level; }
		}

		/// <summary>
		///  Determines whether this is a first-level link or not.
		/// </summary>
		public bool IsFirstLevel { get { return Level == 1; } }

		/// <summary>
		///  Determines whether this link is embedded or not.
		/// </summary>
		public bool IsEmbedded
		{
			get { return _sessionLink.IsEmbedded; }
			set { _sessionLink.IsEmbedded = value; }
		}

		public string MimeType
		{
			get { return _mimeType; }
			set
			{
				_mimeType = value;
				// Clearing the cached encoding forces CharSet to be parsed again from the new MIME
				// type.
				_charset = null;
			}
		}

		public bool Sniffed { get; set; }

		/// <summary>
		///  Gets the character set of the parsed document (HTML pages only).
		/// </summary>
		/// <remarks>
		///  Read from the MIME type specification unless set explicitly.
		/// </remarks>
		public Encoding CharSet
		{
			get
			{
				if (_charset == null)
				{
					if (_mimeType == null)
					{
						_charset = _defaultEncoding;
						return _charset;
					}

					// Only the first parameter after the type is checked: "text/html;
					// charset=iso-8859-1" yields iso-8859-1, and "text/html" or an unknown charset
					// name falls back to UTF-8.
					string[] components = _mimeType.Split(';');
					if (components.Length >= 2)
					{
						string[] keyValues = components[1].Split('=');
						if (keyValues.Length == 2)
						{
							try
							{
								_charset = Encoding.GetEncoding(keyValues[1]);
							}
							catch (ArgumentException)
							{
								_charset = _defaultEncoding;
							}
						}
					}

					if (_charset == null)
					{
						_charset = _defaultEncoding;
					}
				}
				return _charset;
			}
			set { _charset = value; }
		}


		/// <summary>
		///  Gets the link's local file extension.
		/// </summary>
		public string Extension
		{
			get { return Path.GetExtension(_localDownloadPath); }
		}

		/// <summary>
		///  Gets the download size
		/// </summary>
		public long Length
		{
			get { return _sessionLink.Length; }
		}

		public bool UseInBrowserDownloader
		{
			get { return _sessionLink.UseInBrowserDownloader; }
		}

		/// <summary>
		/// The favicon url (can only be set for root link)
		/// </summary>
		public string FavIconUrl
		{
			get; set;
		}

		public SessionLink SessionLink
		{
			get { return _sessionLink; }
		}

		/// <summary>
		/// Gets or sets the name of the server file.
		/// </summary>
		public string ServerFileName { get; set; }

		public bool DoNotSaveAborted { get; set; }

		/// <summary>
		/// Builds the local file path in three passes: a base path from the URI or server file
		/// name, a counter prefix for query URLs, then a cleaned file name and extension. Any
		/// failure in the last pass ends in a numbered file under "special" inside baseDirectory.
		/// </summary>
		public void ResolveDownloadPath(string baseDirectory, bool flatFolderStructure)
		{
			// Create the local path
			string localFilename;
			try
			{
				if (!flatFolderStructure)
				{
					_localDownloadPath = GenerateNonFlatDownloadPathFromUri(baseDirectory);
				}
				else if (!string.IsNullOrEmpty(ServerFileName))
				{
					var serverFileName = GetLocalServerFileName();
					// A server file name made only of dots or whitespace gives null, which falls
					// back to the name taken from the URI.
					_localDownloadPath = serverFileName != null
						? Path.Combine(baseDirectory, serverFileName)
						: GenerateFlatDownloadPathFromUri(baseDirectory);
				}
				else
				{
					_localDownloadPath = GenerateFlatDownloadPathFromUri(baseDirectory);
				}

				localFilename = Path.GetFileName(_localDownloadPath);
			}
			catch (Exception x)
			{
				Log.ErrorMessage(string.Format("An exception occurred resolving the download path for link \"{0}\" in source address \"{1}\"", RequestUri.AbsoluteUri, SourcePageAddress), x);

				// Only path and URI format errors are recovered, by switching the file name to
				// index.html. Any other exception is rethrown.
				if (x is NotSupportedException || x is ArgumentException || x is PathTooLongException || x is UriFormatException)
				{
					// the path could not be built or contains illegal characters: fall back to an index file
					localFilename = HTML_INDEX_FILENAME;
					if (_localDownloadPath == null)
					{
						_localDownloadPath = GenerateLocalFallbackPath(baseDirectory, HTML_FILE_EXTENSION);
					}
					else
					{
						var directory = Path.GetDirectoryName(_localDownloadPath);
						if (directory != null)
							_localDownloadPath = Path.Combine(directory, localFilename);
					}
				}
				else throw;
			}

			// URLs that differ only by query string would map to the same file, so the name gets a
			// counter. For example "page.php" with counter 7 becomes "page_7.php". The extension
			// is set again further down.
			if (string.IsNullOrEmpty(ServerFileName) && ResponseUri.Query.Length > 0)
			{
				// uniquize filename.
				string filenameNoExtension = Path.GetFileNameWithoutExtension(localFilename);
				// The counter is static and incremented with Interlocked, so numbers stay unique
				// across all links and threads in the process.
				localFilename = Interlocked.Increment(ref _uniqueFileNameCounter) + Path.GetExtension(localFilename);

				try
				{
					var directoryName = Path.GetDirectoryName(_localDownloadPath);
					if (directoryName == null)
						directoryName = baseDirectory;
					_localDownloadPath = Path.Combine(directoryName, filenameNoExtension + "_" + localFilename);
				}
				catch (Exception x)
				{
					if (x is ArgumentException || x is PathTooLongException)
					{
						_localDownloadPath = GenerateLocalFallbackPath(baseDirectory, HTML_FILE_EXTENSION);
					}
					else throw;
				}
			}

			// Append an extension if needed
			try
			{
				var directory = Path.GetDirectoryName(_localDownloadPath);
				var filenameNoPath = Path.GetFileName(_localDownloadPath);
				var ext = Path.GetExtension(_localDownloadPath);
				// A path ending in a separator (for example a URL ending in "/") has no file name,
				// so "index" plus the MIME type's extension is used, or ".tmp" when the type has
				// no known extension.
				if (string.IsNullOrEmpty(filenameNoPath))
				{
					if (!string.IsNullOrEmpty(MimeType))
					{
						string mimeTypeExtension = MimeHelper.GetInstance().GetExtensionFromMimeType(MimeType);
						if (string.IsNullOrEmpty(mimeTypeExtension))
						{
							mimeTypeExtension = TMP_FILE_EXTENSION;
						}
						filenameNoPath = "index" + mimeTypeExtension;
						ext = mimeTypeExtension;
					}
				}
				else
				{
					filenameNoPath = RemoveIllegalFileNameCharacters(filenameNoPath);
				}

				if (!string.IsNullOrEmpty(directory) && !string.IsNullOrEmpty(filenameNoPath))
				{
					_localDownloadPath = Path.Combine(directory, filenameNoPath);
				}
				else
				{
					_localDownloadPath = GenerateLocalFallbackPath(baseDirectory, ext);
				}

				// With no server file name, the extension from the MIME type replaces the one
				// taken from the URL. For example "/view.php" served as text/html ends up with the
				// HTML extension.
				if (string.IsNullOrEmpty(ServerFileName))
				{
					if (!string.IsNullOrEmpty(MimeType))
					{
						string mimeTypeExtension = MimeHelper.GetInstance().GetExtensionFromMimeType(MimeType);
						if (!string.IsNullOrEmpty(mimeTypeExtension))
						{
							ext = mimeTypeExtension;
						}
					}
					if (string.IsNullOrEmpty(ext))
					{
						ext = TMP_FILE_EXTENSION;
					}
					_localDownloadPath = Path.ChangeExtension(_localDownloadPath, ext);
				}

				// path should now be valid, and we don't want any exceptions here
				new FileInfo(_localDownloadPath);
			}
			catch (Exception)
			{
				_localDownloadPath = GenerateLocalFallbackPath(baseDirectory, Path.GetExtension(_localDownloadPath));
			}
		}

		#region Local file system paths

		private string GenerateNonFlatDownloadPathFromUri(string baseDirectory)
		{
			return Path.Combine(baseDirectory, ResponseUri.Scheme + "." + ResponseUri.Host + SafeLocalPath(ResponseUri.LocalPath))
				.Replace('/', Path.DirectorySeparatorChar);
		}

		private string SafeLocalPath(string localPath)
		{
			if (localPath != null)
			{
				// A colon is replaced with "-" and ?, * and | are removed before the general
				// invalid-character pass, so those characters never reach the path.
				localPath = localPath.Replace(':', '-');
				localPath = localPath.Replace("?", "");
				localPath = localPath.Replace("*", "");
				localPath = localPath.Replace("|", "");
				localPath = RemoveIllegalPathCharacters(localPath);
			}
			return localPath;
		}

		private string GenerateFlatDownloadPathFromUri(string baseDirectory)
		{
			// file name only (lastsegment)
			string path;
			var filename = Path.GetFileName(SafeLocalPath(ResponseUri.LocalPath));
			// URLs without a last segment (for example the site root) fall back to the nested
			// path, so they still get a file name.
			if (string.IsNullOrEmpty(filename))
			{
				path = GenerateNonFlatDownloadPathFromUri(baseDirectory);
			}
			else
			{
				path = Path.Combine(baseDirectory, RemoveIllegalFileNameCharacters(filename));
			}
			path = path.Replace('/', Path.DirectorySeparatorChar);

			return path;
		}

		private string GetLocalServerFileName()
		{
			// Only the last segment is kept, so a server file name cannot point into another
			// directory.
			var fileName = ServerFileName.Replace('/', '\\');
			var separator = fileName.LastIndexOf('\\');
			if (separator >= 0)
				fileName = fileName.Substring(separator + 1);
			fileName = RemoveIllegalFileNameCharacters(fileName).Trim();
			if (fileName.Trim('.').Length == 0)
				return null;
			return fileName;
		}

		private string RemoveIllegalFileNameCharacters(string fileName)
		{
			for (var i = 0; i < _illegalFileNameChars.Length; i++)
				fileName = fileName.Replace(_illegalFileNameChars[i], '-');

			return fileName;
		}

		private string RemoveIllegalPathCharacters(string path)
		{
			for (var i = 0; i < _illegalPathChars.Length; i++)
				path = path.Replace(_illegalPathChars[i], '-');

			return path;
		}

		private static string GenerateLocalFallbackPath(string baseDir, string extension)
		{
			// A null extension becomes ".tmp"; an empty string is kept as is.
			if (extension == null) extension = TMP_FILE_EXTENSION;
			return Path.Combine(baseDir, "special", Interlocked.Increment(ref _uniqueFileNameCounter) + extension);
		}

		private static readonly char[] _illegalFileNameChars = System.IO.Path.GetInvalidFileNameChars();

		private static readonly char[] _illegalPathChars = System.IO.Path.GetInvalidPathChars();
		#endregion Local file system paths
	}
}
