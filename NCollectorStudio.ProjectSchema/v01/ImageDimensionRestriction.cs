/*
 * Optional minimum and maximum image width and height, with a pixel summary for display.
 */
using System.Globalization;

namespace NCollectorStudio.ProjectSchema.v01
{
    public class ImageDimensionRestriction
    {
        public int? MinimumWidth { get; set; }

        public int? MaximumWidth { get; set; }

        public int? MinimumHeight { get; set; }

        public int? MaximumHeight { get; set; }

        /// <summary>
        /// Only three pairings produce bounds: all four, both minimums, or both maximums, checked
        /// in that order. With all minimums set but MaximumHeight null, the maximum width is left
        /// out; with only a width pair, say 100 and 800, no check passes and the text is
        /// "Unrestricted".
        /// </summary>
        public string Dump()
        {
            if (MinimumWidth != null)
            {
                if (MaximumWidth != null)
                {
                    if (MinimumHeight != null)
                    {
                        if (MaximumHeight != null)
                        {
                            return "Minimum " + FormatUnrestricted(MinimumWidth.Value) + " x " + FormatUnrestricted(MinimumHeight.Value) + " px, Maximum " + FormatUnrestricted(MaximumWidth.Value) + " x " + FormatUnrestricted(MaximumHeight.Value) + " px";
                        }
                    }
                }
            }


            if (MinimumWidth != null)
            {
                if (MinimumHeight != null)
                {
                    return "Minimum " + FormatUnrestricted(MinimumWidth.Value) + " x " + FormatUnrestricted(MinimumHeight.Value) + " px";
                }
            }

            if (MaximumHeight != null)
            {
                if (MaximumWidth != null)
                {
                    return "Maximum " + FormatUnrestricted(MaximumWidth.Value) + " x " + FormatUnrestricted(MaximumHeight.Value) + " px";
                }
            }
                

            return "Unrestricted";
        }

        private string FormatUnrestricted(int value)
        {
            // A zero bound prints as "Unrestricted", so minimum 0 by 200 shows "Minimum
            // Unrestricted x 200 px"; other values use invariant digits.
            if (value == 0)
            {
                return "Unrestricted";
            }

            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
