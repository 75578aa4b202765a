// Stand-in for the game's (RoR2) addressable asset catalog: registers every asset the plugin loads.
namespace RoR2
{
    public static partial class GameAssets
    {
        public static void RegisterAll()
        {
            RegisterCharacterAssets();
            RegisterWorldAssets();
        }
    }
}
