// Stand-in for the game's (RoR2) character parts: motor, direction, input, model and child locators, aim animator, teams, hurt boxes, AI.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded = true;
        public Vector3 velocity;
        // Movement the states ask for, accumulated.
        public Vector3 rootMotion;
        public float mass = 100f;

        /// <summary>
        /// This stub ignores both flags, while in the game disableAirControlUntilCollision turns
        /// off air control until the motor next collides.
        /// </summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false) => velocity += force / mass;
    }

    // The facing is the object's own rotation.
    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;

        public Vector3 forward
        {
            get => transform.forward;
            set => transform.rotation = Util.QuaternionSafeLookRotation(value);
        }
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 aimOrigin => transform.position;
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    // Parallel arrays of names and transforms.
    public partial class ChildLocator : MonoBehaviour
    {
        public string[] names = new string[0];
        public Transform[] transforms = new Transform[0];

        public Transform FindChild(string childName)
        {
            int i = System.Array.IndexOf(names, childName);
            return i >= 0 ? transforms[i] : null;
        }
    }

    public partial class AimAnimator : MonoBehaviour { }

    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }

    public partial class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            var team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }
}

namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour
    {
        public partial class Target
        {
            public CharacterBody characterBody;
        }

        public bool prioritizePlayers;
        public Target currentEnemy;
    }

    public partial class AISkillDriver : MonoBehaviour
    {
        public string customName;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public float maxDistance = float.PositiveInfinity;
    }
}
