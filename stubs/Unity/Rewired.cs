// Stand-in for Rewired's RotateAroundAxis effect component (spins its object around its local up axis).
using UnityEngine;

namespace Rewired.ComponentControls.Effects
{
    public partial class RotateAroundAxis : MonoBehaviour
    {
        public bool reverse;
        public float slowRotationSpeed;

        private void FixedUpdate()
        {
            float degrees = slowRotationSpeed * Time.fixedDeltaTime * (reverse ? -1f : 1f);
            transform.localRotation = transform.localRotation * Quaternion.AngleAxis(degrees, Vector3.up);
        }
    }
}
