namespace Garsalix.Parser
{
    /// <summary>
    /// A link as found in content, before it is resolved.
    /// </summary>
    public class ContentLink
    {
        public string Url { get; set; }

        /// <summary>
        /// The type the content declares for the target, or null.
        /// </summary>
        public string MimeType { get; set; }

        public bool IsFrameLink { get; set; }

        /// <summary>
        /// The link has no scheme or host of its own, so it stays on the same site.
        /// </summary>
        public bool IsAppRelativeLink { get; set; }
    }
}
