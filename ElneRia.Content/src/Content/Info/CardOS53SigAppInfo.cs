/*
 * Extends the CardOS 5.3 table with the state of the signature application's transport PIN. Both
 * members read a path from the card and select the master file for their check. In finally they
 * reselect the read path, or the master file if none was read, and swallow any error from that
 * step.
 */
using System.Collections.Generic;
using System;
using Quatenix.Log;
using Model;
using Model.SignatureUnit;
using SmartCard;
using SmartCard.CardOS.CardOS5x;
using SmartCard.Iso7816;

namespace Content.Info
{
	public class CardOS53SigAppInfo : CardOS53Info
	{
		protected override Dictionary<string, string> GetInformations(IModel informationObject) {
			Dictionary<string, string> result = new Dictionary<string, string>();

			using (CardOS53Card card = GetCard(informationObject)) {
				byte[] path = null;
				try {
					// The response is kept as the path to reselect afterwards; if this call
					// throws, no entry is added and the method returns an empty dictionary rather
					// than null.
					path = card.SendAPDU(new Apdu(0x00, 0xCA, 01, 0x87, 0x02), "Get path of CDF");
					card.SelectMF();
					try {
						// Checked with the master file selected, as set just above.
						if (CardOs53QualifiedSignatureUnit.IsTransportProtected(card)) {
							result.Add("Transport PIN", "unused");
						} else {
							result.Add("Transport PIN", "used");
						}
					} catch (Exception e) {
						result.Add("Transport PIN", "I was unable to determine, wether the transport PIN has already been used.");
						Logger.Instance.DebugFormat("Error checking the transport PIN counter: {0}", e.ToString());
					}
				} catch (Exception e) {
					Logger.Instance.DebugFormat("Error reading the certificate: {0}", e.ToString());
				} finally {
					try {
						if (path == null) {
							card.SelectMF();
						} else {
							card.SelectFile(path);
						}
					} catch {}
				}
			}

			return result;
		}

		/// <summary>
		/// Requires the base check to pass first, then counts as compatible only if the path can be
		/// read and the master file selected; the card is fetched and disposed once per check.
		/// </summary>
		public override bool IsCompatibleWith(IModel model) {
			if(!base.IsCompatibleWith(model)) {
				return false;
			}

			bool result = false;

			using (CardOS53Card card = GetCard(model)) {
				byte[] path = null;
				try {
					path = card.SendAPDU(new Apdu(0x00, 0xCA, 01, 0x87, 0x02), "Get path of CDF");
					card.SelectMF();
					result = true;
				} catch (Exception e) {
					Logger.Instance.DebugFormat("Exception while checking for compatibility: {0}", e.ToString());
					result = false;
				} finally {
					try {
						if (path == null) {
							card.SelectMF();
						} else {
							card.SelectFile(path);
						}
					} catch {}
				}
			}

			return result;
		}

		public override string Title {
			get {
				return "CardOS v5.3 qualified signature application information";
			}
		}

		public override int Order {
			get {
				return 4;
			}
		}
	}
}
