/*
 * Holds the Part 10 PIN verification fields and serializes them into the byte layout the reader
 * expects. Multi-byte fields are written little-endian regardless of host order. The extra-digit
 * word packs the min and max into its high and low bytes.
 */
using System;
using System.Linq;

namespace SmartCard.PcSc.SecurePin
{
    /// <summary>
    /// Secure PIN Verification structure as described in PCSC Specification Part 10.
    /// http://www.smartcardconnect.com/KnowledgeCenter/Documents/PCSC1_Mar15_Spec_Part10.pdf
    /// </summary>
    public struct PinVerifyStructure
    {
        public byte bTimerOut;
        public byte bTimerOut2;
        public byte bmFormatString;
        public byte bmPINBlockString;
        public byte bmPINLengthFormat;
        public UInt16 wPINMaxExtraDigit;
        public byte bEntryValidationCondition;
        public byte bNumberMessage;
        public UInt16 wLangId;
        public byte bMsgIndex;
        public byte bTeoPrologue_0;
        public byte bTeoPrologue_1;
        public byte bTeoPrologue_2;
        public UInt32 ulDataLength;
        public byte[] abData;

        /// <summary>
        /// Converts the SPINVS data to an array ready to transmit to and processable by the card reader.
        /// </summary>
        public byte[] ToArray()
        {
            // A fixed 19-byte header is followed by abData, so abData must not be null.
            var buffer = new byte[19 + this.abData.Length];
            buffer[0] = this.bTimerOut;
            buffer[1] = this.bTimerOut2;
            buffer[2] = this.bmFormatString;
            buffer[3] = this.bmPINBlockString;
            buffer[4] = this.bmPINLengthFormat;
            // Reversing on big-endian hosts makes these two bytes low byte first on every
            // platform.
            var temp = BitConverter.GetBytes(this.wPINMaxExtraDigit);
            if (!BitConverter.IsLittleEndian) temp = temp.Reverse().ToArray();
            buffer[5] = temp[0];
            buffer[6] = temp[1];
            buffer[7] = this.bEntryValidationCondition;
            buffer[8] = this.bNumberMessage;
            temp = BitConverter.GetBytes(this.wLangId);
            if (!BitConverter.IsLittleEndian) temp = temp.Reverse().ToArray();
            buffer[9] = temp[0];
            buffer[10] = temp[1];
            buffer[11] = this.bMsgIndex;
            buffer[12] = this.bTeoPrologue_0;
            buffer[13] = this.bTeoPrologue_1;
            buffer[14] = this.bTeoPrologue_2;
            // ulDataLength is written as set and is not derived from abData.Length, so callers
            // keep the two consistent.
            temp = BitConverter.GetBytes(this.ulDataLength);
            if (!BitConverter.IsLittleEndian) temp = temp.Reverse().ToArray();
            buffer[15] = temp[0];
            buffer[16] = temp[1];
            buffer[17] = temp[2];
            buffer[18] = temp[3];
            for (int i = 0; i < abData.Length; i++) buffer[19 + i] = abData[i];
            return buffer;
        }

        public void SetPinExtraDigit(byte min, byte max)
        {
            // Min goes into the high byte and max into the low byte; for example min 1, max 8
            // gives 0x0108 = 264, serialized as bytes 0x08, 0x01.
            this.wPINMaxExtraDigit = (ushort)(min * 256 + max);
        }

        public byte PinMaxExtraDigitMax
        {
            // On a little-endian host, index 0 is the low byte, which holds the max.
            get { return BitConverter.GetBytes(this.wPINMaxExtraDigit)[0]; }
            set { SetPinExtraDigit(PinMaxExtraDigitMin, value); }
        }

        public byte PinMaxExtraDigitMin
        {
            get { return BitConverter.GetBytes(this.wPINMaxExtraDigit)[1]; }
            // Each setter reads the other half first and rewrites the whole word, so setting one
            // value preserves the other.
            set { SetPinExtraDigit(value, PinMaxExtraDigitMax); }
        }
    }
}
