// Stand-in for Risk of Rain 2 (RoR2, RoR2.Skills, RoR2.UI): catalogs, loadouts, players, masters,
// bodies, inventories, the console, interaction and the HUD, only as BazaarLoadout calls them.
// Content is registered through StandIn.Content. Not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public enum SurvivorIndex
    {
        None = -1
    }

    public enum ItemIndex
    {
        None = -1
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SceneDef : ScriptableObject
    {
        public string baseSceneName;
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string displayNameToken;
        public string cachedName;
        public UnlockableDef unlockableDef;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public UnlockableDef unlockableDef;
    }

    public class ItemDef : ScriptableObject
    {
        public string nameToken;
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();

        public static int bodyCount => prefabs.Count;

        public static GameObject GetBodyPrefab(BodyIndex index) => (uint)index < (uint)prefabs.Count ? prefabs[(int)index] : null;

        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex index)
        {
            GameObject prefab = GetBodyPrefab(index);
            return prefab ? prefab.GetComponent<CharacterBody>() : null;
        }

        public static string GetBodyName(BodyIndex index)
        {
            GameObject prefab = GetBodyPrefab(index);
            return prefab ? prefab.name : null;
        }

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)prefabs.FindIndex(prefab => prefab.name == bodyName);
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();

        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => survivors;

        public static SurvivorDef GetSurvivorDef(SurvivorIndex index) => (uint)index < (uint)survivors.Count ? survivors[(int)index] : null;

        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex body)
        {
            GameObject prefab = BodyCatalog.GetBodyPrefab(body);
            SurvivorDef def = prefab ? survivors.Find(survivor => survivor.bodyPrefab == prefab) : null;
            return def ? def.survivorIndex : SurvivorIndex.None;
        }

        public static bool SurvivorIsUnlockedOnThisClient(SurvivorIndex index)
        {
            SurvivorDef def = GetSurvivorDef(index);
            return def && (!def.unlockableDef || LocalUserManager.users.Exists(user => user.userProfile.HasUnlockable(def.unlockableDef)));
        }
    }

    public static class SkinCatalog
    {
        internal static readonly Dictionary<BodyIndex, List<SkinDef>> skins = new Dictionary<BodyIndex, List<SkinDef>>();

        public static int GetBodySkinCount(BodyIndex body) => skins.TryGetValue(body, out List<SkinDef> list) ? list.Count : 0;

        public static SkinDef GetBodySkinDef(BodyIndex body, int skinIndex)
        {
            return skins.TryGetValue(body, out List<SkinDef> list) && skinIndex >= 0 && skinIndex < list.Count ? list[skinIndex] : null;
        }
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> items = new List<ItemDef>();

        public static int itemCount => items.Count;

        public static ItemDef GetItemDef(ItemIndex index) => (uint)index < (uint)items.Count ? items[(int)index] : null;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> english = new Dictionary<string, string>();

        public static string GetString(string token) => token != null && english.TryGetValue(token, out string text) ? text : token;
    }

    public class Loadout
    {
        static readonly Stack<Loadout> pool = new Stack<Loadout>();

        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public static Loadout RequestInstance() => pool.Count > 0 ? pool.Pop() : new Loadout();

        public static void ReturnInstance(Loadout loadout) => pool.Push(loadout);

        public void Copy(Loadout target)
        {
            target.bodyLoadoutManager.skills = new Dictionary<(BodyIndex, int), uint>(bodyLoadoutManager.skills);
            target.bodyLoadoutManager.skins = new Dictionary<BodyIndex, uint>(bodyLoadoutManager.skins);
        }

        // Per body: the variant of each skill slot and the skin, 0 until set.
        public class BodyLoadoutManager
        {
            internal Dictionary<(BodyIndex, int), uint> skills = new Dictionary<(BodyIndex, int), uint>();
            internal Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();

            public uint GetSkillVariant(BodyIndex body, int slot) => skills.TryGetValue((body, slot), out uint variant) ? variant : 0;
            public void SetSkillVariant(BodyIndex body, int slot, uint variant) => skills[(body, slot)] = variant;
            public uint GetSkinIndex(BodyIndex body) => skins.TryGetValue(body, out uint skin) ? skin : 0;
            public void SetSkinIndex(BodyIndex body, uint skin) => skins[body] = skin;
        }
    }

    public class UserProfile
    {
        internal readonly List<UnlockableDef> unlocks = new List<UnlockableDef>();
        readonly Loadout loadout = new Loadout();

        public bool HasUnlockable(UnlockableDef unlockable) => unlocks.Contains(unlockable);
        public void CopyLoadout(Loadout target) => loadout.Copy(target);
        public void SetLoadout(Loadout source) => source.Copy(loadout);
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public MPEventSystem eventSystem;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> users = new List<LocalUser>();

        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList => users.AsReadOnly();
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();

        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList => instances.AsReadOnly();

        public LocalUser localUser;
        public CharacterMaster master;
        public string userName;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        // What this player has unlocked, as the host knows it.
        public List<UnlockableDef> unlockables = new List<UnlockableDef>();

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> all = new List<PlayerCharacterMasterController>();

        public static ReadOnlyCollection<PlayerCharacterMasterController> instances => all.AsReadOnly();

        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        void Awake() => all.Add(this);
        void OnDestroy() => all.Remove(this);
    }

    public class Inventory : MonoBehaviour
    {
        /// <summary>
        /// Counts live only on the machine that changed them and are never sent over the link. The
        /// game's inventory keeps each client in step with the host's counts.
        /// </summary>
        readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();

        public int GetItemCount(ItemIndex item) => counts.TryGetValue(item, out int count) ? count : 0;
        public void GiveItem(ItemIndex item, int count = 1) => counts[item] = GetItemCount(item) + count;
        public void RemoveItem(ItemIndex item, int count = 1) => counts[item] = Math.Max(0, GetItemCount(item) - count);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public float fullHealth = 100f;

        public float combinedHealthFraction => fullHealth > 0f ? health / fullHealth : 0f;
    }

    public class CharacterBody : MonoBehaviour
    {
        public BodyIndex bodyIndex = BodyIndex.None;
        public uint skinIndex;

        public CharacterMaster master { get; internal set; }
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Inventory inventory => master ? master.inventory : null;
        public Vector3 footPosition => transform.position;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public readonly Loadout loadout = new Loadout();
        internal CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => body ? body : null;

        public void SetLoadoutServer(Loadout newLoadout) => newLoadout.Copy(loadout);

        // The old body goes; a new one of bodyPrefab takes its place, built from this master's loadout.
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation)
        {
            if (body)
            {
                NetworkServer.Destroy(body.gameObject);
            }

            GameObject instance = UnityEngine.Object.Instantiate(bodyPrefab, footPosition, rotation);
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            GenericSkill[] slots = instance.GetComponents<GenericSkill>();
            for (int slot = 0; slot < slots.Length; slot++)
            {
                SkillFamily.Variant[] variants = slots[slot].skillFamily.variants;
                uint chosen = loadout.bodyLoadoutManager.GetSkillVariant(body.bodyIndex, slot);
                slots[slot].skillDef = variants[Math.Min(chosen, (uint)variants.Length - 1)].skillDef;
            }
            body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
            NetworkServer.Spawn(instance);
            return body;
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public SkillDef skillDef;
        public bool hideInLoadoutSelect;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        public SceneDef sceneDef;

        internal static void Raise(Stage stage) => onStageStartGlobal?.Invoke(stage);
    }

    [Flags]
    public enum ConVarFlags
    {
        None = 0,
        ExecuteOnServer = 1
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public class ConCommandException : Exception
    {
        public ConCommandException(string message) : base(message)
        {
        }
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;

        public int Count => userArgs.Count;

        public string GetArgString(int index)
        {
            if (index >= Count)
            {
                throw new ConCommandException($"Argument {index} is missing.");
            }
            return userArgs[index];
        }

        public int GetArgInt(int index)
        {
            if (!int.TryParse(GetArgString(index), out int value))
            {
                throw new ConCommandException($"Argument {index} must be a whole number.");
            }
            return value;
        }

        public uint GetArgUInt(int index)
        {
            if (!uint.TryParse(GetArgString(index), out uint value))
            {
                throw new ConCommandException($"Argument {index} must be a whole number, 0 or more.");
            }
            return value;
        }
    }

    public class Console
    {
        public static readonly Console instance = new Console();

        internal readonly Dictionary<string, (MethodInfo method, ConVarFlags flags)> commands =
            new Dictionary<string, (MethodInfo, ConVarFlags)>(StringComparer.OrdinalIgnoreCase);

        internal void Register(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    foreach (ConCommandAttribute command in method.GetCustomAttributes<ConCommandAttribute>())
                    {
                        commands[command.commandName] = (method, command.flags);
                    }
                }
            }
        }

        // Words split on spaces, "quoted words" kept whole. ExecuteOnServer commands typed on a
        // client run on the host, with the same sender.
        public void SubmitCmd(NetworkUser sender, string cmd)
        {
            var words = new List<string>();
            foreach (Match match in Regex.Matches(cmd, "\"([^\"]*)\"|(\\S+)"))
            {
                words.Add(match.Groups[1].Success ? match.Groups[1].Value : match.Value);
            }
            if (words.Count == 0)
            {
                return;
            }
            if (!commands.TryGetValue(words[0], out var command))
            {
                Debug.Log($"Unknown command \"{words[0]}\".");
                return;
            }
            if ((command.flags & ConVarFlags.ExecuteOnServer) != 0 && !NetworkServer.active)
            {
                StandIn.Link.Command(sender, cmd);
                return;
            }

            var args = new ConCommandArgs { sender = sender, commandName = words[0], userArgs = words.GetRange(1, words.Count - 1) };
            try
            {
                command.method.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e) when (e.InnerException is ConCommandException)
            {
                Debug.Log($"{words[0]}: {e.InnerException.Message}");
            }
        }
    }

    public struct LayerIndex
    {
        public int intVal;

        public int mask => 1 << intVal;

        public static LayerIndex defaultLayer => new LayerIndex { intVal = 0 };
        public static LayerIndex world => new LayerIndex { intVal = 11 };
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor
        {
            custom
        }

        /// <summary>
        /// Nothing is drawn in this stub; the fields are only stored. The game outlines the target
        /// renderers while a highlight is on.
        /// </summary>
        public HighlightColor highlightColor;
        public Color CustomColor;
        public float strength;
        public bool isOn;
        internal List<Renderer> targets = new List<Renderer>();

        public void SetTargetRendererList(List<Renderer> renderers) => targets = renderers;
    }

    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId id)
        {
            return NetworkServer.objects.TryGetValue(id.Value, out GameObject found) && found ? found : null;
        }
    }

    public enum Interactability
    {
        Disabled,
        Available
    }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    // On a body. A client's interaction is carried out by the host.
    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 3f;

        public void AttemptInteraction(GameObject interactableObject)
        {
            if (!NetworkServer.active)
            {
                StandIn.Link.Interact(this, interactableObject);
                return;
            }

            IInteractable interactable = interactableObject ? interactableObject.GetComponent<IInteractable>() : null;
            if (interactable != null && interactable.GetInteractability(this) == Interactability.Available)
            {
                interactable.OnInteractionBegin(this);
            }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillNameToken;
        public string skillName;
        public Sprite icon;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;

        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }
    }
}

namespace RoR2.UI
{
    public class MPEventSystem : UnityEngine.EventSystems.EventSystem
    {
    }

    public class MPEventSystemProvider : MonoBehaviour
    {
        public bool fallBackToMainEventSystem;
        public MPEventSystem eventSystem;
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
    }

    public class CursorOpener : MonoBehaviour
    {
        public bool forceCursorForGamePad;
    }

    // A player's HUD; the children of mainContainer are its widgets.
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();

        public static ReadOnlyCollection<HUD> readOnlyInstanceList => instances.AsReadOnly();

        public GameObject mainContainer;
        public CharacterMaster targetMaster;

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }
}
