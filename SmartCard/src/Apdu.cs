using System.Collections.Generic;

namespace SmartCard
{
    /// <summary>
    /// A short command APDU (ISO 7816-4). le is the number of bytes expected, 0 for none and 256
    /// for up to 256 (sent as 00).
    /// </summary>
    public class Apdu
    {
        public byte Cla { get; private set; }
        public byte Ins { get; private set; }
        public byte P1 { get; private set; }
        public byte P2 { get; private set; }
        public int Le { get; private set; }
        public byte[] Data { get; private set; }

        public Apdu(byte cla, byte ins, byte p1, byte p2, int le, byte[] data = null)
        {
            Cla = cla;
            Ins = ins;
            P1 = p1;
            P2 = p2;
            Le = le;
            Data = data;
        }

        public byte[] ToArray()
        {
            var command = new List<byte> { Cla, Ins, P1, P2 };
            if (Data != null && Data.Length > 0)
            {
                command.Add((byte)Data.Length);
                command.AddRange(Data);
            }
            if (Le > 0)
                command.Add((byte)Le);
            return command.ToArray();
        }
    }
}
