// Stand-in for the game's (RoR2) orbs: an orb begins at once and arrives after its duration of fixed steps.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public partial class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        public float distanceToTarget => target ? Vector3.Distance(origin, target.transform.position) : 0f;

        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    // Lives on a scene object made on first use, so Simulation.Step drives the travelling orbs.
    public partial class OrbManager : MonoBehaviour
    {
        private static OrbManager singleton;
        private readonly List<Orb> orbs = new List<Orb>();
        private readonly List<float> ages = new List<float>();

        public static OrbManager instance
        {
            get
            {
                if (!singleton) singleton = new GameObject("OrbManager").AddComponent<OrbManager>();
                return singleton;
            }
        }

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orbs.Add(orb);
            ages.Add(0f);
        }

        private void FixedUpdate()
        {
            for (int i = 0; i < orbs.Count; i++)
            {
                ages[i] += Time.fixedDeltaTime;
                if (ages[i] < orbs[i].duration - 1e-4f) continue;
                Orb orb = orbs[i];
                orbs.RemoveAt(i);
                ages.RemoveAt(i);
                i--;
                orb.OnArrival();
            }
        }
    }
}
