namespace NCollectorStudio.ProjectSchema.v01
{
    public class HtmlTranslatorOptions
    {
        /// <summary>
        /// Translation flags; SaveAsync and Save drop the whole TranslatorOptions except for
        /// offline-browser projects.
        /// </summary>
        public bool Translate { get; set; }
        public bool RemoveJavascript { get; set; }

        public bool RemoveFrames { get; set; }
    }
}
