/*
 * Exposes CardOS 5.3 card details as a name/value table for a model that holds a card reader.
 * GetCard extracts the card and is shared with subclasses; each caller disposes the card it
 * receives, and both members here open and close it within one call.
 */
using System.Collections.Generic;
using Quatenix.Log;
using Model;
using SmartCard.CardOS.CardOS5x;

namespace Content.Info
{
	public class CardOS53Info : TableInfo<IModel>
	{
		/// <summary>
		/// Returns the reader's card only when it is a CardOS53Card; any other card is disposed
		/// here, so callers get either null or a card they must dispose.
		/// </summary>
		protected static CardOS53Card GetCard(IModel model) {
			if (model is CardReaderModel) {
				var card = ((CardReaderModel) model).Card;
				if (card != null) {
					CardOS53Card signCard = (card as CardOS53Card);
					if (signCard != null) {
						return signCard;
					}
					card.Dispose();
				}
			}
			return null;
		}

		public override bool IsCompatibleWith(IModel model) {
			using (var card = GetCard(model)) {
				return (card != null);
			}
		}

		public override string Title {
			get {
				return "CardOS v5.3 smartcard information";
			}
		}

		public override int Order {
			get {
				return 2;
			}
		}

		protected override Dictionary<string, string> GetInformations(IModel informationObject) {
			Dictionary<string, string> result = new Dictionary<string, string>();

			using (var card = GetCard(informationObject)) {
				if (card == null) {
					return null;
				}

				// Bytes render as dash-separated hex, for example {0x1A, 0x2B} gives 1A-2B.
				result.Add("Serial Number", System.BitConverter.ToString(card.SerialNumber));
				result.Add("Status", card.LifeCycle.ToString());

				return result;
			}
		}
	}
}
