// Stand-in for the game's (RoR2) screen damage filters: calculators, their data, the camera's settings and the renderer's temporary props.
using UnityEngine;

namespace RoR2.UI
{
    public partial class ScreenDamageData
    {
        public Color color;
        public float distortionStrength, desaturationStrength, tintStrength;
        public bool combineAdditively;

        public ScreenDamageData(Color color, float distortionStrength, float desaturationStrength, float tintStrength, bool combineAdditively)
        {
            this.color = color;
            this.distortionStrength = distortionStrength;
            this.desaturationStrength = desaturationStrength;
            this.tintStrength = tintStrength;
            this.combineAdditively = combineAdditively;
        }
    }

    public abstract partial class ScreenDamageCalculator
    {
        public abstract ScreenDamageData screenDamageData { get; }
        public abstract void CalculateScreenDamage(ScreenDamage screenDamage, HealthComponent target);
        public virtual void End() { }
    }

    public partial class ScreenDamage
    {
        public float DistortionScale = 1f, DistortionPower = 1f, TintScale = 1f, TintPower = 1f;
        public float debugHealthPercentage;
        public bool useDebugValues;
        public float debugDistortionValue, debugDesatValue, debugTintValue;
    }
}

namespace RoR2.PostProcessing
{
    public static partial class ScreenDamagePPRenderer
    {
        // The calculator-driven props are in use until a calculator clears them.
        public static bool temporaryPropsActive;

        public static void ExtendTemporaryProps() => temporaryPropsActive = true;
        public static void ClearTemporaryProps(RoR2.UI.ScreenDamageCalculator calculator) => temporaryPropsActive = false;
    }
}
