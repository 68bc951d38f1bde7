using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quatenix;
using Quatenix.Log;
using SmartCard.PcSc;

namespace SmartCard
{
    /// <summary>
    /// A connection to a card through a PC/SC reader. Disposing it leaves the card as it is, so
    /// a PIN verified on one connection holds for the next.
    /// </summary>
    public class CardReader : IDisposable
    {
        private IntPtr context;
        private IntPtr handle;
        private SmartCardProtocols protocol;
        private Dictionary<IfdFeature, long> features;

        public string ConnectedName { get; private set; }

        private CardReader(string readerName)
        {
            context = WinSCard.EstablishContext();
            try
            {
                IntPtr activeProtocol;
                WinSCard.Check(WinSCard.SCardConnect(context, readerName, (IntPtr)WinSCard.SCARD_SHARE_SHARED,
                    (IntPtr)(long)(SmartCardProtocols.T0 | SmartCardProtocols.T1), out handle, out activeProtocol));
                protocol = (SmartCardProtocols)activeProtocol.ToInt64();
                ConnectedName = readerName;
            }
            catch
            {
                WinSCard.SCardReleaseContext(context);
                throw;
            }
        }

        /// <summary>
        /// Connects to the card in the named reader; throws when there is none.
        /// </summary>
        public static CardReader EstablishConnection(string readerName)
        {
            return new CardReader(readerName);
        }

        /// <summary>
        /// Names of all readers; empty when there is no reader or no PC/SC service.
        /// </summary>
        public static IEnumerable<string> ReaderList
        {
            get
            {
                try
                {
                    IntPtr context = WinSCard.EstablishContext();
                    try
                    {
                        return ListReaders(context);
                    }
                    finally
                    {
                        WinSCard.SCardReleaseContext(context);
                    }
                }
                catch (PcscException e)
                {
                    Logger.Instance.DebugFormat("No readers: {0}", e.Message);
                    return new string[0];
                }
            }
        }

        /// <summary>
        /// Names of the readers that hold a card.
        /// </summary>
        public static IEnumerable<string> ReaderListWithCard
        {
            get
            {
                var readers = ReaderList.ToArray();
                if (readers.Length == 0)
                    return readers;
                IntPtr context = WinSCard.EstablishContext();
                try
                {
                    var states = readers.Select(r => new WinSCard.SCARD_READERSTATE { szReader = r, rgbAtr = new byte[33] }).ToArray();
                    WinSCard.Check(WinSCard.SCardGetStatusChange(context, IntPtr.Zero, states, (IntPtr)states.Length));
                    return states.Where(s => (s.dwEventState.ToInt64() & WinSCard.SCARD_STATE_PRESENT) != 0).Select(s => s.szReader).ToArray();
                }
                finally
                {
                    WinSCard.SCardReleaseContext(context);
                }
            }
        }

        internal static string[] ListReaders(IntPtr context)
        {
            IntPtr length = IntPtr.Zero;
            WinSCard.Check(WinSCard.SCardListReaders(context, null, null, ref length));
            var buffer = new byte[length.ToInt64()];
            WinSCard.Check(WinSCard.SCardListReaders(context, null, buffer, ref length));
            return Encoding.ASCII.GetString(buffer, 0, (int)length.ToInt64()).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// State, protocol and ATR of the connected card.
        /// </summary>
        public CardStatus Status
        {
            get
            {
                var name = new byte[256];
                var atr = new byte[33];
                IntPtr nameLength = (IntPtr)name.Length, atrLength = (IntPtr)atr.Length, state, activeProtocol;
                WinSCard.Check(WinSCard.SCardStatus(handle, name, ref nameLength, out state, out activeProtocol, atr, ref atrLength));
                return new CardStatus(ConnectedName, (CardStatus.StateFlags)state.ToInt64(), (SmartCardProtocols)activeProtocol.ToInt64(),
                    atr.Take((int)atrLength.ToInt64()).ToArray());
            }
        }

        /// <summary>
        /// Sends a command APDU and returns the response including the status word.
        /// </summary>
        internal byte[] Transmit(byte[] command)
        {
            var request = protocol == SmartCardProtocols.T0 ? SmartCardIORequest.T0 : SmartCardIORequest.T1;
            var response = new byte[258];
            IntPtr responseLength = (IntPtr)response.Length;
            WinSCard.Check(WinSCard.SCardTransmit(handle, ref request, command, (IntPtr)command.Length, IntPtr.Zero, response, ref responseLength));
            return response.Take((int)responseLength.ToInt64()).ToArray();
        }

        /// <summary>
        /// Sends a control code to the reader and returns the number of bytes received. Without
        /// send data (or with ignoreSendBuffer) nothing is sent along.
        /// </summary>
        public int Control(long code, byte[] send, byte[] recv, bool ignoreSendBuffer, bool suppressLogging)
        {
            if (ignoreSendBuffer)
                send = null;
            IntPtr returned;
            WinSCard.Check(WinSCard.SCardControl(handle, (IntPtr)code, send, (IntPtr)(send == null ? 0 : send.Length), recv, (IntPtr)recv.Length, out returned));
            if (!suppressLogging)
                Logger.Instance.DebugFormat("Control {0:X8}: {1} bytes received.", code, returned);
            return (int)returned.ToInt64();
        }

        /// <summary>
        /// The control code of a PC/SC part 10 feature, 0 when the reader lacks it.
        /// </summary>
        public Int64 GetFeatureCode(IfdFeature feature)
        {
            if (features == null)
            {
                features = new Dictionary<IfdFeature, long>();
                try
                {
                    var recv = new byte[256];
                    int count = Control(WinSCard.CM_IOCTL_GET_FEATURE_REQUEST, null, recv, true, false);
                    // Each entry: tag, length 4, control code big-endian.
                    for (int i = 0; i + 6 <= count; i += 6)
                        features[(IfdFeature)recv[i]] = ((long)recv[i + 2] << 24) | ((long)recv[i + 3] << 16) | ((long)recv[i + 4] << 8) | recv[i + 5];
                }
                catch (Exception e)
                {
                    Logger.Instance.DebugFormat("The reader {0} reports no features: {1}", ConnectedName, e.Message);
                }
            }
            long code;
            return features.TryGetValue(feature, out code) ? code : 0;
        }

        /// <summary>
        /// How the reader's PIN pad takes a PIN, if it has one.
        /// </summary>
        public PinPadCapability ReaderCapability
        {
            get
            {
                if (GetFeatureCode(IfdFeature.PIN_START) != 0 && GetFeatureCode(IfdFeature.PIN_START_END) != 0 && GetFeatureCode(IfdFeature.GET_KEY_PRESSED) != 0)
                    return PinPadCapability.StartEndEntry;
                if (GetFeatureCode(IfdFeature.PIN_VERIFY) != 0)
                    return PinPadCapability.DirectEntry;
                return PinPadCapability.None;
            }
        }

        public void Dispose()
        {
            if (context == IntPtr.Zero)
                return;
            WinSCard.SCardDisconnect(handle, (IntPtr)WinSCard.SCARD_LEAVE_CARD);
            WinSCard.SCardReleaseContext(context);
            context = IntPtr.Zero;
        }
    }
}
