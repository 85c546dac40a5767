namespace Tartarus
{
    /// <summary>
    /// The tarot card item that breakable objects and enemies drop.
    /// </summary>
    public class TarotCard : GrabbableObject
    {
        public int tarotRarity;
    }
}
