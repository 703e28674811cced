/*
 * Read fills the shared state, the header fields and the tag tree, which SaveDocument later writes
 * back. If reading throws, _tags stays null, so Urls and ReplaceLink find nothing. Each tag keeps
 * one of nested tags, parsed actions or raw data, and each action keeps a list of items whose
 * bytes, joined, make up its payload. GetActions flattens the tree for Urls and ReplaceLink.
 * WriteActions first lays out every record and then patches the branch fields, using a map from
 * old offsets to new ones.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Garsalix.Parser.Web.Swf
{
    /// <summary>
    /// A Flash movie, plain (FWS) or zlib-compressed (CWS), read into its tags. The addresses are
    /// the strings of the action records: GetURL addresses, and pushed and constant pool strings
    /// that read as addresses. Saving writes the lengths of the changed records, their tags and
    /// the file anew, and moves jumps and function sizes that span a changed record.
    /// </summary>
    public class SwfDocument
    {
        private const int TAG_DOACTION = 12;
        private const int TAG_DEFINESPRITE = 39;
        private const int TAG_DOINITACTION = 59;
        private const byte ACTION_GETURL = 0x83;
        private const byte ACTION_CONSTANTPOOL = 0x88;
        private const byte ACTION_DEFINEFUNCTION2 = 0x8E;
        private const byte ACTION_WITH = 0x94;
        private const byte ACTION_PUSH = 0x96;
        private const byte ACTION_JUMP = 0x99;
        private const byte ACTION_DEFINEFUNCTION = 0x9B;
        private const byte ACTION_IF = 0x9D;
        /// <summary>
        /// Bytes of each ActionPush value type; -1 is a string.
        /// </summary>
        private static readonly int[] _pushValueSizes = { -1, 4, 0, 0, 1, 1, 8, 4, 1, 2 };

        private readonly Encoding _encoding;
        private bool _compressed;
        private byte _version;
        /// <summary>
        /// The rectangle, frame rate and frame count bytes after the header, kept raw and written
        /// back first.
        /// </summary>
        private byte[] _frameHeader;
        /// <summary>
        /// The top-level tags in file order; null until Read succeeds.
        /// </summary>
        private List<Tag> _tags;

        /// <summary>
        /// As read, a sprite gets Tags, a DoAction or DoInitAction tag gets Actions, and any other
        /// tag gets Data; Prefix holds the bytes before the nested tags or actions, and is empty
        /// for other tags.
        /// </summary>
        private class Tag
        {
            public int Code;
            public bool LongHeader;
            public byte[] Prefix;
            public byte[] Data;
            public List<Action> Actions;
            public List<Tag> Tags;
        }

        /// <summary>
        /// An action record with its payload as raw byte arrays and strings, and its offsets in
        /// the action list as read.
        /// </summary>
        private class Action
        {
            public byte Code;
            public List<object> Items = new List<object>();
            /// <summary>
            /// End is the offset of the byte after the record; jump and size fields count from it,
            /// which is how WriteActions finds their targets.
            /// </summary>
            public int Start;
            public int End;
        }

        public SwfDocument(string path, Encoding encoding)
        {
            _encoding = encoding ?? Encoding.UTF8;
            try
            {
                // Reading stops at the first failure. The exceptions caught are those that
                // truncated or corrupt input raises, such as bad zlib data or a read past the end
                // of the bytes, and they leave SuccessfullyParsed false.
                Read(File.ReadAllBytes(path));
                SuccessfullyParsed = true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is ArgumentException || e is IndexOutOfRangeException)
            {
            }
        }

        public bool SuccessfullyParsed { get; private set; }

        public List<string> Urls
        {
            get
            {
                var urls = new List<string>();
                foreach (Action action in GetActions(_tags))
                {
                    for (int i = 0; i < action.Items.Count; i++)
                    {
                        // A string counts once, in order of first appearance. The first GetURL
                        // string, its address, counts even when it does not look like one; any
                        // other string, the GetURL target included, must pass IsAddress.
                        if (action.Items[i] is string value && value.Length > 0 && !urls.Contains(value)
                            && ((action.Code == ACTION_GETURL && i == 0) || ParserUtils.IsAddress(value)))
                        {
                            urls.Add(value);
                        }
                    }
                }
                return urls;
            }
        }

        /// <summary>
        /// Replaces every action string equal to oldLink; false when there was none.
        /// </summary>
        public bool ReplaceLink(string newLink, string oldLink)
        {
            bool replaced = false;
            foreach (Action action in GetActions(_tags))
            {
                for (int i = 0; i < action.Items.Count; i++)
                {
                    // Every string item that matches exactly is replaced, so constant pool entries
                    // and GetURL targets are replaced too; the new string is encoded only on save.
                    if (oldLink.Equals(action.Items[i] as string))
                    {
                        action.Items[i] = newLink;
                        replaced = true;
                    }
                }
            }
            return replaced;
        }

        public void SaveDocument(string path)
        {
            // The body is built apart so that its length is known before the header is written.
            var body = new MemoryStream();
            body.Write(_frameHeader);
            WriteTags(body, _tags);

            var file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes(_compressed ? "CWS" : "FWS"));
            file.WriteByte(_version);
            // The file length counts the uncompressed movie.
            file.Write(BitConverter.GetBytes((int)body.Length + 8));
            if (_compressed)
            {
                // The zlib stream leaves file open, so disposing it flushes the compressed data
                // without closing the buffer that is saved next.
                using (var zlib = new ZLibStream(file, CompressionLevel.Optimal, true))
                {
                    body.WriteTo(zlib);
                }
            }
            else
            {
                body.WriteTo(file);
            }
            File.WriteAllBytes(path, file.ToArray());
        }

        private static IEnumerable<Action> GetActions(List<Tag> tags)
        {
            // A sprite yields the actions of its nested tags, depth first; tags without actions
            // yield nothing.
            return tags == null ? Enumerable.Empty<Action>() : tags.SelectMany(tag => tag.Tags != null ? GetActions(tag.Tags) : tag.Actions ?? Enumerable.Empty<Action>());
        }

        private void Read(byte[] file)
        {
            string signature = Encoding.ASCII.GetString(file, 0, 3);
            if (signature != "FWS" && signature != "CWS")
            {
                throw new InvalidDataException("Not a Flash movie.");
            }
            _compressed = signature == "CWS";
            _version = file[3];
            // The stored file length is not checked; the body is everything after the eight header
            // bytes.
            byte[] body = file[8..];
            if (_compressed)
            {
                using (var zlib = new ZLibStream(new MemoryStream(body), CompressionMode.Decompress))
                using (var unpacked = new MemoryStream())
                {
                    zlib.CopyTo(unpacked);
                    body = unpacked.ToArray();
                }
            }
            // The frame size is a bit-packed rectangle, followed by frame rate and frame count.
            int rectangleLength = (5 + 4 * (body[0] >> 3) + 7) / 8;
            // Example: when the top five bits of the first byte are 15, the rectangle takes 5 + 4
            // × 15 = 65 bits, rounded up to 9 bytes, and the kept header is 13 bytes.
            _frameHeader = body[..(rectangleLength + 4)];
            _tags = ReadTags(body, _frameHeader.Length);
        }

        private List<Tag> ReadTags(byte[] data, int pos)
        {
            var tags = new List<Tag>();
            while (pos < data.Length)
            {
                int header = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
                // The top ten bits are the tag code and the low six the length; the bytes 03 03
                // read as 0x0303, giving code 12, a DoAction tag, with 3 payload bytes, while a
                // length field of 0x3f means a 32-bit length follows.
                var tag = new Tag { Code = header >> 6 };
                int length = header & 0x3f;
                pos += 2;
                if (length == 0x3f)
                {
                    tag.LongHeader = true;
                    length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
                    pos += 4;
                }
                byte[] payload = data[pos..(pos + length)];
                pos += length;

                // Sprite and DoInitAction payloads start with a fixed number of bytes, which are
                // kept as they are before the nested tags or actions are read.
                int prefixLength = tag.Code == TAG_DEFINESPRITE ? 4 : tag.Code == TAG_DOINITACTION ? 2 : 0;
                tag.Prefix = payload[..prefixLength];
                if (tag.Code == TAG_DEFINESPRITE)
                {
                    tag.Tags = ReadTags(payload, prefixLength);
                }
                else if (tag.Code == TAG_DOACTION || tag.Code == TAG_DOINITACTION)
                {
                    tag.Actions = ReadActions(payload, prefixLength);
                }
                else
                {
                    tag.Data = payload;
                }
                tags.Add(tag);
            }
            return tags;
        }

        private List<Action> ReadActions(byte[] data, int offset)
        {
            var actions = new List<Action>();
            for (int pos = offset; pos < data.Length;)
            {
                var action = new Action { Code = data[pos], Start = pos - offset };
                // Codes from 0x80 up carry a 16-bit payload length after the code byte; lower
                // codes are a single byte with no payload.
                int length = action.Code >= 0x80 ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 1)) : 0;
                int start = pos + (action.Code >= 0x80 ? 3 : 1);
                pos = start + length;
                if (pos > data.Length)
                {
                    throw new InvalidDataException("Action record runs past its tag.");
                }
                // Start and End count from the first action rather than from the tag, so the
                // prefix does not shift them.
                action.End = pos - offset;
                ReadItems(action, data, start, pos);
                actions.Add(action);
            }
            return actions;
        }

        private void ReadItems(Action action, byte[] data, int pos, int end)
        {
            while (pos < end)
            {
                // By default the rest of the record is kept as it is.
                int size = end - pos;
                // A GetURL payload is all strings; a ConstantPool holds a 2-byte count and then
                // strings; each Push value is a type byte, kept as its own item, then a value
                // whose size the table gives. The Push bytes 00 61 2E 6A 73 00 give the items [00]
                // and "a.js".
                if (action.Code == ACTION_GETURL || (action.Code == ACTION_CONSTANTPOOL && action.Items.Count > 0))
                {
                    size = -1;
                }
                else if (action.Code == ACTION_CONSTANTPOOL)
                {
                    size = 2;
                }
                else if (action.Code == ACTION_PUSH)
                {
                    byte type = data[pos++];
                    action.Items.Add(new[] { type });
                    size = type < _pushValueSizes.Length ? _pushValueSizes[type] : end - pos;
                }

                if (size < 0)
                {
                    int zero = Array.IndexOf(data, (byte)0, pos, end - pos);
                    if (zero < 0)
                    {
                        throw new InvalidDataException("Unterminated string in action record.");
                    }
                    action.Items.Add(_encoding.GetString(data, pos, zero - pos));
                    pos = zero + 1;
                }
                else
                {
                    action.Items.Add(data[pos..(pos + size)]);
                    pos += size;
                }
            }
        }

        private void WriteTags(Stream stream, List<Tag> tags)
        {
            foreach (Tag tag in tags)
            {
                var payload = new MemoryStream();
                payload.Write(tag.Prefix);
                if (tag.Tags != null)
                {
                    WriteTags(payload, tag.Tags);
                }
                else if (tag.Actions != null)
                {
                    WriteActions(payload, tag.Actions);
                }
                else
                {
                    payload.Write(tag.Data);
                }
                int length = (int)payload.Length;
                // A short header holds lengths up to 62 only, because 63 in the length bits marks
                // the long form; a tag read with a long header keeps it even when its length is
                // small.
                bool longHeader = tag.LongHeader || length >= 0x3f;
                WriteUInt16(stream, (tag.Code << 6) | (longHeader ? 0x3f : length));
                if (longHeader)
                {
                    stream.Write(BitConverter.GetBytes(length));
                }
                payload.WriteTo(stream);
            }
        }

        private void WriteActions(Stream stream, List<Action> actions)
        {
            // The first pass encodes each record's items and notes where each old record start now
            // lands; the second pass patches the distances and writes.
            var records = new List<byte[]>();
            // The new offset of each record start as read, and of the end of the list.
            var offsets = new Dictionary<int, int>();
            int pos = 0;
            foreach (Action action in actions)
            {
                var data = new MemoryStream();
                foreach (object item in action.Items)
                {
                    if (item is string value)
                    {
                        data.Write(_encoding.GetBytes(value));
                        data.WriteByte(0);
                    }
                    else
                    {
                        data.Write((byte[])item);
                    }
                }
                records.Add(data.ToArray());
                offsets[action.Start] = pos;
                pos += (action.Code >= 0x80 ? 3 : 1) + (int)data.Length;
            }
            if (actions.Count > 0)
            {
                // The end of the last record maps to the new length of the list, so a branch to
                // the end of the list resolves too.
                offsets[actions[^1].End] = pos;
            }

            for (int i = 0; i < actions.Count; i++)
            {
                Action action = actions[i];
                byte[] data = records[i];
                // Jumps and the code sizes of functions and with blocks count from the end of
                // their record.
                int at = action.Code == ACTION_JUMP || action.Code == ACTION_IF || action.Code == ACTION_WITH ? 0
                    : action.Code == ACTION_DEFINEFUNCTION || action.Code == ACTION_DEFINEFUNCTION2 ? data.Length - 2 : -1;
                // For function definitions the code size is in the payload's last two bytes;
                // payloads too short to hold the field are skipped.
                if (at >= 0 && data.Length >= 2)
                {
                    int distance = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
                    if (action.Code == ACTION_JUMP || action.Code == ACTION_IF)
                    {
                        // Jump and If distances are signed and may point backwards; With and
                        // function sizes point only forwards.
                        distance = (short)distance;
                    }
                    // All of these codes are long, so the new record end is its new start plus
                    // three header bytes plus the payload.
                    int end = offsets[action.Start] + 3 + data.Length;
                    // An If ending at old offset 20 with distance 10 targets old offset 30; if a
                    // string between them grew by 4 bytes and nothing before it changed, the
                    // target is now 34, the end stays 20 and the new distance is 14. A target that
                    // is no record start is left unchanged.
                    if (offsets.TryGetValue(action.End + distance, out int target))
                    {
                        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(at), (ushort)(target - end));
                    }
                }
                stream.WriteByte(action.Code);
                if (action.Code >= 0x80)
                {
                    WriteUInt16(stream, data.Length);
                }
                stream.Write(data);
            }
        }

        private static void WriteUInt16(Stream stream, int value)
        {
            // The value is written little-endian, low byte first, and bits above 16 are dropped.
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
        }
    }
}
