/*
 * Shows the serial number and life-cycle state of a CardOS v5.0 card reached through a card reader
 * model, with GetCard narrowing the model to such a card for both other methods.
 */
using Quatenix.Log;
using Content.Model;
using SmartCard.CardOS;
using SmartCard.CardOS.CardOS5x;
using System;
using System.Collections.Generic;

namespace Content.Info {
    /// <summary>
    /// Information about a CardOS v5.0 smartcard.
    /// </summary>
    [CLSCompliant(false)]
    public class CardOS50Info : TableInfo<IModel> {

        /// <summary>
        /// Returns the reader's card only when it is a CardOS50Card, and disposes a card of any
        /// other type here, so the caller owns and disposes what is returned.
        /// </summary>
        protected static CardOS50Card GetCard(IModel model) {
            if (model is CardReaderModel) {
                var card = ((CardReaderModel)model).Card;
                if (card != null) {                    
                    if (card is CardOS50Card) return (CardOS50Card)card;
                    card.Dispose();
                }
            }
            return null;            
        }

        public override bool IsCompatibleWith(IModel model) {
            using (var card = GetCard(model)) {
                return card != null;
            }
        }

        public override string Title {
            get {
                return "CardOS v5.0 smartcard information";
            }
        }

        public override int Order {
            get {
                return 2;
            }
        }


        protected override Dictionary<string, string> GetInformations(IModel informationObject) {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            using (var card = GetCard(informationObject)) {
                if (card == null) return null;

                // BitConverter writes the bytes as dash-separated hex, e.g. { 0x01, 0xAB } becomes
                // "01-AB".
                retVal.Add("Serial Number", BitConverter.ToString(card.SerialNumber));

                retVal.Add("Status", card.LifeCycle.ToString());
                return retVal;
            }
        }
    }
}
