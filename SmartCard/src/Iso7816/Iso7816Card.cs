using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ElneRia.Common;
using Quatenix;
using Quatenix.Log;

namespace SmartCard.Iso7816
{
    /// <summary>
    /// The ISO 7816-4 commands of a card on one reader connection.
    /// </summary>
    public class Iso7816Card : IDisposable
    {
        /// <summary>
        /// DER DigestInfo prefixes (RFC 8017) that go before a hash of the given type for PKCS#1
        /// v1.5 signatures.
        /// </summary>
        public static readonly Dictionary<Type, byte[]> HashSignaturePrefix = new Dictionary<Type, byte[]>
        {
            { typeof(SHA1), new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 } },
            { typeof(SHA256), new byte[] { 0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 } },
            { typeof(SHA384), new byte[] { 0x30, 0x41, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0x04, 0x30 } },
            { typeof(SHA512), new byte[] { 0x30, 0x51, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 } },
        };

        /// <summary>
        /// Algorithm and key references of the signing key in MSE SET.
        /// </summary>
        protected const byte SignatureAlgorithmPkcs1 = 0x02;
        protected const byte SignatureAlgorithmRaw = 0x00;
        protected const byte SignatureKeyReference = 0x84;

        public CardReader Reader { get; private set; }

        /// <summary>
        /// Status word of the last command.
        /// </summary>
        public ushort StatusWord { get; private set; }

        public Iso7816Card(CardReader reader)
        {
            Reader = reader;
        }

        /// <summary>
        /// Sends a command and returns the response data. An error status throws when checkStatus
        /// is set; otherwise StatusWord tells it. Without log the command (a PIN, say) is not
        /// written to the log.
        /// </summary>
        public byte[] SendAPDU(Apdu apdu, string description, bool checkStatus = true, bool log = true)
        {
            var command = apdu.ToArray();
            var response = Reader.Transmit(command);
            StatusWord = (ushort)((response[response.Length - 2] << 8) | response[response.Length - 1]);
            var data = response.Take(response.Length - 2).ToArray();
            if (log)
                Logger.Instance.DebugFormat("{0}: {1} -> {2} {3:X4}", description, command.Vector2HexstringSimple(), data.Vector2HexstringSimple(), StatusWord);
            if (checkStatus && StatusWord != 0x9000)
                throw new ReaderException(string.Format("{0} failed with status {1:X4}.", description, StatusWord));
            return data;
        }

        public void SelectMF()
        {
            SelectFile(new byte[] { 0x3F, 0x00 });
        }

        public void SelectFile(IEnumerable<byte> fid)
        {
            SendAPDU(new Apdu(0x00, 0xA4, 0x00, 0x0C, 0, fid.ToArray()), "Select file");
        }

        public void SelectFileInCurrentDirectory(IEnumerable<byte> fid)
        {
            SendAPDU(new Apdu(0x00, 0xA4, 0x02, 0x0C, 0, fid.ToArray()), "Select EF");
        }

        /// <summary>
        /// The whole selected transparent file, read in pieces of 256 bytes.
        /// </summary>
        public byte[] ReadBinary(bool log = true)
        {
            var content = new List<byte>();
            while (true)
            {
                var part = SendAPDU(new Apdu(0x00, 0xB0, (byte)(content.Count >> 8), (byte)content.Count, 256), "Read binary", false, log);
                content.AddRange(part);
                // 6B00: the offset is past the end; 6282: the end came before Le bytes.
                if (StatusWord == 0x6B00 || StatusWord == 0x6282 || (StatusWord == 0x9000 && part.Length < 256))
                    return content.ToArray();
                if (StatusWord != 0x9000)
                    throw new ReaderException(string.Format("Read binary failed with status {0:X4}.", StatusWord));
            }
        }

        /// <summary>
        /// MSE SET for the digital signature template: the signing key, with PKCS#1 v1.5 padding
        /// of a DigestInfo or, without padding, the plain data.
        /// </summary>
        public void SetCorrectSE(CipherModePadding? cipherModePadding)
        {
            byte algorithm = cipherModePadding == CipherModePadding.PKCS1 ? SignatureAlgorithmPkcs1 : SignatureAlgorithmRaw;
            SendAPDU(new Apdu(0x00, 0x22, 0x41, 0xB6, 0, new byte[] { 0x80, 0x01, algorithm, 0x84, 0x01, SignatureKeyReference }), "MSE SET DST");
        }

        /// <summary>
        /// PSO COMPUTE DIGITAL SIGNATURE over the given data (a DigestInfo for PKCS#1).
        /// </summary>
        public byte[] ComputeSignature(byte[] data)
        {
            return SendAPDU(new Apdu(0x00, 0x2A, 0x9E, 0x9A, 256, data), "Compute digital signature");
        }

        public void Dispose()
        {
            Reader.Dispose();
        }
    }
}
