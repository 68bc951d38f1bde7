/*
 * Represents PC/SC failures as a Win32Exception built from the error code. A separate IOException
 * type marks sharing violations and keeps the PC/SC exception as its inner exception.
 */
using System;
using System.ComponentModel;

namespace SmartCard.PcSc
{
    [Serializable()]
    public class PcscException : Win32Exception
    {
        public PcscException(int error)
            : base(error)
        {
        }
    }

    [Serializable()]
    public class SmartCardSharingException : System.IO.IOException
    {
        public SmartCardSharingException(PcscException innerException)
            : base("A sharing violation occurred.", innerException)
        {
        }
    }
}
