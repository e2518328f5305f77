/*
 * Pairs a text label with an integer amount.
 */
namespace StateModels
{
    internal class ChannelState
    {
        public string Label;

        public int Amount;
    }
}
