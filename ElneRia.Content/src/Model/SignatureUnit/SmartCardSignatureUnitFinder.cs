namespace Model.SignatureUnit
{
    using System.Collections.Generic;
    using SmartCard;
    using SmartCard.CardOS;
    using SmartCard.CardOS.CardOS5x;
    using SmartCard.Iso7816;

    /// <summary>
    /// Provides methods to find supported signature units on a given smartcard.
    /// </summary>
    public static class SmartCardSignatureUnitFinder
    {
        /// <summary>
        /// Finds all available signature units that are supported by the given card.
        /// </summary>
        /// <param name="card">The card to find a signature unit for.</param>
        /// <returns>A set of signature units.</returns>
        public static IEnumerable<ISignatureUnit> FindSignatureUnits(Iso7816Card card)
        {
            // A null card is rejected here. CardReaderModel checks for null before calling.
            if (card == null) {
                throw new System.ArgumentNullException("card");
            }
            // At most one unit is added. Any other card type yields an empty list, never null.
            var foundSignatureUnits = new List<ISignatureUnit>();

            // Try to instantiate a signature unit depending on the card type.
            if (card is CardOS50Card) {
                ISignatureUnit qualifiedSignatureUnit = new CardOs50QualifiedSignatureUnit(card as CardOS50Card);
                foundSignatureUnits.Add(qualifiedSignatureUnit);
            }

            else if (card is CardOS53Card) {
                ISignatureUnit qualifiedSignatureUnit = new CardOs53QualifiedSignatureUnit(card as CardOS53Card);
                foundSignatureUnits.Add(qualifiedSignatureUnit);
            }

            return foundSignatureUnits;
        }
    }
}
