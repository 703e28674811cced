/*
 * Holds one flag, false by default, saying whether RSS is translated.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class RssTranslatorOptions
    {
        public bool Translate { get; set; }
    }
}
