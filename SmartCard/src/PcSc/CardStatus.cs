/*
 * Holds one reader's card status as four read-only properties set once by the constructor: reader
 * name, state flags, protocol and ATR bytes. ToString renders the state through GetDescription,
 * which splits off a change counter, and the ATR as dash-separated hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartCard.PcSc
{
    public class CardStatus
    {
        public string ReaderName { get; private set; }
        public StateFlags State { get; private set; }
        public SmartCardProtocols Protocol { get; private set; }
        public IEnumerable<byte> ATR { get; private set; }

        public CardStatus(string readerName, StateFlags state, SmartCardProtocols protocol, IEnumerable<byte> atr)
        {
            this.ReaderName = readerName;
            this.State = state;
            this.Protocol = protocol;
            this.ATR = atr;
        }

        /// <summary>
        /// Only the low 16 bits have names here; GetDescription treats the upper 16 bits of a state
        /// value as a change counter, so a raw state can carry bits outside these members.
        /// </summary>
        [Flags]
        public enum StateFlags : uint
        {
            Unknown = 0x0001,
            Absent = 0x0002,
            Present = 0x0004,
            Swallowed = 0x0008,
            Powered = 0x0010,
            Negotiable = 0x0020,
            Specific = 0x0040
        }

        public override string ToString()
        {
            return "[CardStatus: ReaderName=" + this.ReaderName + ", State=" +
                this.State.GetDescription() + ", Protocol=" + this.Protocol + ", ATR=" + BitConverter.ToString(this.ATR.ToArray()) + "]";
        }
    }
}
