/*
 * Picks the signature unit implementation for a connected card by its runtime type. A CardOS50Card
 * yields a 5.0 unit, a CardOS53Card a 5.3 unit, and any other card an empty sequence. A null card
 * throws ArgumentNullException. The checks run in that order, so the first match decides.
 */
using System;
using System.Collections.Generic;
using SmartCard.Iso7816;
using SmartCard;
using SmartCard.CardOS;
using SmartCard.CardOS.CardOS5x;

namespace Model.SignatureUnit
{
    public static class SmartCardSignatureUnitFinder
    {
        
        [CLSCompliant(false)]
        public static IEnumerable<ISignatureUnit> FindSignatureUnits(Iso7816Card card)
        {
            if (card == null) throw new ArgumentNullException("card");

            List<ISignatureUnit> signatureCards = new List<ISignatureUnit>();
       
            if (card is CardOS50Card)
            {
                ISignatureUnit unit = new CardOs50QualifiedSignatureUnit(card as CardOS50Card);
                signatureCards.Add(unit);
            }
            else if (card is CardOS53Card)
            {
                ISignatureUnit unit = new CardOs53QualifiedSignatureUnit(card as CardOS53Card);
                signatureCards.Add(unit);
            }

            return signatureCards;
        }
    }
}
