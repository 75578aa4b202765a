// Stand-in for the game's (RoR2) brother encounter: scripted combat encounters, combat squads, spawn cards, the run, the encounter's phase states, and the host's encounter object.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class ScriptedCombatEncounter : MonoBehaviour
    {
        [Serializable]
        public partial struct SpawnInfo
        {
            public SpawnCard spawnCard;
            public Transform explicitSpawnPosition;
        }

        public SpawnInfo[] spawns = new SpawnInfo[0];
        public CombatSquad combatSquad;

        // Spawns each entry by its card at its point (or at this object) for the monster team and adds it to the squad.
        public void BeginEncounter()
        {
            foreach (SpawnInfo spawn in spawns)
            {
                if (!spawn.spawnCard) continue;
                Transform at = spawn.explicitSpawnPosition ? spawn.explicitSpawnPosition : transform;
                var request = new DirectorSpawnRequest(spawn.spawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct }, Run.instance.runRNG)
                {
                    teamIndexOverride = TeamIndex.Monster,
                };
                SpawnCard.SpawnResult result = spawn.spawnCard.DoSpawn(at.position, at.rotation, request);
                CharacterMaster master = result.success ? result.spawnedInstance.GetComponent<CharacterMaster>() : null;
                if (master && combatSquad) combatSquad.AddMember(master);
            }
        }
    }

    public partial class CombatSquad : MonoBehaviour
    {
        public List<CharacterMaster> membersList = new List<CharacterMaster>();
        public event Action<CharacterMaster> onMemberAddedServer;

        public void AddMember(CharacterMaster master)
        {
            membersList.Add(master);
            onMemberAddedServer?.Invoke(master);
        }
    }

    public partial class SpawnCard : ScriptableObject
    {
        public partial struct SpawnResult
        {
            public GameObject spawnedInstance;
            public bool success;
        }

        public GameObject prefab;

        // Makes the master, sets its team from the request, and spawns its body at the position.
        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            if (!prefab || !NetworkServer.active) return default;
            GameObject instance = Instantiate(prefab, position, rotation);
            CharacterMaster master = instance.GetComponent<CharacterMaster>();
            if (master)
            {
                if (spawnRequest != null && spawnRequest.teamIndexOverride.HasValue) master.teamIndex = spawnRequest.teamIndexOverride.Value;
                master.SpawnBody(position, rotation);
            }
            return new SpawnResult { spawnedInstance = instance, success = true };
        }
    }

    public partial class CharacterSpawnCard : SpawnCard { }

    public partial class DirectorPlacementRule
    {
        /// <summary>
        /// Only Direct exists in this stub; the game's PlacementMode also has modes such as
        /// Approximate and Random.
        /// </summary>
        public enum PlacementMode { Direct }
        public PlacementMode placementMode;
    }

    public partial class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    // The run's seeded random number generator (only seeded here: nothing draws from it).
    public partial class Xoroshiro128Plus
    {
        private readonly ulong seed;
        public Xoroshiro128Plus(ulong seed) { this.seed = seed; }
    }

    public partial class Run
    {
        private static Run current;
        /// <summary>
        /// The run is created on first access, so Run.instance is never null here; in the game it
        /// is null whenever no run is active.
        /// </summary>
        public static Run instance => current ??= new Run();
        public Xoroshiro128Plus runRNG = new Xoroshiro128Plus(0UL);
    }

    public static partial class StandInHost
    {
        // The brother encounter object: a state machine for the phases and a child locator with the arena centre,
        // the blocking pillars and one phase controller (encounter + squad) per phase.
        public static GameObject CreateEncounter()
        {
            var encounter = new GameObject("BrotherEncounter");
            var names = new List<string>();
            var transforms = new List<Transform>();
            Transform AddChild(string name, Vector3 position)
            {
                var child = new GameObject(name);
                child.transform.SetParent(encounter.transform, false);
                child.transform.position = position;
                names.Add(name);
                transforms.Add(child.transform);
                return child.transform;
            }
            AddChild("CenterOfArena", new Vector3(-88f, 491f, 0f));
            Transform pillars = AddChild("BlockingPillars", new Vector3(-88f, 491f, 0f));
            for (int i = 0; i < 4; i++)
            {
                var pillar = new GameObject("Pillar" + i);
                pillar.transform.SetParent(pillars, false);
                pillar.transform.position = new Vector3(-88f, 500f, 0f) + Quaternion.AngleAxis(90f * i, Vector3.up) * new Vector3(0f, 0f, 150f);
            }
            foreach (string phase in new[] { "Phase2", "Phase3", "Phase4" })
            {
                GameObject controller = AddChild(phase, new Vector3(-88f, 491f, 0f)).gameObject;
                controller.AddComponent<ScriptedCombatEncounter>().combatSquad = controller.AddComponent<CombatSquad>();
            }
            var locator = encounter.AddComponent<ChildLocator>();
            locator.names = names.ToArray();
            locator.transforms = transforms.ToArray();
            encounter.AddComponent<EntityStateMachine>();
            return encounter;
        }

        // Sets the encounter's state machine to phase T, whose controller child is named after the phase.
        public static T EnterPhase<T>(GameObject encounter) where T : BrotherEncounterPhaseBaseState, new()
        {
            var state = new T { phaseControllerChildString = typeof(T).Name };
            encounter.GetComponent<EntityStateMachine>().SetState(state);
            return state;
        }
    }
}

namespace EntityStates.Missions.BrotherEncounter
{
    // Finds its phase controller on the encounter's child locator, follows its squad and begins its encounter.
    public partial class BrotherEncounterPhaseBaseState : BaseState
    {
        public string phaseControllerChildString;
        public ChildLocator childLocator;
        public ScriptedCombatEncounter phaseScriptedCombatEncounter;

        public override void OnEnter()
        {
            base.OnEnter();
            childLocator = GetComponent<ChildLocator>();
            Transform controller = childLocator ? childLocator.FindChild(phaseControllerChildString) : null;
            phaseScriptedCombatEncounter = controller ? controller.GetComponent<ScriptedCombatEncounter>() : null;
            if (!phaseScriptedCombatEncounter) return;
            phaseScriptedCombatEncounter.combatSquad.onMemberAddedServer += OnMemberAddedServer;
            if (NetworkServer.active) phaseScriptedCombatEncounter.BeginEncounter();
        }

        public override void OnExit()
        {
            if (phaseScriptedCombatEncounter) phaseScriptedCombatEncounter.combatSquad.onMemberAddedServer -= OnMemberAddedServer;
            base.OnExit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMemberAddedServer(CharacterMaster master)
        {
        }
    }

    public partial class Phase2 : BrotherEncounterPhaseBaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => base.OnExit();
    }

    public partial class Phase3 : BrotherEncounterPhaseBaseState
    {
        // The masters this phase has handled as spawned on the server.
        public readonly List<GameObject> spawnedServer = new List<GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnedServer(GameObject master) => spawnedServer.Add(master);
    }

    public partial class Phase4 : BrotherEncounterPhaseBaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() => base.FixedUpdate();
    }

    public partial class BossDeath : BaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();
    }
}
