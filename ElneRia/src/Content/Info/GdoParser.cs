/*
 * Splits smartcard GDO data into the identifier parts of tag 5A and the cardholder name of tag
 * 5F20.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Content.Info {
    /// <summary>
    /// Parser for the smartcard GDO data.
    /// </summary>
    public class GdoParser {

        public IEnumerable<byte> CountryIdentifier { get; private set; }

        public IEnumerable<byte> IssuerIdentifier { get; private set; }

        public IEnumerable<byte> SerialNumber { get; private set; }

        public string CardHolderName { get; private set; }

        /// <summary>
        /// Parses the GDO data and extracts several components.
        /// Uses Quatenix.TlvParser.
        /// </summary>
        public GdoParser(IEnumerable<byte> gdoData) {
            var dict = Quatenix.TlvParser.ParseTLVWithLongTags(gdoData, new List<IEnumerable<byte>>() { new byte[] { 0x5A }, new byte[] { 0x5F, 0x20 } }, true);
            // Any entry count other than two throws.
            if (dict.Count != 2) {
                throw new ArgumentException("GDO Data does not have the correct number of tags.");
            }
            var value = dict[new byte[] { 0x5A }];
            // The 5A value is split by position, so for 10 bytes, bytes 0–1 are the country, 2–4
            // the issuer and 5–9 the serial number. Take and Skip are deferred, so these parts are
            // evaluated on each enumeration.
            this.CountryIdentifier = value.Take(2);
            this.IssuerIdentifier = value.Skip(2).Take(3);
            this.SerialNumber = value.Skip(5);
            this.CardHolderName = UTF8Encoding.UTF8.GetString(dict[new byte[] { 0x5F, 0x20 }].ToArray());
        }
    }
}
