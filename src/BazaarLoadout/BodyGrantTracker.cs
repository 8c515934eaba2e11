using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace BazaarLoadout
{
    // Per-master record the mod keeps alongside a player's master.
    internal class BodyGrantTracker : MonoBehaviour
    {
        public int Generation;

        public bool Calibrated;

        // Running attributed total per item.
        public readonly Dictionary<ItemIndex, int> Attributed = new Dictionary<ItemIndex, int>();

        // Reclaim counts, kept per body.
        public readonly Dictionary<BodyIndex, Dictionary<ItemIndex, int>> Reclaimed = new Dictionary<BodyIndex, Dictionary<ItemIndex, int>>();

        // HUD elements recorded for this master.
        public readonly List<GameObject> HudElements = new List<GameObject>();

        public static BodyGrantTracker GetOrAdd(CharacterMaster master)
        {
            // Unity's overloaded bool check also treats a destroyed master as missing, so callers
            // get null instead of a component on a dead object.
            if (!master)
            {
                return null;
            }

            BodyGrantTracker tracker = master.GetComponent<BodyGrantTracker>();
            // Reuses an existing tracker so each master carries at most one.
            return tracker ? tracker : master.gameObject.AddComponent<BodyGrantTracker>();
        }
    }
}
