// Stand-in for the Unity engine's physics: ray casts against a flat floor whose height the host sets, layer masks, character controllers.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public partial struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public partial class CharacterController : Component { }

    public static partial class Physics
    {
        // Height of the horizontal floor plane; null = no floor anywhere (a gap).
        public static float? floorHeight = 0f;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        // Layer masks are ignored: the floor is the only thing to hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (floorHeight is not float floor || d.y >= 0f || origin.y < floor) return false;
            float distance = (origin.y - floor) / -d.y;
            if (distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = origin + d * distance, normal = Vector3.up, distance = distance };
            hitInfo.point.y = floor;
            return true;
        }
    }
}
