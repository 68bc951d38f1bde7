/*
 * Formats a state value with its flags and a change counter split out of the upper bits.
 */
namespace SmartCard.PcSc
{
    public static class StateFlagsHelper
    {
        public static string GetDescription(this CardStatus.StateFlags state)
        {
            // Example: 0x00030022 gives "Absent, Negotiable, ChangeCounter: 3".
            var result = (uint)state & 0xFFFF;
            var counter = (uint)state & 0xFFFF0000;
            counter = counter >> 16;
            return string.Format("{0}, ChangeCounter: {1}", ((CardStatus.StateFlags)result).ToString(), counter);
        }
    }
}
