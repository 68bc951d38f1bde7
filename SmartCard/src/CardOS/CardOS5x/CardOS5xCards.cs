/*
 * Card types for CardOS 5.0 and 5.3 that add nothing to CardOSCard's commands.
 */
namespace SmartCard.CardOS.CardOS5x
{
    public class CardOS50Card : CardOSCard
    {
        public CardOS50Card(CardReader reader) : base(reader)
        {
        }
    }

    public class CardOS53Card : CardOSCard
    {
        public CardOS53Card(CardReader reader) : base(reader)
        {
        }
    }
}
