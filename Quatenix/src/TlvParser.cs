using System;
using System.Collections.Generic;
using System.Linq;

namespace Quatenix
{
    /// <summary>
    /// Reads BER-TLV encoded data as smart cards return it.
    /// </summary>
    public static class TlvParser
    {
        /// <summary>
        /// Tag and value of the first entry, which has a one-byte tag. Bytes after the entry are
        /// ignored, so a certificate file with filler behind the DER data gives the certificate.
        /// </summary>
        public static Tuple<byte, IEnumerable<byte>> ParseTLVEntry(byte[] data)
        {
            int offset = 1;
            int length = ReadLength(data, ref offset);
            return Tuple.Create(data[0], (IEnumerable<byte>)data.Skip(offset).Take(length).ToArray());
        }

        /// <summary>
        /// Splits a sequence of entries into a dictionary from tag bytes to value, for the given
        /// tags, which may be longer than one byte. Entries with other tags are skipped when
        /// skipUnknownTags is set, otherwise they make the data invalid.
        /// </summary>
        public static Dictionary<IEnumerable<byte>, IEnumerable<byte>> ParseTLVWithLongTags(IEnumerable<byte> data, IEnumerable<IEnumerable<byte>> tags, bool skipUnknownTags)
        {
            var bytes = data.ToArray();
            var knownTags = tags.Select(t => t.ToArray()).OrderByDescending(t => t.Length).ToList();
            var result = new Dictionary<IEnumerable<byte>, IEnumerable<byte>>(new ByteSequenceComparer());
            int offset = 0;
            while (offset < bytes.Length)
            {
                var tag = knownTags.FirstOrDefault(t => offset + t.Length <= bytes.Length && bytes.Skip(offset).Take(t.Length).SequenceEqual(t));
                if (tag == null)
                {
                    if (!skipUnknownTags)
                        throw new ArgumentException(string.Format("Unknown tag {0:X2} at offset {1}.", bytes[offset], offset));
                    // A tag whose low five bits are all set continues while bit 8 is set.
                    int tagLength = 1;
                    if ((bytes[offset] & 0x1F) == 0x1F)
                        while ((bytes[offset + tagLength++] & 0x80) != 0) { }
                    tag = bytes.Skip(offset).Take(tagLength).ToArray();
                }
                offset += tag.Length;
                int length = ReadLength(bytes, ref offset);
                if (knownTags.Contains(tag))
                    result[tag] = bytes.Skip(offset).Take(length).ToArray();
                offset += length;
            }
            return result;
        }

        /// <summary>
        /// Short form (one byte below 0x80) or long form (0x81..0x84 followed by that many bytes).
        /// </summary>
        private static int ReadLength(byte[] data, ref int offset)
        {
            int first = data[offset++];
            if (first < 0x80)
                return first;
            int length = 0;
            for (int i = 0; i < (first & 0x7F); i++)
                length = (length << 8) | data[offset++];
            if (offset + length > data.Length)
                throw new ArgumentException("TLV length exceeds the data.");
            return length;
        }

        private class ByteSequenceComparer : IEqualityComparer<IEnumerable<byte>>
        {
            public bool Equals(IEnumerable<byte> x, IEnumerable<byte> y)
            {
                return x.SequenceEqual(y);
            }

            public int GetHashCode(IEnumerable<byte> obj)
            {
                return obj.Aggregate(17, (hash, b) => hash * 31 + b);
            }
        }
    }
}
