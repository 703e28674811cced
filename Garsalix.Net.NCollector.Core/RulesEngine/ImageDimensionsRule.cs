/*
 * Checks downloaded images against a minimum and maximum width and height as soon as enough of the
 * file has arrived, so an unwanted image can be aborted mid-transfer. On each chunk it copies the
 * start of the downloader's output stream and reads the size from the PNG, GIF, BMP or JPEG
 * header. Once a decision is made it marks the link as sniffed, so later chunks skip the work. If
 * no size appears within the first 64 KiB, the link is marked sniffed and passes.
 */
using System;
using System.IO;
using Garsalix.Net.Download;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Reads the width and height of a PNG, GIF, JPEG or BMP from its first bytes while it
    /// downloads, and aborts images outside the bounds.
    /// </summary>
    public class ImageDimensionsRule : FilterRuleBase
    {
        /// <summary>
        /// The upper bound on the bytes copied for each chunk, and the point at which the rule
        /// stops looking for a size.
        /// </summary>
        private const int MAX_HEADER_BYTES = 65536;
        private readonly ImageDimensionRestriction _restriction;

        public ImageDimensionsRule(ImageDimensionRestriction restriction)
        {
            _restriction = restriction;
        }

        public override RuleResult OnChunkDownloaded(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink, IDownloader downloader)
        {
            // Links already decided, types the factory cannot sniff, and downloads without a
            // stream all pass without reading.
            if (webripperLink.Sniffed || !PluginFactory.Instance.PeekSnifferAvailable(webripperLink.MimeType) || downloader.OutStream == null)
            {
                return new RuleResult(true, null);
            }
            Stream stream = downloader.OutStream;
            // Only the bytes written so far can be read, so the buffer is the smaller of the
            // downloaded count and the cap.
            byte[] header = new byte[Math.Min(downloader.ReadBytes, MAX_HEADER_BYTES)];
            // The position is saved and restored so the downloader keeps appending at the end
            // after the header has been read from offset 0.
            long position = stream.Position;
            stream.Position = 0;
            int read = stream.Read(header, 0, header.Length);
            stream.Position = position;

            int width, height;
            if (!ReadDimensions(header, read, out width, out height))
            {
                // Not enough bytes yet; after the first bytes the image is let through unread.
                webripperLink.Sniffed = read >= MAX_HEADER_BYTES;
                return new RuleResult(true, null);
            }
            webripperLink.Sniffed = true;
            if (OutOfBound(width, _restriction.MinimumWidth, _restriction.MaximumWidth) || OutOfBound(height, _restriction.MinimumHeight, _restriction.MaximumHeight))
            {
                return new RuleResult(false, string.Format("Aborted because the image dimensions {0} x {1} px are outside {2}", width, height, _restriction.Dump()));
            }
            return new RuleResult(true, null);
        }

        private static bool OutOfBound(int value, int? minimum, int? maximum)
        {
            // A bound that is null or not above zero is disabled. Example: a minimum of 100 with a
            // null maximum rejects a width of 80 and accepts 5000.
            return (minimum.GetValueOrDefault() > 0 && value < minimum.Value) || (maximum.GetValueOrDefault() > 0 && value > maximum.Value);
        }

        private static bool ReadDimensions(byte[] b, int length, out int width, out int height)
        {
            width = height = 0;
            // PNG: the IHDR chunk follows the eight-byte signature, and its data begins at offset
            // 16 with a big-endian 32-bit width and then height, so 24 bytes are needed.
            if (length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            {
                width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                return true;
            }
            if (length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            {
                // GIF stores a 16-bit little-endian width and height at offsets 6 and 8 of the
                // logical screen descriptor.
                width = b[6] | (b[7] << 8);
                height = b[8] | (b[9] << 8);
                return true;
            }
            if (length >= 26 && b[0] == 'B' && b[1] == 'M')
            {
                // The BMP info header holds a 32-bit width at 18 and height at 22; a negative
                // height marks a top-down bitmap, hence Abs.
                width = BitConverter.ToInt32(b, 18);
                height = Math.Abs(BitConverter.ToInt32(b, 22));
                return true;
            }
            if (length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                // Walk the JPEG segments up to the start-of-frame marker that holds the size.
                int i = 2;
                // Each segment starts with 0xFF and a marker byte. Keeping i + 9 below the length
                // keeps the reads up to b[i + 8] inside the data. A byte other than 0xFF stops the
                // walk, and the result is false.
                while (i + 9 < length && b[i] == 0xFF)
                {
                    byte marker = b[i + 1];
                    // C0 to CF are start-of-frame markers except C4, C8 and CC. A frame header has
                    // a 2-byte length and a 1-byte precision before the height and width.
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = (b[i + 5] << 8) | b[i + 6];
                        width = (b[i + 7] << 8) | b[i + 8];
                        return true;
                    }
                    // The segment length counts its own two bytes but not the marker, so a marker
                    // at 2 with a length of 16 moves i to 20.
                    i += 2 + ((b[i + 2] << 8) | b[i + 3]);
                }
            }
            return false;
        }
    }
}
