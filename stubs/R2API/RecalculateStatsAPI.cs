// Stand-in for R2API's RecalculateStatsAPI: stat hooks collected by the game's CharacterBody.RecalculateStats.
namespace R2API
{
    public static partial class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(RoR2.CharacterBody sender, StatHookEventArgs args);

        public partial class StatHookEventArgs
        {
            public float moveSpeedTotalMult = 1f;
            public float damageTotalMult = 1f;
            public float armorAdd = 0f;
        }

        public static event StatHookEventHandler GetStatCoefficients;

        // Runs every handler on fresh arguments; RecalculateStats applies the result.
        public static StatHookEventArgs Collect(RoR2.CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}
