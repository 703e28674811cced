/*
 * HTML translation switches, all false by default, including removal of scripts and frames.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class HtmlTranslatorOptions
    {
        public bool Translate { get; set; }
        public bool RemoveJavascript { get; set; }

        public bool RemoveFrames { get; set; }
    }
}
