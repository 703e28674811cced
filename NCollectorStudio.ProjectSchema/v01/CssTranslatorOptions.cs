/*
 * Holds one flag, false by default, saying whether CSS is translated.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class CssTranslatorOptions
    {
        public bool Translate { get; set; }

    }
}
