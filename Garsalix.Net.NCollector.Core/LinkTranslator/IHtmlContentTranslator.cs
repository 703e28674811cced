/*
 * Translator for HTML content, with switches for CSS and JavaScript link translation and for
 * stripping frames or scripts.
 */
namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public interface IHtmlContentTranslator:ITranslator
    {
        bool TranslateCss { get; set; }

        bool TranslateJavascript { get; set; }

        bool RemoveFrames { get; set; }

        bool RemoveJavascript { get; set; }
    }
}
