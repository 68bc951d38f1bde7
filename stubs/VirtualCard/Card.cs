// Part of the stand-in for a CardOS card: the card's files, PINs and commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;

namespace VirtualCard
{
    /// <summary>
    /// MF 3F00 { EF 2F02 GDO (5.0 only); DF 1FFF SigG; DF 1160 { EF C001 user certificate,
    /// EF 6301 CA certificate } }, the PINs of the signature application and the RSA key.
    /// </summary>
    public class Card
    {
        private class CardFile
        {
            public ushort Id;
            public CardFile Parent;
            public List<CardFile> Children = new List<CardFile>();
            public byte[] Content;

            public CardFile Add(ushort id, byte[] content = null)
            {
                var child = new CardFile { Id = id, Parent = this, Content = content };
                Children.Add(child);
                return child;
            }
        }

        private class Pin
        {
            public string Value;
            public int Retries = MaxRetries;
            public bool TransportProtected;
        }

        private const int MaxRetries = 3;
        private const byte PinReference = 0x81;
        private readonly byte pukReference;
        private readonly byte transportPinReference;

        private readonly CardFile mf;
        private CardFile currentDf;
        private CardFile currentEf;
        private readonly Dictionary<byte, Pin> pins = new Dictionary<byte, Pin>();
        private readonly HashSet<byte> verified = new HashSet<byte>();
        private readonly TestPki pki;
        private bool signatureEnvironmentSet;

        public byte[] Atr { get; private set; }

        public Card(bool cardOS53, TestPki pki, bool transportProtected, string pin, string puk, string transportPin)
        {
            this.pki = pki;
            Atr = cardOS53
                ? new byte[] { 0x3B, 0xD2, 0x18, 0x00, 0x81, 0x31, 0xFE, 0x58, 0xC9, 0x03, 0x16 }
                : new byte[] { 0x3B, 0xD2, 0x18, 0x00, 0x81, 0x31, 0xFE, 0x58, 0xC9, 0x01, 0x14 };
            pukReference = cardOS53 ? (byte)0x82 : (byte)0x8A;
            transportPinReference = cardOS53 ? (byte)0x9E : (byte)0x8B;

            mf = new CardFile { Id = 0x3F00 };
            if (!cardOS53)
            {
                var name = Encoding.UTF8.GetBytes(pki.UserCertificate.SubjectDN.GetValueList()[0].ToString());
                var gdo = new List<byte> { 0x5A, 0x0A, 0x92, 0x76, 0x00, 0x00, 0x25, 0x01, 0x23, 0x45, 0x67, 0x89, 0x5F, 0x20, (byte)name.Length };
                mf.Add(0x2F02, gdo.Concat(name).ToArray());
            }
            mf.Add(0x1FFF);
            var certificates = mf.Add(0x1160);
            certificates.Add(0xC001, WithFiller(pki.UserCertificate.GetEncoded()));
            certificates.Add(0x6301, WithFiller(pki.CaCertificate.GetEncoded()));

            pins[PinReference] = new Pin { Value = pin, TransportProtected = transportProtected };
            pins[pukReference] = new Pin { Value = puk, TransportProtected = transportProtected };
            pins[transportPinReference] = new Pin { Value = transportPin, TransportProtected = !transportProtected };
            Reset();
        }

        private static byte[] WithFiller(byte[] der)
        {
            return der.Concat(Enumerable.Repeat((byte)0xFF, 100)).ToArray();
        }

        /// <summary>
        /// Power off, on or reset: the security state is gone and the MF is selected.
        /// </summary>
        public void Reset()
        {
            verified.Clear();
            currentDf = mf;
            currentEf = null;
            signatureEnvironmentSet = false;
        }

        public byte[] Process(byte[] apdu)
        {
            byte ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            var data = apdu.Length > 5 ? apdu.Skip(5).Take(apdu[4]).ToArray() : new byte[0];
            int le = apdu.Length == 5 ? (apdu[4] == 0 ? 256 : apdu[4]) : apdu.Length > 5 + data.Length ? (apdu[5 + data.Length] == 0 ? 256 : apdu[5 + data.Length]) : 0;
            // Commands are chosen by INS alone and the class byte is never checked, unlike an ISO
            // 7816-4 card, which rejects a class it does not support.
            switch (ins)
            {
                case 0xA4: return Select(p1, data);
                case 0xCA: return GetData(p2);
                // P1 and P2 always form the offset, unlike ISO 7816-4, where a P1 with its top bit
                // set names a short EF identifier instead.
                case 0xB0: return ReadBinary((p1 << 8) | p2, le);
                case 0x20: return Verify(p2, data);
                case 0x24: return ChangeReferenceData(p1, p2, data);
                case 0x2C: return ResetRetryCounter(p2);
                // Any MSE command, whatever its parameters and data, sets the environment, unlike
                // a real card, which checks the key and algorithm it names.
                case 0x22: signatureEnvironmentSet = true; return Status(0x9000);
                // Any PSO signs, whatever P1 and P2, unlike ISO 7816-8, where P1-P2 choose the
                // operation, such as hashing or verifying instead of signing.
                case 0x2A: return ComputeSignature(data);
                default: return Status(0x6D00);
            }
        }

        private static byte[] Status(int sw, byte[] data = null)
        {
            return (data ?? new byte[0]).Concat(new[] { (byte)(sw >> 8), (byte)sw }).ToArray();
        }

        private byte[] Select(byte p1, byte[] data)
        {
            ushort id = (ushort)((data[0] << 8) | data[1]);
            CardFile file;
            if (p1 == 0x02)
                file = currentDf.Children.FirstOrDefault(f => f.Id == id);
            else if (id == 0x3F00)
                file = mf;
            else if (id == currentDf.Id)
                file = currentDf;
            else
                file = currentDf.Children.Concat(currentDf.Parent != null ? currentDf.Parent.Children : Enumerable.Empty<CardFile>())
                    .Concat(mf.Children).FirstOrDefault(f => f.Id == id);
            if (file == null)
                return Status(0x6A82);
            if (file.Content == null)
            {
                currentDf = file;
                currentEf = null;
            }
            else
            {
                currentDf = file.Parent;
                currentEf = file;
            }
            return Status(0x9000);
        }

        private byte[] GetData(byte tag)
        {
            switch (tag)
            {
                case 0x87: return Status(0x9000, new[] { (byte)(currentDf.Id >> 8), (byte)currentDf.Id });
                case 0x81: return Status(0x9000, Atr[9] == 0x03 ? new byte[] { 0x53, 0x00, 0x12, 0x34, 0x56, 0x78 } : new byte[] { 0x50, 0x00, 0x12, 0x34, 0x56, 0x78 });
                case 0x83: return Status(0x9000, new byte[] { 0x10 });
                default: return Status(0x6A88);
            }
        }

        private byte[] ReadBinary(int offset, int le)
        {
            if (currentEf == null)
                return Status(0x6986);
            if (offset >= currentEf.Content.Length)
                return Status(0x6B00);
            return Status(0x9000, currentEf.Content.Skip(offset).Take(le).ToArray());
        }

        /// <summary>
        /// The PIN without its padding (0xFF).
        /// </summary>
        private static string PinText(IEnumerable<byte> block)
        {
            return Encoding.ASCII.GetString(block.TakeWhile(b => b != 0xFF).ToArray());
        }

        private byte[] PinState(Pin pin, byte reference)
        {
            if (pin.TransportProtected)
                return Status(0x6984);
            if (pin.Retries == 0)
                return Status(0x6983);
            return Status(verified.Contains(reference) ? 0x9000 : 0x63C0 | pin.Retries);
        }

        /// <summary>
        /// Checks a PIN; a wrong one costs a try, the third blocks it.
        /// </summary>
        private byte[] Check(byte reference, string value)
        {
            Pin pin;
            if (!pins.TryGetValue(reference, out pin))
                return Status(0x6A88);
            if (pin.TransportProtected || pin.Retries == 0)
                return PinState(pin, reference);
            if (pin.Value != value)
            {
                pin.Retries--;
                verified.Remove(reference);
                return pin.Retries == 0 ? Status(0x6983) : Status(0x63C0 | pin.Retries);
            }
            pin.Retries = MaxRetries;
            verified.Add(reference);
            return Status(0x9000);
        }

        private byte[] Verify(byte reference, byte[] data)
        {
            Pin pin;
            if (!pins.TryGetValue(reference, out pin))
                return Status(0x6A88);
            return data.Length == 0 ? PinState(pin, reference) : Check(reference, PinText(data));
        }

        /// <summary>
        /// P1 00: current and new PIN, each padded to the same length; P1 01: the new PIN alone,
        /// allowed once the transport PIN is verified, for a PIN it still protects.
        /// </summary>
        private byte[] ChangeReferenceData(byte p1, byte reference, byte[] data)
        {
            Pin pin;
            if (!pins.TryGetValue(reference, out pin))
                return Status(0x6A88);
            if (p1 == 0x01)
            {
                if (!pin.TransportProtected || !verified.Contains(transportPinReference))
                    return Status(0x6982);
                pin.Value = PinText(data);
                pin.TransportProtected = false;
                pin.Retries = MaxRetries;
                if (!pins[PinReference].TransportProtected && !pins[pukReference].TransportProtected)
                {
                    pins[transportPinReference].TransportProtected = true;
                    verified.Remove(transportPinReference);
                }
                return Status(0x9000);
            }
            var answer = Check(reference, PinText(data.Take(data.Length / 2)));
            if (answer[0] != 0x90)
                return answer;
            pin.Value = PinText(data.Skip(data.Length / 2));
            return answer;
        }

        private byte[] ResetRetryCounter(byte reference)
        {
            if (!verified.Contains(pukReference) || !pins.ContainsKey(reference))
                return Status(0x6982);
            pins[reference].Retries = MaxRetries;
            return Status(0x9000);
        }

        /// <summary>
        /// PKCS#1 v1.5 signature of the DigestInfo with the user key, once the PIN is verified.
        /// </summary>
        private byte[] ComputeSignature(byte[] digestInfo)
        {
            if (!verified.Contains(PinReference))
                return Status(0x6982);
            if (!signatureEnvironmentSet)
                return Status(0x6985);
            var rsa = new Pkcs1Encoding(new RsaBlindedEngine());
            rsa.Init(true, pki.UserKey.Private);
            return Status(0x9000, rsa.ProcessBlock(digestInfo, 0, digestInfo.Length));
        }
    }
}
