using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;
using Garsalix.Utils;

namespace Garsalix.Net.NCollector.Core.Import
{
    /// <summary>
    /// Legacy project settings for file ripping. A value of 0 in the size fields means no limit
    /// when converted.
    /// </summary>
    [Serializable]
    public class FileRipProject : WebripperProject
    {
        /// <summary>
        /// when flat structure folder, files will not be saved according to their uris path. 
        /// only their name will be in used. 
        /// </summary>
        public bool FlatFolderStructure { get; set; }

        /// <summary>
        /// Specifies the maximum size to download for files when in file ripper mode.
        /// </summary>
        public int FileRipMaxSize { get; set; }

        /// <summary>
        /// Specifies the minimum size to download for files when in file ripper mode.
        /// </summary>
        public int FileRipMinSize { get; set; }

        /// <summary>
        /// Specifies the minimum image size Dimension. X is width and Y is height.
        /// This property could be used by Img downloader to check for pixels size.
        /// Can be used with Image Ripper only.
        /// </summary>
        public Point ImageDimensionMinSize { get; set; }

        /// <summary>
        /// Specifies the maximum  image dimension size Dimension. X is width and Y is height.
        /// this property could be used by Img downloader to check for downloading images with respective
        /// pixels size.
        /// Can be used with Image Ripper only.
        /// </summary>
        public Point ImageDimensionMaxSize { get; set; }


        /// <summary>
        /// Contains a list of extensions which is being used when ripping files, e.g. FileRipper or when
        /// ripping files in mirror mode. This setting will set Validator property ExtensionSet
        /// that will be accessable from project in ctor. 
        /// </summary>
        public List<string> FileRipExtensions { get; set; }

        /// <summary>
        /// Gets or sets wether or not to scan only text/html for links.  
        /// </summary>
        public bool ScanOnlyTextHTMLForLinks { get; set; }

        /// <summary>
        /// Extract Only Files With Right Extension At Last Level sets the info only given above in file ripper project.
        /// </summary>
        public bool ExtractOnlyFilesWithRightExtensionAtLastLevel { get; set; }

        /// <summary>
        /// If this is true, then spider links that are external will be treated as if they where internal. 
        /// This might be usefull when downloading movies that are hosted on external sites, and this is additionally 
        /// useful when we want to only processing and extracting last level files and these are hosted external.
        /// </summary>
        public bool TreatExternalLastLevelLinksAsInternal { get; set; }
    }
}
