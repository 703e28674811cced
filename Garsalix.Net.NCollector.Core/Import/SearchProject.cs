using System;
using System.Xml.Serialization;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.NCollector.Core.Import
{
    /// <summary>
    /// Checked first during conversion, because it is also a FileRipProject.
    /// </summary>
    [Serializable]
    public class SearchProject : FileRipProject
    {
        /// <summary>
        /// Provider name is not in used, used for search project (deprecated)
        /// </summary>
        public string ProviderName { get; set; }
        /// <summary>
        /// Stored as the search query parameter.
        /// </summary>
        public string SearchPhrase { get; set; }

    }
}
