// Stand-in for the game's Civilization enum (the game itself is not available here).
namespace DiceKingdoms.Interface
{
    public enum Civilization
    {
        None = 0,
        Farmers = 1,
        Fishers = 2,
        Miners = 3,
        Traders = 4,
    }
}
