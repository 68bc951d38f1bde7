/*
 * Picks the card class for a reader connection by comparing the card's ATR byte for byte with two
 * fixed ATRs; any other ATR gets the plain ISO 7816 class. The string overload opens the
 * connection itself and, unless told to throw, turns any failure into null after logging it.
 */
using System.Linq;
using SmartCard.CardOS.CardOS5x;
using SmartCard.Iso7816;

namespace SmartCard
{
    public enum SmartCardType
    {
        Iso7816,
        CardOS50,
        CardOS53
    }

    /// <summary>
    /// Makes the card object that the card's ATR names.
    /// </summary>
    public static class SmartCardFactory
    {
        private static readonly byte[] CardOS50Atr = { 0x3B, 0xD2, 0x18, 0x00, 0x81, 0x31, 0xFE, 0x58, 0xC9, 0x01, 0x14 };
        private static readonly byte[] CardOS53Atr = { 0x3B, 0xD2, 0x18, 0x00, 0x81, 0x31, 0xFE, 0x58, 0xC9, 0x03, 0x16 };

        public static SmartCardType CardType(CardReader reader)
        {
            // Equality covers the whole ATR: one that differs in any byte, or is longer or
            // shorter, counts as a generic card.
            var atr = reader.Status.ATR.ToArray();
            if (atr.SequenceEqual(CardOS50Atr))
                return SmartCardType.CardOS50;
            if (atr.SequenceEqual(CardOS53Atr))
                return SmartCardType.CardOS53;
            return SmartCardType.Iso7816;
        }

        public static Iso7816Card CreateSmartcard(CardReader connection)
        {
            switch (CardType(connection))
            {
                case SmartCardType.CardOS50:
                    return new CardOS50Card(connection);
                case SmartCardType.CardOS53:
                    return new CardOS53Card(connection);
                default:
                    return new Iso7816Card(connection);
            }
        }

        /// <summary>
        /// Connects to the named reader; without a card there it returns null, or throws when
        /// throwOnError is set.
        /// </summary>
        public static Iso7816Card CreateSmartcard(string readerName, bool throwOnError)
        {
            try
            {
                return CreateSmartcard(CardReader.EstablishConnection(readerName));
            }
            catch (System.Exception e)
            {
                // Every exception is caught here, not only a missing card, so a failed connect or
                // ATR read also gives null; the message is only logged at debug level.
                Quatenix.Log.Logger.Instance.DebugFormat("No card in {0}: {1}", readerName, e.Message);
                if (throwOnError)
                    throw;
                return null;
            }
        }
    }
}
