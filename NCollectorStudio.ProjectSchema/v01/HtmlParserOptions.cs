/*
 * HTML parsing switches for a project.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class HtmlParserOptions
    {
        /// <summary>
        /// Unlike the other parser flags, this defaults to true, so a new project parses HTML.
        /// </summary>
        private bool _parse = true;

        public bool Parse
        {
            get { return _parse; }
            set { _parse = value; }
        }

        public bool ParseEmbeddedCss { get; set; }

        public bool ParseEmbeddedJavascript { get; set; }

        public bool IgnoreFrameLinks { get; set; }

        public bool IgnoreScriptLinks { get; set; }
    }
}
