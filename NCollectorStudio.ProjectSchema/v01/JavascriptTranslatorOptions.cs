/*
 * Holds one flag, false by default, saying whether JavaScript is translated.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class JavascriptTranslatorOptions
    {
        public bool Translate { get; set; }
    }
}
