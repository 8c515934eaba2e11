/*
 * Boots the mod under BepInEx and places the loadout station on each qualifying stage. Awake binds
 * every config entry, registers console commands, builds the station prefab and registers the
 * network messages, then subscribes to stage starts. Each stage start closes the window and
 * removes the previous station. Then, on the server and only in scenes listed in the Scenes
 * setting, a coroutine places a new station at the configured coordinates or in front of the first
 * player body it finds. The static config entries and Instance are read directly by the spawner
 * and network code. TryParseVector3 and FormatVector3 convert between a Vector3 and the "x,y,z"
 * text kept in the Position setting.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API.Networking;
using R2API.Utils;
using RoR2;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarLoadout
{
    /// <summary>
    /// The compatibility level makes every player in a lobby run this mod at the same version,
    /// matching the custom network messages that host and clients must both register.
    /// </summary>
    [BepInPlugin(Guid, ModName, ModVersion)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.commandhelper", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.brisavo.BazaarLoadout";
        public const string ModName = "BazaarLoadout";
        public const string ModVersion = "0.4.0";

        /// <summary>
        /// Log and Instance are assigned in Awake and stay null before that; RunDelayed checks
        /// Instance before using it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// The entries are static so other classes read the current value at the moment they need
        /// it; all of them are null until BindConfig has run.
        /// </summary>
        internal static ConfigEntry<bool> StationEnabled;
        internal static ConfigEntry<string> StationScenes;
        internal static ConfigEntry<string> StationPosition;
        internal static ConfigEntry<float> StationYaw;
        internal static ConfigEntry<float> StationDistance;
        internal static ConfigEntry<string> StationModelKey;
        internal static ConfigEntry<bool> StationGlow;
        internal static ConfigEntry<bool> RespectUnlocks;
        internal static ConfigEntry<bool> PreserveHealthFraction;
        internal static ConfigEntry<bool> AllowNonSurvivorBodies;
        internal static ConfigEntry<bool> ReportSpawnGrantedItems;
        internal static ConfigEntry<bool> RemoveBodyGrantedItems;
        internal static ConfigEntry<bool> ReclaimStartingCharacterItems;
        internal static ConfigEntry<bool> RestoreReclaimedKit;
        internal static ConfigEntry<bool> CleanUpCharacterHudElements;
        internal static ConfigEntry<bool> ShowLockedSurvivors;
        internal static ConfigEntry<bool> ShowLockedChoices;

        /// <summary>
        /// The order matters: config must be bound before anything reads it, and the prefab and
        /// message types must exist before the first stage start reaches OnStageStart.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            BindConfig();

            // Registers everything marked [ConCommand] in this assembly.
            CommandHelper.AddToConsoleWhenReady();

            // Spawn returns null while the prefab is missing, so creating it here, before the
            // stage handler is attached, lets the very first stage get a station.
            StationSpawner.CreatePrefab();
            StationNetwork.Register();

            // onStageStartGlobal is a static event that outlives this component, which is why
            // OnDestroy detaches the handler.
            Stage.onStageStartGlobal += OnStageStart;

            Log.LogInfo($"{ModName} {ModVersion} loaded.");
        }

        void OnDestroy()
        {
            Stage.onStageStartGlobal -= OnStageStart;
        }

        // Packages do not ship a cfg. Every value here is generated on first run and can
        // be edited in BepInEx/config/ once the file exists.
        void BindConfig()
        {
            StationEnabled = Config.Bind("Station", "Enabled", true,
                "Spawn the loadout station. Turn this off to use the console commands only.");
            // IsEnabledScene splits this on commas, trims each entry and compares without case, so
            // " Bazaar " still matches the scene bazaar.
            StationScenes = Config.Bind("Station", "Scenes", "bazaar",
                "Comma-separated baseSceneName list the station spawns in. Combat-free scenes only " +
                "- the station rebuilds your body, which is not safe mid-fight.");
            // An empty or malformed value makes TryParseVector3 fail, and SpawnStationRoutine then
            // falls back to auto-placement.
            StationPosition = Config.Bind("Station", "Position", "",
                "Explicit spawn position as \"x,y,z\". Leave empty to auto-place it near the player, " +
                "which survives Bazaar layout mods. Use bl_station_here in game to fill this in.");
            StationYaw = Config.Bind("Station", "Yaw", 0f,
                "Station facing in degrees. Only used when Position is set.");
            // SpawnNear measures this from the body's foot position along its facing, flattened
            // onto the horizontal plane.
            StationDistance = Config.Bind("Station", "AutoPlaceDistance", 6f,
                "How far in front of the player to auto-place the station when Position is empty.");
            // CreateVisual loads this key synchronously and uses the prefab's
            // ModelLocator.modelTransform; a key that fails to load or lacks that model also gives
            // the cube.
            StationModelKey = Config.Bind("Station", "ModelAddress", "RoR2/Base/Duplicator/Duplicator.prefab",
                "Addressable key of a prefab whose model is borrowed for the station visual. Empty " +
                "falls back to a placeholder cube.");
            StationGlow = Config.Bind("Station", "Glow", true,
                "Give the station a soft glow and outline so it is easy to spot. Each player's own " +
                "setting decides what they see.");

            RespectUnlocks = Config.Bind("Rules", "RespectUnlocks", true,
                "Refuse choices a player has not unlocked. For the host this covers console commands; " +
                "other players are checked against their own unlocks when they use the station.");
            PreserveHealthFraction = Config.Bind("Rules", "PreserveHealthFraction", true,
                "Carry your current health percentage onto the rebuilt body. Off means you come back " +
                "at the new body's default health.");
            AllowNonSurvivorBodies = Config.Bind("Rules", "AllowNonSurvivorBodies", false,
                "Allow swapping into non-survivor bodies (monsters, drones). Mostly broken - they have " +
                "no player skill families set up. For experimenting only.");
            ShowLockedSurvivors = Config.Bind("Rules", "ShowLockedSurvivors", false,
                "Show characters you have not unlocked in the station UI. Toggled by the checkbox in the " +
                "window; this is just where the choice is remembered.");
            ShowLockedChoices = Config.Bind("Rules", "ShowLockedChoices", false,
                "Show skills and skins you have not unlocked. Toggled by the checkbox in the window.");
            RemoveBodyGrantedItems = Config.Bind("Rules", "RemoveBodyGrantedItems", true,
                "Take back items a character gave itself when it spawned (Captain and HUNK both do this) " +
                "when you swap away from it. Only items measured as granted during the swap are removed, " +
                "never items you picked up. Turn off to keep everything a character hands you.");
            CleanUpCharacterHudElements = Config.Bind("Rules", "CleanUpCharacterHudElements", true,
                "Remove HUD widgets a character added when it spawned once you swap off it. Some characters " +
                "(Dante) build their own HUD and only tear it down on events a swap never raises, so they " +
                "stack up. Only widgets seen appearing during a swap are removed.");
            RestoreReclaimedKit = Config.Bind("Rules", "RestoreReclaimedKit", true,
                "Hand a character's kit back when you return to it and it grants nothing itself. " +
                "Characters like HUNK and Captain provision once per run, so without this they come back " +
                "empty-handed. Turn off if you would rather a returning character simply have whatever " +
                "it grants itself.");
            ReclaimStartingCharacterItems = Config.Bind("Rules", "ReclaimStartingCharacterItems", true,
                "Also reclaim items from the character you STARTED the run as. Those were granted before " +
                "the mod could measure them, so the first swap of a run respawns you once as your current " +
                "character to learn what it grants. Costs one extra respawn per run; turn off to skip it.");

            ReportSpawnGrantedItems = Config.Bind("Diagnostics", "ReportSpawnGrantedItems", true,
                "Log which items a body granted itself as it spawned.");
        }

        // Runs a coroutine on the plugin instance, if it is still alive.
        internal static void RunDelayed(IEnumerator routine)
        {
            // Unity's bool conversion treats a destroyed plugin as false, so the routine is
            // dropped rather than started on a dead object, both before Awake and after
            // destruction.
            if (Instance)
            {
                Instance.StartCoroutine(routine);
            }
        }

        void OnStageStart(Stage stage)
        {
            // A new stage always closes the window and takes down any old station first,
            // even in scenes where no replacement is spawned.
            LoadoutUI.Close();
            // This runs on clients too, where it destroys any leftover local copy and clears the
            // reference, before the server-only check below.
            StationSpawner.DespawnExisting();
            // Only the server spawns; the networked station reaches clients through
            // NetworkServer.Spawn, and Spawn itself returns null off the server.
            if (!StationEnabled.Value || !NetworkServer.active)
            {
                return;
            }

            // A missing stage or sceneDef yields null, which the next check treats as a disabled
            // scene.
            string scene = stage && stage.sceneDef ? stage.sceneDef.baseSceneName : null;
            if (string.IsNullOrEmpty(scene) || !IsEnabledScene(scene))
            {
                return;
            }

            StartCoroutine(SpawnStationRoutine());
        }

        bool IsEnabledScene(string sceneName)
        {
            // An entry list such as "bazaar,,x" produces an empty entry that matches nothing,
            // since an empty scene name never reaches this method.
            string[] entries = StationScenes.Value.Split(',');
            for (int i = 0; i < entries.Length; i++)
            {
                if (string.Equals(entries[i].Trim(), sceneName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This runs as a coroutine because player bodies may not exist yet in the first frames of
        /// a stage.
        /// </summary>
        IEnumerator SpawnStationRoutine()
        {
            // If a position is configured (or was stored with `bl_station_here`), use it.
            if (TryParseVector3(StationPosition.Value, out Vector3 configured))
            {
                // Only the yaw is applied, as a rotation about the vertical axis, and no ground
                // drop is done, so the stored coordinates are used exactly.
                StationSpawner.Spawn(configured, Quaternion.Euler(0f, StationYaw.Value, 0f));
                yield break;
            }

            CharacterBody reference = null;
            // Polls once per frame for up to 600 frames, about ten seconds at 60 fps, before
            // giving up.
            for (int frame = 0; frame < 600; frame++)
            {
                reference = FindAnyPlayerBody();
                if (reference)
                {
                    break;
                }
                yield return null;
            }

            if (!reference)
            {
                Log.LogWarning("No player body found; station not placed. Set Station/Position to place it manually.");
                yield break;
            }

            // The first body found is the reference, so in multiplayer the station lands in front
            // of whichever player comes first in the instances list.
            StationSpawner.SpawnNear(reference, StationDistance.Value);
        }

        /// <summary>
        /// Players whose master is missing or has no live body, because they are dead or not yet
        /// spawned, are skipped; null means no player had a body.
        /// </summary>
        internal static CharacterBody FindAnyPlayerBody()
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = player && player.master ? player.master.GetBody() : null;
                if (body)
                {
                    return body;
                }
            }
            return null;
        }

        /// <summary>
        /// Exactly three comma-separated parts are required, so "1,2" and "1,2,3,4" both fail; on
        /// any failure result is left at Vector3.zero.
        /// </summary>
        internal static bool TryParseVector3(string value, out Vector3 result)
        {
            result = Vector3.zero;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string[] parts = value.Split(',');
            if (parts.Length != 3)
            {
                return false;
            }

            // Parsing uses the invariant culture, so the decimal point is always '.'; a comma
            // decimal separator would clash with the part separator.
            if (!float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float z))
            {
                return false;
            }

            result = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Writes at most two decimals with no trailing zeros: (1.5, 2, -3.456) becomes
        /// "1.5,2,-3.46", text that TryParseVector3 reads back.
        /// </summary>
        internal static string FormatVector3(Vector3 value)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:0.##},{1:0.##},{2:0.##}", value.x, value.y, value.z);
        }
    }
}
