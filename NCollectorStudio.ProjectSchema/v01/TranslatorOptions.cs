/*
 * Groups the per-content translator settings. The constructor creates all four, so
 * ProjectSchema.TranslatingHtml can set Html.Translate directly and the fresh instance that Save
 * installs has every flag false.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class TranslatorOptions
    {
        public TranslatorOptions()
        {
            Rss = new RssTranslatorOptions();
            Html = new HtmlTranslatorOptions();
            Javascript = new JavascriptTranslatorOptions();
            Css = new CssTranslatorOptions();
        }

        public HtmlTranslatorOptions Html { get; set; }
        
        public JavascriptTranslatorOptions Javascript { get; set; }
        
        public CssTranslatorOptions Css { get; set; }
        
        public RssTranslatorOptions Rss { get; set; }

    }
}
