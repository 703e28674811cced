using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garsalix.Parser
{
    /// <summary>
    /// Reads downloaded content and gives the links found in it.
    /// </summary>
    public interface IContentParser
    {
        /// <summary>
        /// Content that only serves its parent (a stylesheet or script of a page): its links
        /// count at the parent's level.
        /// </summary>
        bool IsRequiredByParent { get; }

        /// <summary>
        /// Content that counts as a scanned page.
        /// </summary>
        bool IsDocumentType { get; }

        /// <summary>
        /// The links are resolved against the page that referred to the content rather than the
        /// content's own address.
        /// </summary>
        bool LinksRelativeToSource { get; }

        bool Parse(string fileName, Encoding encoding, string uri);

        bool Parse(Stream stream, Encoding encoding, string uri);

        IEnumerable<ContentLink> GetEmbeddedLinks();

        IEnumerable<ContentLink> GetExternalLinks();
    }
}
