/*
 * Builds two key/value information tables about a CardOS 5.0 smart card held by a card reader
 * model. The base class takes the card from the model, accepts it only if it is a CardOS50Card,
 * and reports the card's serial number and life cycle state. The subclass also reads the
 * cardholder name from a file under the master file and reports whether the transport PIN is still
 * set. Before selecting other files, the subclass saves the card's current selection with a GET
 * DATA command and reselects it in a finally block.
 */
using Quatenix.Log;
using Model;
using Model.SignatureUnit;
using SmartCard.CardOS;
using SmartCard.CardOS.CardOS5x;
using SmartCard.Iso7816;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Content.Info
{
    public class CardOS50Info : TableInfo<IModel>
    {
        /// <summary>
        /// Returns the reader's card only when it is a CardOS50Card, and disposes a card of any
        /// other type. Returns null for a model that is not a reader, or for a reader with no card.
        /// </summary>
        protected static CardOS50Card GetCard(IModel model)
        {
            var cardreadermodel = model as CardReaderModel;
            if (cardreadermodel != null)
            {
                var card = cardreadermodel.Card;
                if (card != null)
                {
                    var signCard = card as CardOS50Card;
                    if (signCard != null)
                    {
                        return signCard;
                    }
                    else
                    {
                        card.Dispose();
                    }
                }
            }
            return null;
        }

        public override bool IsCompatibleWith(IModel model)
        {
            // The using block disposes the card from GetCard once the check is done; using
            // tolerates null, so an incompatible model simply yields false.
            using (CardOS50Card cardOS50Card = GetCard(model))
            {
                return cardOS50Card != null;
            }
        }

        public override string Title
        {
            get { return "CardOS v5.0 smartcard information"; }
        }

        public override int Order
        {
            get { return 2; }
        }

        protected override Dictionary<string, string> GetInformations(IModel informationObject)
        {
            var informations = new Dictionary<String, String>();

            using (CardOS50Card cardOS50Card = GetCard(informationObject))
            {
                // Returns null when no CardOS 5.0 card is present, whereas the subclass returns an
                // empty dictionary when its reading fails.
                if (cardOS50Card == null)
                    return null;
                
                // BitConverter renders the serial as hyphen-separated hex pairs, so bytes 0x0A
                // 0x1B become "0A-1B".
                informations.Add("Serial Number", BitConverter.ToString(cardOS50Card.SerialNumber));
                informations.Add("Status", cardOS50Card.LifeCycle.ToString());
            }

            return informations;
        }


    }

    public class CardOS50SigAppInfo : CardOS50Info
    {
        protected override Dictionary<string, string> GetInformations(IModel informationObject)
        {
            var informations = new Dictionary<String, String>();

            using (var cardOS50Card = GetCard(informationObject))
            {
                // Stays null if the GET DATA call fails, and the finally block then falls back to
                // selecting the master file.
                Byte[] currentPath = null;
                try
                {
                    // Save the current path before we do our work
                    currentPath = cardOS50Card.SendAPDU(new SmartCard.Apdu(0x00, 0xCA, 0x01, 0x87, 0x02), "Get path of CDF");

                    // Change to the right DF
                    cardOS50Card.SelectMF();
                    // The file 2F 02 is selected relative to the master file because SelectMF runs
                    // first. Its whole content goes to GdoParser, which throws unless both
                    // expected tags are present; in that case the outer catch leaves the
                    // dictionary empty.
                    cardOS50Card.SelectFile(new byte[] { 0x2F, 0x02 });

                    var gdo = cardOS50Card.ReadBinary();
                    var values = new GdoParser(gdo);

                    informations.Add("Cardholder name", values.CardHolderName);
                    try
                    {
                        // A card still under transport protection means the transport PIN has not
                        // been consumed, so true maps to "unused".
                        if (CardOs50QualifiedSignatureUnit.IsTransportProtected(cardOS50Card))
                        {
                            informations.Add("Transport PIN", "unused");
                        }
                        else
                        {
                            informations.Add("Transport PIN", "used");
                        }
                    }
                    catch (Exception e)
                    {
                        // The cardholder name added earlier is kept, so a failing PIN check still
                        // yields a partial table.
                        informations.Add("Transport PIN", "I was unable to determine, wether the transport PIN has already been used.");
                        Logger.Instance.DebugFormat("Error checking the transport PIN counter: {0}", e.ToString());
                    }
                    
                }
                catch (Exception e)
                {
                    Logger.Instance.DebugFormat("Error reading the certificate: {0}", e.ToString());
                }
                finally
                {
                    // Restoring the selection is best effort: any exception is swallowed, so it
                    // cannot replace the result or the error already logged.
                    try
                    {
                        if (currentPath == null)
                            cardOS50Card.SelectMF();
                        else
                            cardOS50Card.SelectFile(currentPath);
                    }
                    catch
                    {
                    }
                }
            }
            return informations;
        }

        public override bool IsCompatibleWith(IModel model)
        {
            // The base check opens and disposes one card, and a second card is fetched below for
            // the file probe.
            if (!base.IsCompatibleWith(model))
            {
                return false;
            }
            bool isCompatible = false;
            using (var cardOS50Card = GetCard(model))
            {
                Byte[] currentPath = null;
                try
                {
                    // Save the current path before we do our work
                    currentPath = cardOS50Card.SendAPDU(new SmartCard.Apdu(0x00, 0xCA, 0x01, 0x87, 0x02), "Get path of CDF");

                    // Change to the right DF
                    cardOS50Card.SelectMF();

                    cardOS50Card.SelectFile(new byte[] { 0x2F, 0x02 });
                    // Compatibility means the file 2F 02 could be selected; reaching this line
                    // needs the path query, the MF selection and that selection all to succeed.
                    isCompatible = true;
                }
                catch (Exception e)
                {
                    Logger.Instance.DebugFormat("Exception while checking for compatibility: {0}", e.ToString());
                    isCompatible = false;
                }
                finally
                {
                    try
                    {
                        if (currentPath == null)
                            cardOS50Card.SelectMF();
                        else
                            cardOS50Card.SelectFile(currentPath);
                    }
                    catch
                    {
                    }
                }
            }
            return isCompatible;
        }

        public override string Title
        {
            get { return "CardOS v5.0 qualified signature application information"; }
        }

        public override int Order
        {
            get { return 4; }
        }
    }
}
