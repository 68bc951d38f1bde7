/*
 * Reads the cardholder name and transport-PIN state from a CardOS v5.0 card's GDO file, and treats
 * a card as compatible when that file can be selected. Both methods first keep the response of a
 * GET DATA command, select the MF and then file 2F02. In finally they reselect the kept response
 * as a path, or the MF if none was read, so the card's selection is set back afterward.
 */
using Quatenix.Log;
using Content.Model;
using SmartCard;
using SmartCard.CardOS.CardOS5x;
using SmartCard.Iso7816;
using System;
using System.Collections.Generic;

namespace Content.Info {
    /// <summary>
    /// Information about the qualified signature application of a CardOS v5.0 smartcard.
    /// </summary>
    [CLSCompliant(false)]
    public class CardOS50SigAppInfo : CardOS50Info {

        protected override Dictionary<string, string> GetInformations(IModel informationObject) {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            using (var card = GetCard(informationObject)) {
                byte[] actualPath = null;
                try {
                    try {
                        // This response is what the finally block reselects, and it stays null if
                        // this command throws.
                        actualPath = card.SendAPDU(new Apdu(0x00, 0xCA, 0x01, 0x87, 0x02, null), "Get path of CDF", false, false);
                        card.SelectMF();
                        // 2F02 is selected right after the MF, so it is looked up under the master
                        // file.
                        card.SelectFile(new byte[] { 0x2F, 0x02 });
                        GdoParser parser = new GdoParser(card.ReadBinary(false));

                        retVal.Add("Cardholder name", parser.CardHolderName);

                        try {
                            // Checked in its own try, so a failure only turns this row into an
                            // explanatory text and keeps the cardholder name row already added.
                            if (Model.SignatureUnit.CardOs50QualifiedSignatureUnit.IsTransportProtected(card)) retVal.Add("Transport PIN", "unused");
                            else retVal.Add("Transport PIN", "used");
                        } catch (Exception ex) {
                            retVal.Add("Transport PIN", "I was unable to determine, wether the transport PIN has already been used.");
                            Logger.Instance.DebugFormat("Error checking the transport PIN counter: {0}", ex.ToString());
                        }

                    } catch (Exception ex) {
                        // Any earlier failure is only logged, and the rows added so far, possibly
                        // none, are still returned.
                        Logger.Instance.DebugFormat("Error reading the certificate: {0}", ex.ToString());
                    }
                } finally {
                    // Restore errors are swallowed so they cannot replace the result being
                    // returned.
                    try {
                        if (actualPath == null) {
                            card.SelectMF();
                        } else {
                            card.SelectFile(actualPath);
                        }
                    } catch {
                    }
                }
                return retVal;
            }
        }

        public override bool IsCompatibleWith(IModel model) {
            if (!base.IsCompatibleWith(model)) return false;
            // Compatibility needs only the selection of file 2F02 to succeed, and its content is
            // not read or parsed here.
            using (var card = GetCard(model)) {
                byte[] actualPath = null;
                bool retVal = false;
                try {
                    try {
                        actualPath = card.SendAPDU(new Apdu(0x00, 0xCA, 0x01, 0x87, 0x02, null), "Get path of CDF", false, false);
                        card.SelectMF();
                        card.SelectFile(new byte[] { 0x2F, 0x02 });
                        retVal = true;
                    } catch (Exception ex) {
                        Logger.Instance.DebugFormat("Exception while checking for compatibility: {0}", ex.ToString());
                        retVal = false;
                    }
                } finally {
                    try {
                        if (actualPath == null) {
                            card.SelectMF();
                        } else {
                            card.SelectFile(actualPath);
                        }
                    } catch {
                    }
                }
                return retVal;
            }
        }

        public override string Title {
            get {
                return "CardOS v5.0 qualified signature application information";
            }
        }

        public override int Order {
            get {
                return 4;
            }
        }
    }
}
