/*
 * Describes a protocol I/O request header made of a protocol and the struct's own marshalled size.
 * Ready-made instances are kept for T0, T1 and Raw.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartCard.PcSc
{
    internal struct SmartCardIORequest
    {
        public static readonly SmartCardIORequest T0 = new SmartCardIORequest(SmartCardProtocols.T0);
        public static readonly SmartCardIORequest T1 = new SmartCardIORequest(SmartCardProtocols.T1);
        public static readonly SmartCardIORequest Raw = new SmartCardIORequest(SmartCardProtocols.Raw);

        public SmartCardProtocols protocol;
        public UInt32 len;

        internal SmartCardIORequest(SmartCardProtocols protocol)
        {
            this.protocol = protocol;
            // len is the marshalled size of this struct itself, computed from its two fields.
            this.len = (UInt32)Marshal.SizeOf(typeof(SmartCardIORequest));
        }
    }
}
