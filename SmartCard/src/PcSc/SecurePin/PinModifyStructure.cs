/*
 * Holds the fields of a PC/SC PIN-modify request and packs them into the bytes the reader gets: 24
 * fixed header bytes, then the APDU in abData. Multi-byte fields are written little-endian
 * whatever the machine's byte order. The minimum and maximum PIN lengths share one 16-bit field,
 * which the two helper properties read and write.
 */
using System;
using System.Linq;

namespace SmartCard.PcSc.SecurePin
{
    /// <summary>
    /// Secure PIN Modification structure as described in PCSC Specification Part 10.
    /// </summary>
    public struct PinModifyStructure
    {
        public byte bTimerOut;
        public byte bTimerOut2;
        public byte bmFormatString;
        public byte bmPINBlockString;
        public byte bmPINLengthFormat;
        public byte bInsertionOffsetOld;
        public byte bInsertionOffsetNew;
        public UInt16 wPINMaxExtraDigit;
        public byte bConfirmPIN;
        public byte bEntryValidationCondition;
        public byte bNumberMessage;
        public UInt16 wLangId;
        public byte bMsgIndex1;
        public byte bMsgIndex2;
        public byte bMsgIndex3;
        public byte bTeoPrologue_0;
        public byte bTeoPrologue_1;
        public byte bTeoPrologue_2;
        public UInt32 ulDataLength;
        public byte[] abData;

        /// <summary>
        /// 24 header bytes, multi-byte fields little-endian, followed by the APDU.
        /// </summary>
        public byte[] ToArray()
        {
            // abData must be set before this call or its Length throws; ulDataLength is written as
            // stored, not taken from abData, so callers set it to abData.Length.
            var buffer = new byte[24 + abData.Length];
            buffer[0] = bTimerOut;
            buffer[1] = bTimerOut2;
            buffer[2] = bmFormatString;
            buffer[3] = bmPINBlockString;
            buffer[4] = bmPINLengthFormat;
            buffer[5] = bInsertionOffsetOld;
            buffer[6] = bInsertionOffsetNew;
            // This field takes offsets 7 and 8, so the next one lands at 9; in the same way
            // wLangId fills 12 and 13, and ulDataLength 20 to 23.
            LittleEndian(BitConverter.GetBytes(wPINMaxExtraDigit)).CopyTo(buffer, 7);
            buffer[9] = bConfirmPIN;
            buffer[10] = bEntryValidationCondition;
            buffer[11] = bNumberMessage;
            LittleEndian(BitConverter.GetBytes(wLangId)).CopyTo(buffer, 12);
            buffer[14] = bMsgIndex1;
            buffer[15] = bMsgIndex2;
            buffer[16] = bMsgIndex3;
            buffer[17] = bTeoPrologue_0;
            buffer[18] = bTeoPrologue_1;
            buffer[19] = bTeoPrologue_2;
            LittleEndian(BitConverter.GetBytes(ulDataLength)).CopyTo(buffer, 20);
            abData.CopyTo(buffer, 24);
            return buffer;
        }

        private static byte[] LittleEndian(byte[] bytes)
        {
            // BitConverter follows the machine's order, so on a big-endian machine the bytes are
            // reversed.
            return BitConverter.IsLittleEndian ? bytes : bytes.Reverse().ToArray();
        }

        /// <summary>
        /// The high byte is the minimum and the low byte the maximum.
        /// </summary>
        public void SetPinExtraDigit(byte min, byte max)
        {
            // Example: min 4 and max 8 give 0x0408, which ToArray writes as 08 04.
            wPINMaxExtraDigit = (ushort)(min * 256 + max);
        }

        public byte PinMaxExtraDigitMax
        {
            get { return (byte)(wPINMaxExtraDigit & 0xFF); }
            // Each setter rewrites the whole word and keeps the other half from its current value.
            set { SetPinExtraDigit(PinMaxExtraDigitMin, value); }
        }

        public byte PinMaxExtraDigitMin
        {
            get { return (byte)(wPINMaxExtraDigit >> 8); }
            set { SetPinExtraDigit(value, PinMaxExtraDigitMax); }
        }
    }
}
