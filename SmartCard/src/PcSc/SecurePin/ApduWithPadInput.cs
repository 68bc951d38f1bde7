/*
 * Runs PIN verification and PIN change on a PC/SC Part 10 pinpad reader. The two public
 * dispatchers choose between a direct variant and a start/end variant based on
 * reader.ReaderCapability. Each variant first looks up the feature control codes it needs and
 * throws ReaderException if any code is zero. It then applies model-specific adjustments to the
 * structure and serializes it. Direct variants make a single blocking Control call. Start/end
 * variants begin entry, poll GET_KEY_PRESSED and report each key through the callbacks, then call
 * the end feature, whose response is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Quatenix;
using Quatenix.Log;

namespace SmartCard.PcSc.SecurePin
{
    public static class ApduWithPadInput
    {
        /// <summary>
        /// Matches the lowercased ConnectedName by prefix against known reader models, and at most
        /// one branch applies. The structure is a value type, so the adjusted copy is returned and
        /// the callers assign it back; other readers get it unchanged.
        /// </summary>
        private static PinVerifyStructure AdaptPinVerifyStructureForReader(CardReader reader, PinVerifyStructure verify)
        {
            var cardreaderAsSubstring = reader.ConnectedName.ToLower();
            if (cardreaderAsSubstring.StartsWith("omnikey cardman 3621") || cardreaderAsSubstring.StartsWith("omnikey ag cardman 3621"))
            {
                // Setting the min also rewrites the whole wPINMaxExtraDigit word, keeping the
                // current max byte.
                verify.PinMaxExtraDigitMin = 1;
                Logger.Instance.DebugFormat("I had to adaptate PinMaxExtraDigitMin to 1 for the cardreader '{0}'." , cardreaderAsSubstring);
            }
            else
            if (cardreaderAsSubstring.StartsWith("cherry smartboard xx44"))
            {
                verify.PinMaxExtraDigitMin = 1;
                Logger.Instance.DebugFormat("I had to adaptate PinMaxExtraDigitMin to 1 for the cardreader '{0}'.", cardreaderAsSubstring);
            }
            else if (cardreaderAsSubstring.StartsWith("cherry gmbh smartterminal st-2xxx"))
            {
                Logger.Instance.DebugFormat("I had to adaptate bTimeOut to 0x3c for the cardreader '{0}'.", cardreaderAsSubstring);
                // Overrides both timeout fields with 60 and 15, the 0x3c and 0x0f named in the log
                // lines.
                verify.bTimerOut = 60;
                Logger.Instance.DebugFormat("I had to adaptate bTimeOut2 to 0x0f for the cardreader '{0}'.", cardreaderAsSubstring);
                verify.bTimerOut2 = 15;
            }
            return verify;
        }
        
        /// <summary>
        /// Mirrors the verify adaptation for the modify structure, but only adjusts the extra-digit
        /// minimum; there is no timeout branch here.
        /// </summary>
        private static PinModifyStructure AdaptPinModifyStructureForReader(CardReader reader, PinModifyStructure modify)
        {
            var cardreaderAsSubstring = reader.ConnectedName.ToLower();
            if (cardreaderAsSubstring.StartsWith("omnikey cardman 3621") || cardreaderAsSubstring.StartsWith("omnikey ag cardman 3621"))
            {
                modify.PinMaxExtraDigitMin = 1;
                Logger.Instance.DebugFormat("I had to adaptate PinMaxExtraDigitMin to 1 for the cardreader '{0}'.", cardreaderAsSubstring);
            }
            else if (cardreaderAsSubstring.StartsWith("cherry smartboard xx44"))
            {
                modify.PinMaxExtraDigitMin = 1;
                Logger.Instance.DebugFormat("I had to adaptate PinMaxExtraDigitMin to 1 for the cardreader '{0}'.", cardreaderAsSubstring);
            }
            return modify;
        }
        /// <summary>
        /// Determines whether the reader supports VERIFY_PIN_START (1) or VERIFY_PIN_DIRECT (6) and dispatches the call accordingly.
        /// </summary>
        /// <param name="reader">Reader to be used.</param>
        /// <param name="pinVerifyStructure">the PC/SC Part 10 PIN Verification Structure</param>
        /// <param name="appendOutput">callback that appends yet unconfirmed input.</param>
        /// <param name="setOutput">callback that sets confirmed input.</param>
        /// <returns>response received from the reader</returns>
        public static byte[] SendAPDUWithPadinput(this CardReader reader, PinVerifyStructure pinVerifyStructure, Action<string> appendOutput, Action<string> setOutput)
        {
            // Any capability other than start/end or direct entry ends in ReaderException before
            // the reader is touched.
            switch (reader.ReaderCapability)
            {
                case PinPadCapability.StartEndEntry:
                    return reader.SendAPDUWithPinStartPadInput(pinVerifyStructure, appendOutput, setOutput);
                case PinPadCapability.DirectEntry:
                    return reader.SendAPDUWithDirectPadInput(pinVerifyStructure, appendOutput, setOutput);
                default:
                    throw new ReaderException(@"Reader supports neither VERIFY_PIN_DIRECT nor VERIFY_PIN_START.");
            }
        }

        /// <summary>
        /// All three feature codes must be non-zero, checked in order, before anything is sent. The
        /// same serialized structure is passed to both the start call and the end call.
        /// </summary>
        public static byte[] SendAPDUWithPinStartPadInput(this CardReader reader, PinVerifyStructure verifyStructure, Action<string> appendOutput, Action<string> setOutput)
        {
            var recvBuffer = new byte[256];
            Int64 featureCode = 0;
            Int64 featureStartCode = 0;
            Int64 featureGetKeyCode = 0;

            featureCode = reader.GetFeatureCode(IfdFeature.PIN_START);
            if (featureCode == 0)
                throw new ReaderException(@"Reader does not support VERIFY_PIN_START.");
            featureStartCode = reader.GetFeatureCode(IfdFeature.PIN_START_END);
            if (featureStartCode == 0)
                throw new ReaderException(@"Reader does not support VERIFY_PIN_START_END.");
            featureGetKeyCode = reader.GetFeatureCode(IfdFeature.GET_KEY_PRESSED);
            if (featureGetKeyCode == 0)
                throw new ReaderException(@"Reader does not support GET_KEY_PRESSED.");
            
            // The structure is adapted before serialization so the adjusted fields reach the
            // reader.
            verifyStructure = AdaptPinVerifyStructureForReader(reader, verifyStructure);
            
            var recvCount = 0;
            var sendBuffer = verifyStructure.ToArray();
            var sendCount = sendBuffer.Length;

            try
            {

                // m starts at zero; the loop exits only once a polled key byte is one of the codes
                // in stopOutput.
                byte m = 0;
    

                // Key codes outside this list keep the polling going even after Cancel, Ok,
                // TimeOut or Aborted have updated the output.
                List<byte> stopOutput = new List<byte>(Helpers.ToHexVector("01bh 00dh 00eh 040h"));

                // start entering
                reader.Control(featureCode, sendBuffer, recvBuffer, false, false);

                // loop while PIN_END isn't called
                while (!stopOutput.Contains(m))
                {
                    // get return code
                    recvCount = reader.Control(featureGetKeyCode, null, recvBuffer, true, true);
                    // A reply of any length other than one byte aborts the loop and lands in the
                    // catch below.
                    if (!(recvCount == 1))
                        throw new ReaderException(@"GetKeyPressed didn't return exactly one byte as expected.");

                    // dispatch return code 
                    m = recvBuffer[0];
                    // Key bytes without a matching case are ignored and polling continues.
                    switch (m)
                    {
                        case (byte)KeyPressed.ValidKey: appendOutput("*"); break;
                        case (byte)KeyPressed.Cancel: setOutput("CANCEL"); break;
                        case (byte)KeyPressed.Clear: appendOutput("\b"); break;
                        case (byte)KeyPressed.Ok: appendOutput("\n\nOK"); break;
                        case (byte)KeyPressed.TimeOut: setOutput("TIMEOUT"); break;
                        case (byte)KeyPressed.Aborted: setOutput("ABORTED"); break;
                    }
                }

                // stop entering & get APDU result
                recvCount = reader.Control(featureStartCode, sendBuffer, recvBuffer, false, false);
            }
            catch (Exception e)
            {
                // Tries FEATURE_ABORT when the reader offers it, so the reader does not stay in
                // entry mode. A failure of that call is only logged, and the original exception is
                // still rethrown.
                try
                {
                    var featureAbortCode = reader.GetFeatureCode(IfdFeature.FEATURE_ABORT);
                    if (featureAbortCode != 0)
                    {
                        reader.Control(featureAbortCode, new byte[0], new byte[255], false, false);
                    }
                }
                catch(Exception e2)
                {
                    Logger.Instance.Error("Can't call FEATURE_ABORT", e2);
                }
                throw e;
            }
            // Only the recvCount bytes written by the end call are returned, not the whole
            // 256-byte buffer.
            return recvBuffer.Take(recvCount).ToArray();
        }

        /// <summary>
        /// Sends an APDU to the given card.
        /// </summary>
        /// <param name="reader">Reader to be used.</param>
        /// <param name="verifyStructure">the PC/SC Part 10 PIN Verification Structure</param>
        /// <param name="appendOutput">callback that appends yet unconfirmed input.</param>
        /// <param name="setOutput">callback that sets confirmed input.</param>
        /// <returns>response received from the reader</returns>
        public static byte[] SendAPDUWithDirectPadInput(this CardReader reader, PinVerifyStructure verifyStructure, Action<string> appendOutput, Action<string> setOutput)
        {
            // Needs only the PIN_VERIFY feature; the reader handles the entire entry inside one
            // Control call, so no keys are polled and the callbacks receive nothing.
            var recvBuffer = new byte[256];
            Int64 featureCode = 0;

            featureCode = reader.GetFeatureCode(IfdFeature.PIN_VERIFY);
            if (featureCode == 0)
                throw new ReaderException(@"Reader does not support VERIFY_PIN_DIRECT");

            verifyStructure = AdaptPinVerifyStructureForReader(reader, verifyStructure);


            var recvCount = 0;
            var sendBuffer = verifyStructure.ToArray();
            var sendCount = sendBuffer.Length;

            recvCount = reader.Control(featureCode, sendBuffer, recvBuffer, false, false);

            return recvBuffer.Take(recvCount).ToArray();
        }

        /// <summary>
        /// Direct modify: setTitle shows ModifyDirect before the blocking Control call, because the
        /// reader runs the whole entry on its own.
        /// </summary>
        public static byte[] SendModifyAPDUWithDirectPadinput(this CardReader reader, PinModifyStructure modifyStructure, ModifyMessages msg,
            Action<string> appendOutput, Action<string> setOutput, Action<string> setTitle)
        {
            List<byte> recvData = new List<byte>();
            var recvBuffer = new byte[256];
            Int64 featureCode = 0;

            featureCode = reader.GetFeatureCode(IfdFeature.MODIFY_PIN_DIRECT);
            if (featureCode == 0)
                throw new ReaderException(@"Reader does not support MODIFY_PIN_DIRECT.");

            modifyStructure = AdaptPinModifyStructureForReader(reader, modifyStructure);

            var sendBuffer = modifyStructure.ToArray();
            var sendCount = sendBuffer.Length;

            setTitle(msg.ModifyDirect);
            var recvCount = reader.Control(featureCode, sendBuffer, recvBuffer, false, false);

            // Copies only the bytes the reader reported, so an empty reply yields an empty array.
            for (int i = 0; i < recvCount; i++)
            {
                recvData.Add(recvBuffer[i]);
            }
            return recvData.ToArray();
        }

        /// <summary>
        /// Start/end modify: after each Ok it steps through a list of prompts built from
        /// bConfirmPIN, and it calls the end feature once every prompt is answered or entry stops.
        /// </summary>
        public static byte[] SendModifyAPDUWithPinStartPadinput(this CardReader reader, PinModifyStructure modifyStructure, ModifyMessages msg,
            Action<string> appendOutput, Action<string> setOutput, Action<string> setTitle)
        {
            List<byte> recvData = new List<byte>();

            var recvBuffer = new byte[256];
            Int64 featureCode = 0;
            Int64 featureStartCode = 0;
            Int64 featureGetKeyCode = 0;

            // All three codes are fetched before one combined check, so the error does not say
            // which feature is missing.
            featureCode = reader.GetFeatureCode(IfdFeature.MODIFY_PIN_START);
            featureStartCode = reader.GetFeatureCode(IfdFeature.MODIFY_PIN_END);
            featureGetKeyCode = reader.GetFeatureCode(IfdFeature.GET_KEY_PRESSED);
            if (featureCode == 0 || featureStartCode == 0 || featureGetKeyCode == 0)
            {
                throw new ReaderException(@"Reader does not support all the neccesary features.");
            }

            modifyStructure = AdaptPinModifyStructureForReader(reader, modifyStructure);

            var sendBuffer = modifyStructure.ToArray();
            var sendCount = sendBuffer.Length;

            var extraTitles = new List<string>();

            int titleIndex = 0;
            int titleCount = 0;
            // Prompt list example: with both OldPin and NewPin bits set, the titles are
            // ModifyCurrent, ModifyStart, ModifyStartConfirm and titleCount is 3. With neither bit
            // set, only ModifyStart remains and the first Ok ends entry.
            if ((modifyStructure.bConfirmPIN & (byte)PinInsertionConfirm.OldPin) == (byte)PinInsertionConfirm.OldPin)
            {
                titleCount++;
                extraTitles.Add(msg.ModifyCurrent);
            }

            titleCount++;
            extraTitles.Add(msg.ModifyStart);

            if ((modifyStructure.bConfirmPIN & (byte)PinInsertionConfirm.NewPin) == (byte)PinInsertionConfirm.NewPin)
            {
                titleCount++;
                extraTitles.Add(msg.ModifyStartConfirm);
            }

            // titleIndex 0 always has an entry because ModifyStart is added unconditionally.
            setTitle(extraTitles[titleIndex]);

            byte m = 0;
            bool stopOutput = false;

            // start entering
            var recvCount = reader.Control(featureCode, sendBuffer, recvBuffer, false, false);

            // loop while PIN_END isn't called
            while (!stopOutput)
            {
                // get return code
                recvCount = reader.Control(featureGetKeyCode, null, recvBuffer, true, true);
                if (!(recvCount == 1))
                    throw new ReaderException(@"GetKeyPressed didn't return exactly one byte as expected.");

                // dispatch return code 
                m = recvBuffer[0];
                switch (m)
                {
                    case (byte)KeyPressed.ValidKey: appendOutput("*"); break;
                    case (byte)KeyPressed.Cancel: setOutput("CANCEL"); stopOutput = true; break;
                    case (byte)KeyPressed.Clear: appendOutput("\b"); break;
                    // Each Ok moves to the next prompt; reaching titleCount ends the loop instead
                    // of indexing past the list.
                    case (byte)KeyPressed.Ok:
                        appendOutput("\n\nOK");
                        // Keeps "OK" visible for 750 ms before setOutput("") clears it for the
                        // next prompt.
                        System.Threading.Thread.Sleep(750);

                        titleIndex++;
                        if (titleIndex == titleCount)
                        {
                            stopOutput = true;
                        }
                        else
                        {
                            setTitle(extraTitles[titleIndex]);
                        }
                        setOutput("");
                        break;
                    case (byte)KeyPressed.TimeOut: setOutput("TIMEOUT"); stopOutput = true; break;
                    case (byte)KeyPressed.Aborted: setOutput("ABORTED"); stopOutput = true; break;
                }
            }

            // stop entering & get APDU result
            recvCount = reader.Control(featureStartCode, sendBuffer, recvBuffer, false, false);

            for (int i = 0; i < recvCount; i++)
            { 
                recvData.Add(recvBuffer[i]);
            }
            return recvData.ToArray();

        }

        /// <summary>
        /// Chooses the modify variant by capability, just as SendAPDUWithPadinput does for verify.
        /// </summary>
        public static byte[] SendModifyAPDUWithPadinput(this CardReader reader, PinModifyStructure pinModifyStructure, ModifyMessages msg, Action<string> appendOutput, Action<string> setOutput, Action<string> setTitle)
        {
            switch (reader.ReaderCapability)
            {
                case PinPadCapability.StartEndEntry:
                    return reader.SendModifyAPDUWithPinStartPadinput(pinModifyStructure, msg, appendOutput, setOutput, setTitle);
                case PinPadCapability.DirectEntry:
                    return reader.SendModifyAPDUWithDirectPadinput(pinModifyStructure, msg, appendOutput, setOutput, setTitle);
                default:
                    throw new ReaderException(@"Reader supports neither VERIFY_PIN_DIRECT nor VERIFY_PIN_START.");
            }
        }

    }
}
