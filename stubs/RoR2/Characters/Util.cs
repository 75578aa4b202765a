// Stand-in for the game's (RoR2) Util helpers: rolls, safe look rotations, spread, shuffling, sounds.
using UnityEngine;

namespace RoR2
{
    public static partial class Util
    {
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => percentChance > 0f && Random.value * 100f < percentChance;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        // Yaw about up and pitch about the aim's right axis: the bonus angles plus a random spread.
        public static Vector3 ApplySpread(Vector3 aimDirection, float minSpread, float maxSpread, float spreadYawScale, float spreadPitchScale, float bonusYaw, float bonusPitch)
        {
            float spread = Random.Range(minSpread, maxSpread);
            float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            float yaw = bonusYaw + spread * Mathf.Cos(angle) * spreadYawScale;
            float pitch = bonusPitch + spread * Mathf.Sin(angle) * spreadPitchScale;
            Vector3 right = Vector3.Cross(Vector3.up, aimDirection).normalized;
            return Quaternion.AngleAxis(yaw, Vector3.up) * (Quaternion.AngleAxis(pitch, right) * aimDirection);
        }

        public static void ShuffleArray<T>(T[] array)
        {
            for (int i = array.Length - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (array[i], array[j]) = (array[j], array[i]);
            }
        }

        public static uint PlaySound(string soundString, GameObject gameObject) => 0;
    }
}
