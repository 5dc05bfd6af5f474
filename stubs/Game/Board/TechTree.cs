// Stand-in for the game's TechTree (a civilization's technologies; the game itself is not available here).
namespace DiceKingdoms.Game
{
    public class TechTree : Il2CppSystem.Object
    {
        public string title;
        public string[] technologies;

        public TechTree(string title, params string[] technologies)
        {
            this.title = title;
            this.technologies = technologies;
        }
    }
}
