/*
 * Rebuilds a player's character on the host and keeps per-master bookkeeping around each rebuild.
 * The public entry points build or copy a loadout and pass it through Apply, which checks unlocks
 * when RespectUnlocks is on, to ApplyLoadout. ApplyLoadout either swaps at once or first respawns
 * as the current character so Calibrate can measure what that character grants itself. Swap takes
 * back grants attributed to the old body, snapshots the inventory and the host's HUD, sets the new
 * prefab and respawns, and AfterSpawn finishes the work frames later. A BodyGrantTracker on the
 * master holds the shared state, and its Generation counter makes each delayed step give up once a
 * newer rebuild has begun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BazaarLoadout
{
    // Every body rebuild ends here, on the host: the console commands, the host's window and a
    // joined player's request. The Rules and Diagnostics settings are read at each swap, so a
    // change to them is in force at once.
    internal static class SwapService
    {
        // A new body has started, and granted what it grants, this many frames after Respawn.
        private const int SpawnFrames = 2;

        // The wait ClientHudCleanup gives a new body to build its HUD widgets.
        private const float HudAttributeDelay = 2f;

        // What a player should read about the last swap, or null.
        public static string LastNotice;

        /// <summary>
        /// Checks the body before the master, so the refusal names the body even for a user with no
        /// master, then rebuilds with the master's own loadout, keeping the skills and skin it
        /// already holds for that body.
        /// </summary>
        public static bool SetBody(NetworkUser user, BodyIndex body, out string error)
        {
            if (!LoadoutQuery.IsSurvivorBody(body) && !Plugin.AllowNonSurvivorBodies.Value)
            {
                error = BodyCatalog.GetBodyName(body) + " isn't a playable survivor. Turn on AllowNonSurvivorBodies to try it anyway.";
                return false;
            }

            if (!user.master)
            {
                error = "No character to rebuild.";
                return false;
            }

            return Apply(user, body, user.master.loadout, out error);
        }

        /// <summary>
        /// Change hands the lambda the current body and a copy of the loadout. variant is unsigned,
        /// so only the upper bound needs a check, and a count of 0 means the slot doesn't exist.
        /// Example: a slot with 2 variants refuses variant 2 as "has no variant 2", while slot 9 on
        /// a body with fewer slots gives a count of 0 and "has no skill slot 9".
        /// </summary>
        public static bool SetSkill(NetworkUser user, int slot, uint variant, out string error)
        {
            return Change(user, out error, (body, loadout) =>
            {
                int count = LoadoutQuery.GetVariantCount(body, slot);
                if (variant >= count)
                {
                    return count == 0
                        ? $"{BodyCatalog.GetBodyName(body)} has no skill slot {slot}. Try bl_skills."
                        : $"{LoadoutQuery.GetSlotLabel(body, slot)} has no variant {variant}. Try bl_skills.";
                }
                // Edits only the copy; the master's loadout changes when ApplyLoadout calls
                // SetLoadoutServer.
                loadout.bodyLoadoutManager.SetSkillVariant(body, slot, variant);
                return null;
            });
        }

        public static bool SetSkin(NetworkUser user, uint skin, out string error)
        {
            return Change(user, out error, (body, loadout) =>
            {
                // Skins count from 0, so an index equal to the count is already out of range: 3
                // skins accept 0 to 2.
                if (skin >= LoadoutQuery.GetSkinCount(body))
                {
                    return $"{BodyCatalog.GetBodyName(body)} has no skin {skin}. Try bl_skins.";
                }
                loadout.bodyLoadoutManager.SetSkinIndex(body, skin);
                return null;
            });
        }

        // The host's own window: the loadout saved in the local profile.
        public static bool ApplyFromProfile(NetworkUser user, BodyIndex body, out string error)
        {
            UserProfile profile = user.localUser?.userProfile;
            // A user with no local user has no profile on this machine, so the request ends here,
            // before a loadout is taken from the pool.
            if (profile == null)
            {
                error = "No profile to read a loadout from.";
                return false;
            }

            // A pooled instance: the finally returns it on every path, whether Apply succeeds,
            // refuses or throws.
            Loadout loadout = Loadout.RequestInstance();
            try
            {
                profile.CopyLoadout(loadout);
                return Apply(user, body, loadout, out error);
            }
            finally
            {
                Loadout.ReturnInstance(loadout);
            }
        }

        // One change to the current body's loadout, then the rebuild. The change answers an error
        // or null.
        private static bool Change(NetworkUser user, out string error, Func<BodyIndex, Loadout, string> change)
        {
            CharacterBody current = user.master ? user.master.GetBody() : null;
            if (!current)
            {
                error = "No current body.";
                return false;
            }

            Loadout loadout = Loadout.RequestInstance();
            try
            {
                // Works on a copy, so a refused change leaves the master's loadout as it was.
                user.master.loadout.Copy(loadout);
                error = change(current.bodyIndex, loadout);
                // A change error is the answer and Apply never runs; otherwise Apply's error, or
                // null on success, replaces it.
                return error == null && Apply(user, current.bodyIndex, loadout, out error);
            }
            finally
            {
                Loadout.ReturnInstance(loadout);
            }
        }

        private static bool Apply(NetworkUser user, BodyIndex body, Loadout loadout, out string error)
        {
            // When RespectUnlocks is off, no unlock check runs; on a refusal, CheckUnlocksFor has
            // already set error.
            if (Plugin.RespectUnlocks.Value && !LoadoutQuery.CheckUnlocksFor(user, body, loadout, out error))
            {
                return false;
            }
            return ApplyLoadout(user, body, loadout, out error);
        }

        // The one place a body is rebuilt. Needs a master with a living body.
        public static bool ApplyLoadout(NetworkUser user, BodyIndex body, Loadout loadout, out string error)
        {
            // Cleared on every call, refusals included, so a caller never reads the notice of an
            // earlier swap.
            LastNotice = null;
            CharacterMaster master = user ? user.master : null;
            CharacterBody current = master ? master.GetBody() : null;
            if (!current || !BodyCatalog.GetBodyPrefab(body))
            {
                error = "No character to rebuild.";
                return false;
            }

            error = null;
            // Set before any respawn, so the next body to spawn, whether for calibration or the
            // swap, gets this loadout.
            master.SetLoadoutServer(loadout);
            // Read from the old body before it is replaced; with no health component the fraction
            // is 1, and the new body keeps its full health.
            float fraction = current.healthComponent ? current.healthComponent.combinedHealthFraction : 1f;

            BodyGrantTracker tracker = BodyGrantTracker.GetOrAdd(master);
            // Calibrate and AfterSpawn capture this value and quit if it has moved on by the time
            // they resume.
            int generation = ++tracker.Generation;
            // Calibration happens at most once per tracker and only when grant removal and
            // starting-item reclaim are both on. Calibrated becomes true either way, so turning
            // those settings on later doesn't calibrate this master.
            bool calibrate = !tracker.Calibrated && Plugin.RemoveBodyGrantedItems.Value && Plugin.ReclaimStartingCharacterItems.Value;
            tracker.Calibrated = true;
            if (!calibrate)
            {
                Swap(user, tracker, body, fraction, generation, false);
                return true;
            }

            // What the run's first spawn granted was never measured: a second spawn as the same
            // character shows it, and that duplicate goes back before the swap.
            LastNotice = $"Respawned once as {BodyCatalog.GetBodyName(current.bodyIndex)} first, to learn what it grants itself.";
            // bodyPrefab is unchanged, so the respawn below is the same character again, and the
            // rise over this count is exactly what it grants itself.
            Dictionary<ItemIndex, int> before = Count(master.inventory);
            master.Respawn(current.footPosition, current.transform.rotation);
            Plugin.RunDelayed(Calibrate(user, tracker, before, body, fraction, generation));
            return true;
        }

        /// <summary>
        /// Example: the run began as CaptainBody, which gave itself 1 Defensive Microbots. The
        /// extra respawn gives another, so the rise is 1; that duplicate is removed at once and
        /// recorded in Attributed, and Swap then takes back the original. Swap is told it runs
        /// delayed, so its notice goes to the log and LastNotice keeps the calibration notice.
        /// </summary>
        private static IEnumerator Calibrate(NetworkUser user, BodyGrantTracker tracker, Dictionary<ItemIndex, int> before,
            BodyIndex body, float fraction, int generation)
        {
            for (int frame = 0; frame < SpawnFrames; frame++)
            {
                yield return null;
            }
            // The tracker may be gone along with its master, or a newer rebuild may have bumped
            // Generation during the wait.
            if (!tracker || tracker.Generation != generation)
            {
                yield break;
            }

            Inventory inventory = user.master.inventory;
            foreach (KeyValuePair<ItemIndex, int> grant in Rise(inventory, before))
            {
                inventory.RemoveItem(grant.Key, grant.Value);
                Add(tracker.Attributed, grant.Key, grant.Value);
            }
            Swap(user, tracker, body, fraction, generation, true);
        }

        private static void Swap(NetworkUser user, BodyGrantTracker tracker, BodyIndex body, float fraction, int generation, bool delayed)
        {
            CharacterMaster master = user.master;
            CharacterBody current = master.GetBody();
            Inventory inventory = master.inventory;

            // Only what was measured as granted goes, never more than is held, and it is kept
            // for when the player comes back to this body.
            if (Plugin.RemoveBodyGrantedItems.Value && tracker.Attributed.Count > 0)
            {
                var taken = new Dictionary<ItemIndex, int>();
                foreach (KeyValuePair<ItemIndex, int> grant in tracker.Attributed)
                {
                    // Never removes more than is held: with 2 Handgun Ammo attributed and 1 left
                    // after use, 1 is taken.
                    int count = Math.Min(grant.Value, inventory.GetItemCount(grant.Key));
                    if (count > 0)
                    {
                        inventory.RemoveItem(grant.Key, count);
                        taken[grant.Key] = count;
                    }
                }
                // Cleared even for entries that found nothing to take; AfterSpawn fills it again
                // with the new body's grants.
                tracker.Attributed.Clear();
                if (taken.Count > 0)
                {
                    // Keyed by the body being left, replacing any earlier kit for it; AfterSpawn
                    // hands it back if that body later spawns with no grant.
                    tracker.Reclaimed[current.bodyIndex] = taken;
                    string notice = $"Took back {Describe(taken)}, which {BodyCatalog.GetBodyName(current.bodyIndex)} gave itself.";
                    if (delayed)
                    {
                        Plugin.Log.LogInfo(notice);
                    }
                    else
                    {
                        LastNotice = notice;
                    }
                }
            }

            // Only a host's own HUD is cleaned here; a joined player's client does its own.
            HashSet<GameObject> hudBefore = null;
            if (Plugin.CleanUpCharacterHudElements.Value && user.localUser != null)
            {
                // The snapshot comes before the respawn so AfterSpawn can tell widgets the new
                // body adds from those already there.
                hudBefore = CaptureHudChildren();
                DestroyHudElements(tracker.HudElements);
            }

            // Counted after the take-back, so the rise after the respawn is only what the new body
            // grants.
            Dictionary<ItemIndex, int> before = Count(inventory);
            master.bodyPrefab = BodyCatalog.GetBodyPrefab(body);
            master.Respawn(current.footPosition, current.transform.rotation);
            Plugin.RunDelayed(AfterSpawn(user, tracker, before, body, fraction, hudBefore, generation));
        }

        /// <summary>
        /// After SpawnFrames the new body has started and granted its items. This step restores the
        /// health fraction, measures the grants, hands back a stored kit when there are none, and
        /// records the grants in Attributed for the next swap to take back.
        /// </summary>
        private static IEnumerator AfterSpawn(NetworkUser user, BodyGrantTracker tracker, Dictionary<ItemIndex, int> before,
            BodyIndex body, float fraction, HashSet<GameObject> hudBefore, int generation)
        {
            for (int frame = 0; frame < SpawnFrames; frame++)
            {
                yield return null;
            }
            if (!tracker || tracker.Generation != generation)
            {
                yield break;
            }

            CharacterMaster master = user.master;
            CharacterBody spawned = master.GetBody();
            if (Plugin.PreserveHealthFraction.Value && spawned && spawned.healthComponent)
            {
                // Example: 55 damage on 110 health leaves a fraction of 0.5, so a new body with
                // 140 full health starts at 70.
                spawned.healthComponent.health = fraction * spawned.healthComponent.fullHealth;
            }

            string name = BodyCatalog.GetBodyName(body);
            Dictionary<ItemIndex, int> granted = Rise(master.inventory, before);
            if (granted.Count > 0 && Plugin.ReportSpawnGrantedItems.Value)
            {
                Plugin.Log.LogInfo($"{name} granted itself {Describe(granted)}.");
            }

            // A character that provisions once per run comes back empty-handed: give back its kit.
            if (granted.Count == 0 && Plugin.RestoreReclaimedKit.Value && tracker.Reclaimed.TryGetValue(body, out Dictionary<ItemIndex, int> kit))
            {
                foreach (KeyValuePair<ItemIndex, int> item in kit)
                {
                    master.inventory.GiveItem(item.Key, item.Value);
                }
                // Removed so the kit comes back once; it is stored again the next time it is taken
                // back.
                tracker.Reclaimed.Remove(body);
                // The returned kit is attributed like a fresh grant, so leaving this body takes it
                // back again.
                granted = kit;
                Plugin.Log.LogInfo($"Handed {name} its kit back: {Describe(kit)}.");
            }

            foreach (KeyValuePair<ItemIndex, int> item in granted)
            {
                Add(tracker.Attributed, item.Key, item.Value);
            }

            if (hudBefore != null)
            {
                // Real-time seconds, unaffected by the game's time scale, give the new body time
                // to build its widgets.
                yield return new WaitForSecondsRealtime(HudAttributeDelay);
                // If a newer rebuild started during the wait, the widgets that appeared belong to
                // it, so this step records nothing.
                if (tracker.Generation == generation)
                {
                    AttributeNewHudElements(tracker.HudElements, hudBefore);
                }
            }
        }

        private static Dictionary<ItemIndex, int> Count(Inventory inventory)
        {
            var counts = new Dictionary<ItemIndex, int>();
            // Every catalog index gets an entry, zeros included, so a snapshot also covers items
            // not yet held.
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                counts[(ItemIndex)i] = inventory.GetItemCount((ItemIndex)i);
            }
            return counts;
        }

        // What the inventory holds now beyond the earlier count.
        private static Dictionary<ItemIndex, int> Rise(Inventory inventory, Dictionary<ItemIndex, int> before)
        {
            var rise = new Dictionary<ItemIndex, int>();
            foreach (KeyValuePair<ItemIndex, int> item in Count(inventory))
            {
                // An index missing from the earlier count reads as 0, and drops are ignored.
                // Example: 2 syringes before, then 2 syringes and 2 Handgun Ammo, gives {Handgun
                // Ammo: 2}.
                before.TryGetValue(item.Key, out int earlier);
                if (item.Value > earlier)
                {
                    rise[item.Key] = item.Value - earlier;
                }
            }
            return rise;
        }

        private static void Add(Dictionary<ItemIndex, int> counts, ItemIndex item, int count)
        {
            counts.TryGetValue(item, out int held);
            counts[item] = held + count;
        }

        private static string Describe(Dictionary<ItemIndex, int> items)
        {
            // Each entry becomes its count and localized name, in dictionary order, e.g. "2
            // Handgun Ammo, 1 Green Herb".
            return string.Join(", ", items.Select(item => item.Value + " " + Language.GetString(ItemCatalog.GetItemDef(item.Key).nameToken)));
        }

        // The children of every HUD's main container.
        public static HashSet<GameObject> CaptureHudChildren()
        {
            var children = new HashSet<GameObject>();
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                // A destroyed HUD or one with no main container adds nothing; only direct children
                // of the container are taken.
                Transform container = hud && hud.mainContainer ? hud.mainContainer.transform : null;
                for (int i = 0; container && i < container.childCount; i++)
                {
                    children.Add(container.GetChild(i).gameObject);
                }
            }
            return children;
        }

        public static void DestroyHudElements(List<GameObject> tracked)
        {
            foreach (GameObject element in tracked)
            {
                if (element)
                {
                    Object.Destroy(element);
                }
            }
            // Emptied so the same widgets aren't destroyed again at the next swap.
            tracked.Clear();
        }

        public static void AttributeNewHudElements(List<GameObject> tracked, HashSet<GameObject> snapshot)
        {
            foreach (GameObject child in CaptureHudChildren())
            {
                // Any child missing from the snapshot counts, whatever created it during the wait.
                if (!snapshot.Contains(child))
                {
                    tracked.Add(child);
                }
            }
        }
    }
}
