/*
 * Handles PIN management for a signature application on CardOS 5.x cards. A CardOS 5.3 variant
 * adds transport PIN activation, PUK-based unblocking and a PIN retry counter. The abstract 5.x
 * class passes fixed file IDs and PIN references to the shared signature unit base, and replaces
 * its certificate DF and further certificate EF list. Each operation gets a new card object from
 * the inherited Card property and selects the SigG DF. It then works through the PinPad verify
 * helper or direct card calls. Activation has to come first, because UnblockPassword refuses to
 * run while IsTransportProtected returns true.
 */
using System;
using System.Collections.Generic;
using SmartCard.CardOS.CardOS5x;
using SmartCard.Iso7816;
using SmartCard;
using SmartCard.UserInterface.PinPad;
using Quatenix;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Quatenix.Log;
using Mono.Security;
using SmartCard.CardOS;
using SmartCard.ReaderDevice;
using Tlv = Quatenix.TlvParser;
using Model.SignatureKeyDescription;

namespace Model.SignatureUnit
{
    [CLSCompliant(false)]
    public abstract class CardOs5xQualifiedSignatureUnit : SmartCardSignatureApplicationUnit
    {
        /// <summary>
        /// File IDs are two-byte values. The SigG DF goes to the base class as the signature
        /// application DF and is selected before every PIN operation in the 5.3 class.
        /// </summary>
        protected static IEnumerable<byte> defaultSiggDfId = new byte[] { 0x1f, 0xff };
        protected static IEnumerable<byte> defaultCertDfId = new byte[] { 0x11, 0x60 };
        protected static IEnumerable<byte> defaultCardholderCertEfId = new byte[] { 0xC0, 0x01 };
        /// <summary>
        /// GetCertificateChain reads these in this order after the user certificate, and skips any
        /// EF that cannot be read.
        /// </summary>
        protected static IEnumerable<byte[]> defaultPrireroCaCertEfIds = new List<byte[]>() { new byte[] { 0x63, 0x01 }, new byte[] { 0x63, 0x02 }, new byte[] { 0x63, 0x03 }, new byte[] { 0x63, 0x04 } };

        /// <summary>
        /// PIN, PUK and transport PIN references are passed as the first argument to the card's
        /// verify, unblock, retry-count and transport-protection calls. The constructor below
        /// overwrites the PUK and transport values, so on a 5.3 unit they become 130 and 158.
        /// </summary>
        protected static byte defaultTransportPinIdBacktracking = 139;
        protected static byte defaultPinIdBacktracking = 129;
        /// <summary>
        /// Length ranges used when prompting: PIN 6 to 12, PUK 8 to 12, and a transport PIN of
        /// exactly 5.
        /// </summary>
        protected static int defaultPinMinLength = 6;
        protected static int defaultPinMaxLength = 12;
        protected static byte defaultPukIdBacktracking = 138;
        protected static int defaultPukMinLength = 8;
        protected static int defaultPukMaxLength = 12;
        protected static int defaultTransportPinMinLength = 5;
        protected static int defaultTransportPinMaxLength = 5;
        protected static byte? defaultPinPaddingCharacter = 0xFF;

        /// <summary>
        /// Passes only the card's reader name to the base, which reopens the card by that name for
        /// each operation instead of keeping this object. Because these defaults are static, the
        /// assignments below change the PUK and transport references and the PIN maximum for every
        /// later reader of them.
        /// </summary>
        public CardOs5xQualifiedSignatureUnit(CardOSCard card, byte default5xPukIdBacktracking, byte default5xTransportPinIdBacktracking, int default5xPinMaxLength)
            : base(card.Reader.ConnectedName, defaultSiggDfId, defaultCardholderCertEfId, defaultPinIdBacktracking, defaultPinMinLength, default5xPinMaxLength, defaultPinPaddingCharacter)
        {
            defaultPukIdBacktracking = default5xPukIdBacktracking;
            defaultTransportPinIdBacktracking = default5xTransportPinIdBacktracking;
            defaultPinMaxLength = default5xPinMaxLength;
            // Certificates are read from their own DF, not from the SigG DF that the base uses by
            // default.
            CertificateDf = defaultCertDfId;
            GTCertEfIds = defaultPrireroCaCertEfIds;
        }
    }

    [CLSCompliant(false)]
    public class CardOs53QualifiedSignatureUnit : CardOs5xQualifiedSignatureUnit, IHasTransportPin, ISignatureUnit, IHasPUK, IPinRetryCount
    {
        /// <summary>
        /// Handed to the 5.x constructor, which copies them into the shared statics
        /// defaultPukIdBacktracking and defaultTransportPinIdBacktracking.
        /// </summary>
        static byte default53PukIdBacktracking = 130;
        static byte default53TransportPinIdBacktracking = 158;

        public CardOs53QualifiedSignatureUnit(CardOS53Card card) : base(card, default53PukIdBacktracking, default53TransportPinIdBacktracking, defaultPinMaxLength)
        {
       
        }

        #region ISignatureUnit Member

        /// <summary>
        /// Restores a blocked PIN in a fixed order: check activation, select the SigG DF, verify
        /// the PUK, and only then unblock the PIN reference. Failures are shown as UI messages; the
        /// only exception thrown is when no card object is available.
        /// </summary>
        public void UnblockPassword()
        {
            Logger.Instance.Debug("Unblocking the PIN.");
            // The cast throws if the reader holds another card type, and the null check covers a
            // factory that returned nothing. The using block disposes this card object at the end.
            using (CardOS53Card card = (CardOS53Card)Card)
            {
                if (card == null) throw new InvalidOperationException("Cannot find a proper smartcard.");

                // IsTransportProtected changes the card's file selection and restores its
                // remembered file afterwards, so the SigG DF must be selected after this check.
                if (IsTransportProtected()) {
                    UI.ShowMessage("Please activate your card using the Transport PIN first!");
                    return;
                }
         
                card.SelectFile(defaultSiggDfId);
                Logger.Instance.Debug("SigG DF selected.");

                var customMessages = new VerifyMessages()
                {
                    EnterPin = "Please enter the PUK.",
                    EnterPinFailure = "Verifying the PUK failed.",
                    EnterPinSuccess = "PUK verified"
                };

                // Verifies against the PUK reference (130 on a 5.3 unit) with a length of 8 to 12.
                // The result converts to bool for the check below.
                PinVerificationResult result = VerifyPin.PinVerification(
                    card,
                    defaultPukIdBacktracking,
                    defaultPukMinLength,
                    defaultPukMaxLength,
                    pinPaddingCharacter,
                    UI,
                    customMessages);

                if (!result)
                {
                    string msg = "The PUK you entered was not valid";
                    // A cancelled entry shows only the base message; for any other error, its name
                    // is appended in parentheses.
                    if (result.Error != PinVerificationResult.ErrorType.Cancelled)
                        msg += String.Format("({0})", result.Error);
                    UI.ShowMessage(msg);
                    return;
                }

                try
                {
                    // Reached only after a successful PUK check. Exceptions from the unblock are
                    // logged and shown, not rethrown.
                    card.Unblock(defaultPinIdBacktracking, true);
                    UI.ShowMessage("PIN unblocked.");
                }
                catch (Exception e)
                {
                    UI.ShowMessage("Unblocking the PIN failed.");
                    Logger.Instance.DebugFormat("Unblocking the PIN failed: {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// Activates a new card: verifies the transport PIN, then makes the user set the PIN and
        /// after that the PUK. Unlike UnblockPassword, the SigG DF is selected before the
        /// protection check, and that check resets the selection afterwards.
        /// </summary>
        public void UseTransportPin()
        {
            Logger.Instance.Debug("Using the transport PIN.");
            using (CardOS53Card card = (CardOS53Card)Card)
            {
                if (card == null) throw new InvalidOperationException("Cannot find a proper smartcard.");

                card.SelectFile(defaultSiggDfId);
                Logger.Instance.Debug("SigG DF selected.");

                // Returns early when either reference reports that it is no longer
                // transport-protected.
                if (!IsTransportProtected())
                {
                    UI.ShowMessage("The transport PIN has already been used.");
                    return;
                }

                //Verify transport pin
                var customMessages = new VerifyMessages()
                {
                    EnterPin = "Please enter the Transport-PIN.",
                    EnterPinFailure = "Verifying the Transport-PIN failed.",
                    EnterPinSuccess = "Transport-PIN verified"
                };

                // Uses the transport PIN reference (158 on a 5.3 unit) with a length of exactly 5.
                bool verified = VerifyPin.PinVerification(
                    card,
                    defaultTransportPinIdBacktracking,
                    defaultTransportPinMinLength,
                    defaultTransportPinMaxLength,
                    pinPaddingCharacter,
                    UI,
                    customMessages);

                if(!verified)
                {
                    UI.ShowMessage("The Transport-PIN you entered was not valid.");
                    return;
                }

                Logger.Instance.Debug("Transport PIN successfully validated.");

                // Loops until SetPin succeeds. Cancelling or an error inside SetPin makes it
                // return false, so the user is prompted again and cannot leave this step.
                bool set = false;
                while (!set)
                {
                    if (SetPin(defaultPinIdBacktracking, "PIN", defaultPinMinLength, defaultPinMaxLength))//Set pin
                    {
                        UI.ShowMessage("PIN successfully set.");
                        set = true;
                    }
                    else
                    {
                        UI.ShowMessage("You must enter a PIN at this stage.");//User must set pin, cannot cancel
                        set = false;
                    }
                }
                
                // The PUK is set only after the PIN loop has finished, with the same forced retry.
                set = false;
                while (!set)
                {
                    if (SetPin(defaultPukIdBacktracking, "PUK", defaultPukMinLength, defaultPukMaxLength))//Set puk
                    {
                        UI.ShowMessage("PUK successfully set.");
                        set = true;
                    }
                    else
                    {
                        UI.ShowMessage("You must enter a PUK at this stage.");//User must set puk, cannot cancel
                        set = false;
                    }
                }

                UI.ShowMessage("PIN and PUK successfully initialised.");
            }
        }
        #endregion

        /// <summary>
        /// Returns true while both the PIN and the PUK are still transport-protected
        /// (VerifyTransportProtection is true for such a reference). If a call throws before the
        /// first check, the flag stays false, so the card counts as protected.
        /// </summary>
        public static bool IsTransportProtected(CardOS53Card card)
        {
            byte[] fmForDecompta = null;
            bool protectionUsed = false;
            try
            {
                // Reads the current path so the finally block can return the card to it.
                fmForDecompta =
                     card.SendAPDU(new SmartCard.Apdu(
                         cla: 0x00,
                         ins: 0xCA,
                         p1: 0x01,
                         p2: 0x87,
                         le: 2),//FM
                         "Get path of CDF", false,false);
                card.SelectFile(defaultSiggDfId);
                // Both checks run with the SigG DF selected. If either returns false, the method
                // returns false.
                protectionUsed = !card.VerifyTransportProtection(defaultPinIdBacktracking, true);
                protectionUsed |= !card.VerifyTransportProtection(defaultPukIdBacktracking, true);
            }
            catch (Exception e)
            {
                Logger.Instance.DebugFormat("Exception while checking for compatibility: {0}", e.ToString());
            }
            finally
            {
                // Restores the remembered file, or the master file if the path read failed. Errors
                // here are swallowed so they cannot replace the result.
                try
                {
                    if (fmForDecompta == null)
                        card.SelectMF();
                    else
                        card.SelectFile(fmForDecompta);
                }
                catch { }//Maybe card was removed or other exception - ignore
            }
            return !protectionUsed;
        }

        /// <summary>
        /// Runs the static check on a new card object obtained through Card.
        /// </summary>
        public bool IsTransportProtected()
        {
            return IsTransportProtected(card: (CardOS53Card)Card);
        }

        /// <summary>
        /// Selects the SigG DF and returns the retry counter of the PIN reference (129), not that
        /// of the PUK.
        /// </summary>
        public int PinRetryCount
        {
            get
            {
                using (CardOS53Card card = (CardOS53Card)Card)
                {
                    card.SelectFile(defaultSiggDfId);
                    return card.GetPinRetryCnt(defaultPinIdBacktracking);
                }
            }
        }
    }
}
