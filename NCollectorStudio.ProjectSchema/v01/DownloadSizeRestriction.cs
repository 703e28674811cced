/*
 * Optional lower and upper download sizes in bytes, with a kilobyte summary for display.
 */
using System;

namespace NCollectorStudio.ProjectSchema.v01
{
    public class DownloadSizeRestriction
    {
        public DownloadSizeRestriction(long? minimumBytes, long? maximumBytes)
        {
            MaximumBytes = maximumBytes;
            MinimumBytes = minimumBytes;
        }

        public long? MaximumBytes { get; set; }

        public long? MinimumBytes { get; set; }

        /// <summary>
        /// Picks the text by which bounds are set: both give "Minimum …, Maximum …", one gives just
        /// that bound, none gives "Unrestricted".
        /// </summary>
        public string Dump()
        {
            if (MinimumBytes != null)
            {
                if (MaximumBytes != null)
                {
                    return "Minimum " + FormatSize(MinimumBytes.Value) + ", Maximum " + FormatSize(MaximumBytes.Value);
                }
            }

            if (MinimumBytes != null)
            {
                return "Minimum " + FormatSize(MinimumBytes.Value);
            }
            if (MaximumBytes != null)
            {
                return "Maximum " + FormatSize(MaximumBytes.Value);
            }

            return "Unrestricted";
        }

        private string FormatSize(long bytes)
        {
            // Math.Round rounds halves to even: 1536 bytes is 1.5 and shows "2 kb", 2560 is 2.5
            // and also shows "2 kb"; zero or negative shows "0 kb".
            return Convert.ToInt64(Math.Round(bytes > 0 ? bytes/1024.0 : 0)) + " kb";
        }
    }
}
