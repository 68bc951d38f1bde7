/*
 * Declares the pcsc-lite entry points and the constants passed to them, and turns their return
 * codes into exceptions. Each function returns its result as an IntPtr for Check; EstablishContext
 * shows the pattern, opening a system-scope context whose handle SCardReleaseContext frees.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartCard.PcSc
{
    /// <summary>
    /// The calls into pcsc-lite. On 64-bit Linux its DWORD, LONG, SCARDCONTEXT and SCARDHANDLE
    /// are C longs, so they are passed as IntPtr, which has that size on every Linux.
    /// </summary>
    internal static class WinSCard
    {
        private const string Library = "libpcsclite.so.1";

        public const int SCARD_SCOPE_SYSTEM = 2;
        public const int SCARD_SHARE_SHARED = 2;
        public const int SCARD_LEAVE_CARD = 0;
        public const int SCARD_STATE_UNAWARE = 0x0000;
        public const int SCARD_STATE_CHANGED = 0x0002;
        public const int SCARD_STATE_PRESENT = 0x0020;
        /// <summary>
        /// Declared as long: 0x8010000A and the codes below do not fit an int, and Check compares
        /// them with the Int64 it takes from the result.
        /// </summary>
        public const long SCARD_E_TIMEOUT = 0x8010000A;
        public const long SCARD_E_SHARING_VIOLATION = 0x8010000B;
        public const long SCARD_E_CANCELLED = 0x80100002;
        /// <summary>
        /// The control code pcsc-lite builds as SCARD_CTL_CODE(3400): 0x42000000 + 0xD48 =
        /// 0x42000D48.
        /// </summary>
        public const long CM_IOCTL_GET_FEATURE_REQUEST = 0x42000000 + 3400;

        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_READERSTATE
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string szReader;
            public IntPtr pvUserData;
            public IntPtr dwCurrentState;
            public IntPtr dwEventState;
            public IntPtr cbAtr;
            /// <summary>
            /// Marshalled as 33 bytes inline in the struct, the size of the ATR buffer in
            /// pcsc-lite's reader state.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] rgbAtr;
        }

        [DllImport(Library)]
        public static extern IntPtr SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport(Library)]
        public static extern IntPtr SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// With a null mszReaders only the needed length comes back in pcchReaders; with a buffer
        /// pcsc-lite fills in the names, each ended by a NUL, with one more NUL after the last.
        /// </summary>
        [DllImport(Library)]
        public static extern IntPtr SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref IntPtr pcchReaders);

        [DllImport(Library)]
        public static extern IntPtr SCardConnect(IntPtr hContext, string szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols, out IntPtr phCard, out IntPtr pdwActiveProtocol);

        [DllImport(Library)]
        public static extern IntPtr SCardDisconnect(IntPtr hCard, IntPtr dwDisposition);

        [DllImport(Library)]
        public static extern IntPtr SCardStatus(IntPtr hCard, byte[] szReaderName, ref IntPtr pcchReaderLen, out IntPtr pdwState, out IntPtr pdwProtocol, byte[] pbAtr, ref IntPtr pcbAtrLen);

        [DllImport(Library)]
        public static extern IntPtr SCardTransmit(IntPtr hCard, ref SmartCardIORequest pioSendPci, byte[] pbSendBuffer, IntPtr cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref IntPtr pcbRecvLength);

        [DllImport(Library)]
        public static extern IntPtr SCardControl(IntPtr hCard, IntPtr dwControlCode, byte[] pbSendBuffer, IntPtr cbSendLength, byte[] pbRecvBuffer, IntPtr cbRecvLength, out IntPtr lpBytesReturned);

        /// <summary>
        /// The array is marshalled both ways, so the event states and ATRs that pcsc-lite writes
        /// come back into the managed array.
        /// </summary>
        [DllImport(Library)]
        public static extern IntPtr SCardGetStatusChange(IntPtr hContext, IntPtr dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, IntPtr cReaders);

        [DllImport(Library)]
        public static extern IntPtr SCardCancel(IntPtr hContext);

        /// <summary>
        /// Throws for every result but success; a sharing violation becomes its own exception.
        /// </summary>
        public static void Check(IntPtr result)
        {
            // Zero is success. For PcscException the code is cut to an int without an overflow
            // check, so 0x8010000B becomes a negative int there, while the comparison below uses
            // the full long.
            long error = result.ToInt64();
            if (error == 0)
                return;
            var exception = new PcscException(unchecked((int)error));
            if (error == SCARD_E_SHARING_VIOLATION)
                throw new SmartCardSharingException(exception);
            throw exception;
        }

        public static IntPtr EstablishContext()
        {
            IntPtr context;
            Check(SCardEstablishContext((IntPtr)SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out context));
            return context;
        }
    }
}
