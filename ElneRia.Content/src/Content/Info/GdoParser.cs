/*
 * Splits a TLV-encoded data object into identification fields. The value under tag 5A is cut into
 * country, issuer and serial parts, and the value under tag 5F 20 is decoded as UTF-8 text for the
 * cardholder name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Content.Info
{
    public class GdoParser
    {
        public IEnumerable<byte> CountryIdentifier { get; private set; }
        public IEnumerable<byte> IssuerIdentifier { get; private set; }
        public IEnumerable<byte> SerialNumber { get; private set; }
        public String CardHolderName { get; private set; }

        public GdoParser(IEnumerable<byte> gdoData)
        {
            var data = gdoData;
            IEnumerable<IEnumerable<byte>> tags = new List<IEnumerable<byte>>()
            {
                new byte[]{0x5A},
                new byte[]{0x5F, 0x20},
            };

            var parsedData = Quatenix.TlvParser.ParseTLVWithLongTags(data, tags, true);
            // Requires exactly two parsed entries, one for each requested tag.
            if (parsedData.Count != 2)
            {
                throw new ArgumentException("GDO Data does not have the correct number of tags.");
            }
            
            var certserial = parsedData[new byte[] { 0x5A }];
            // Take and Skip are deferred over the same value. A 10-byte value splits into 2, 3 and
            // 5 bytes, and a value shorter than 5 bytes gives an empty SerialNumber without an
            // error.
            CountryIdentifier = certserial.Take(2);
            IssuerIdentifier = certserial.Skip(2).Take(3);
            SerialNumber = certserial.Skip(5);
            CardHolderName = Encoding.UTF8.GetString(parsedData[new byte[] { 0x5F, 0x20 }].ToArray());
        }
    }
}
