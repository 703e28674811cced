/*
 * Turns the indented text written for a project file back into compact JSV, then deserializes it
 * with ServiceStack's FromJsv; FromFormattedJsv simply chains UnformatJsv into that call.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace NCollectorStudio.ProjectSchema.Extensions
{
    public static class StringExtensions
    {
        public static T FromFormattedJsv<T>(this string @this)
        {
            return ServiceStack.StringExtensions.FromJsv<T>(UnformatJsv(@this));
        }

        public static string UnformatJsv(this string @this)
        {
            var sb = new StringBuilder();

            using (var reader = new StringReader(@this))
            {
                while (reader.Peek() >= 0)
                {
                    var line = reader.ReadLine();

                    if (line == null)
                    {
                        break;
                    }

                    // Reset for each line, so a colon ending one line does not strip leading
                    // spaces of the next; lines are joined with no separator.
                    var previous = ' ';
                    foreach (var c in line)
                    {
                        if (c == '\t' || c == '\n')
                        {
                            continue;
                        }

                        // Every space after a colon is dropped, values included; previous stays
                        // the colon, so "Name:   x" becomes "Name:x".
                        if (c == ' ' && previous == ':')
                        {
                            continue;
                        }

                        sb.Append(c);
                        previous = c;
                    }
                }
            }

            return sb.ToString();
        }
    }
}
