/*
 * Groups the per-content parser settings; the constructor creates all four, so ParseOnlyHtmlText
 * and ProjectSchema.ParsingHtml can use them directly.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class ParserOptions
    {
        public ParserOptions()
        {
            Html = new HtmlParserOptions();
            Css = new CssParserOptions();
            Rss = new RssParserOptions();
            Javascript = new JavascriptParserOptions();
        }

        public HtmlParserOptions Html { get; set; }

        public JavascriptParserOptions Javascript { get; set; }

        public CssParserOptions Css { get; set; }

        public RssParserOptions Rss { get; set; }

        /// <summary>
        /// Parses only page HTML: frame and script links are ignored, and embedded CSS and
        /// JavaScript plus standalone JavaScript, CSS and RSS parsing are switched off.
        /// </summary>
        public void ParseOnlyHtmlText()
        {
            Html.Parse = true;
            Html.IgnoreFrameLinks = true;
            Html.IgnoreScriptLinks = true;
            Html.ParseEmbeddedCss = false;
            Html.ParseEmbeddedJavascript = false;
            Javascript.Parse = false;
            Css.Parse = false;
            Rss.Parse = false;
        }
    }
}
