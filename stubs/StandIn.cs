// Stand-in for what the game itself does around the mod, and nothing in the mod calls: the frame
// loop and object lifecycle (Game), registering content (Content) and the network link between a
// host and joined players over loopback (Link). Used by examples/HostGame and the tests only.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Console = System.Console;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Game
    {
        // One frame of game time; each call of Frame advances it.
        public const float FrameTime = 1f / 60f;

        // The game folder, which holds BepInEx/config.
        public static string Folder = Directory.GetCurrentDirectory();

        public static string Scene { get; private set; }

        internal static readonly List<GameObject> all = new List<GameObject>();
        internal static HashSet<KeyCode> down = new HashSet<KeyCode>();
        static HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static int frame;
        static GameObject stage;

        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public float until;
            public bool realtime;
            public int frame;
        }

        // Live objects in the scene, prefabs left out.
        public static IEnumerable<GameObject> Objects => all.Where(o => o.inScene && o && o.activeInHierarchy).ToList();

        public static void Frame()
        {
            DestroyDoomed();
            Link.Poll();
            frame++;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            down = pressed;
            pressed = new HashSet<KeyCode>();

            // Each frame sends only Start, Update and LateUpdate here. Unity also sends
            // FixedUpdate, plus OnEnable and OnDisable when a behaviour or its object is switched
            // on or off.
            foreach (MonoBehaviour behaviour in Running())
            {
                if (!behaviour.started && behaviour)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            }
            foreach (MonoBehaviour behaviour in Running())
            {
                Call(behaviour, "Update");
            }
            foreach (Routine routine in routines.ToArray())
            {
                // Here a coroutine stops only when its owner is destroyed. Unity also stops a
                // behaviour's coroutines when its GameObject is deactivated.
                if (!routine.owner)
                {
                    routines.Remove(routine);
                }
                else if (routine.frame != frame && (routine.realtime ? Time.unscaledTime : Time.time) >= routine.until)
                {
                    Step(routine);
                }
            }
            foreach (MonoBehaviour behaviour in Running())
            {
                Call(behaviour, "LateUpdate");
            }
            DestroyDoomed();
        }

        // Answers Input.GetKeyDown during the next frame.
        public static void Press(KeyCode key)
        {
            pressed.Add(key);
        }

        public static void StartStage(string sceneName)
        {
            Scene = sceneName;
            Link.Stage(sceneName);
            // Only the previous Stage object is destroyed; every other object stays in the scene.
            // In Unity, loading a scene removes each object not kept with DontDestroyOnLoad.
            Object.Destroy(stage);
            stage = new GameObject("Stage");
            Stage component = stage.AddComponent<Stage>();
            component.sceneDef = new SceneDef { name = sceneName, baseSceneName = sceneName };
            Stage.Raise(component);
        }

        // Everything goes, prefabs and registered content too, for a new start in the same process.
        public static void Reset()
        {
            Link.Close();
            foreach (GameObject obj in all.ToArray())
            {
                if (obj && obj.transform.parent == null)
                {
                    DestroyNow(obj);
                }
            }
            all.Clear();
            doomed.Clear();
            routines.Clear();
            Content.Clear();
            Scene = null;
        }

        static List<MonoBehaviour> Running()
        {
            return Objects.SelectMany(o => o.components.OfType<MonoBehaviour>())
                .Where(b => b.awoken && b.enabled && b).ToList();
        }

        static void Call(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error  : Unity Log] " + e.InnerException);
            }
        }

        // Awake, for every behaviour of a live, active object in the scene that has not had it.
        internal static void Wake(GameObject obj)
        {
            if (!obj.inScene || !obj.activeInHierarchy)
            {
                return;
            }
            foreach (MonoBehaviour behaviour in obj.components.OfType<MonoBehaviour>().ToArray())
            {
                if (!behaviour.awoken)
                {
                    behaviour.awoken = true;
                    // Only Awake is sent here. Unity follows Awake with OnEnable for a behaviour
                    // that is enabled.
                    Call(behaviour, "Awake");
                }
            }
            for (int i = 0; i < obj.transform.childCount; i++)
            {
                Wake(obj.transform.GetChild(i).gameObject);
            }
        }

        internal static void Enter(GameObject obj)
        {
            obj.inScene = true;
            for (int i = 0; i < obj.transform.childCount; i++)
            {
                Enter(obj.transform.GetChild(i).gameObject);
            }
            Wake(obj);
        }

        internal static void Destroy(Object obj)
        {
            if (obj && !doomed.Contains(obj))
            {
                doomed.Add(obj);
            }
        }

        static void DestroyDoomed()
        {
            Object[] now = doomed.ToArray();
            doomed.Clear();
            foreach (Object obj in now)
            {
                DestroyNow(obj);
            }
        }

        static void DestroyNow(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                while (go.transform.childCount > 0)
                {
                    DestroyNow(go.transform.GetChild(0).gameObject);
                }
                foreach (Component component in go.components.ToArray())
                {
                    DestroyNow(component);
                }
                go.destroyed = true;
                go.transform.destroyed = true;
                go.transform.Release();
                all.Remove(go);
                if (go.netId != 0 && NetworkServer.objects.TryGetValue(go.netId, out GameObject known) && ReferenceEquals(known, go))
                {
                    NetworkServer.objects.Remove(go.netId);
                }
            }
            else if (obj is Component component && !(obj is Transform))
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken)
                {
                    // OnDestroy comes with no OnDisable before it. Unity sends OnDisable first to
                    // a behaviour that was enabled.
                    Call(behaviour, "OnDestroy");
                }
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
            else if (!(obj is Transform))
            {
                obj.destroyed = true;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine { owner = owner, body = body };
            routines.Add(routine);
            Step(routine);
            return new Coroutine();
        }

        static void Step(Routine routine)
        {
            routine.frame = frame;
            try
            {
                if (!routine.body.MoveNext())
                {
                    routines.Remove(routine);
                    return;
                }
            }
            catch (Exception e)
            {
                routines.Remove(routine);
                Console.WriteLine("[Error  : Unity Log] " + e);
                return;
            }
            object wait = routine.body.Current;
            routine.realtime = wait is WaitForSecondsRealtime;
            // Any other yielded value resumes on the next frame, such as a nested IEnumerator or
            // the Coroutine from another StartCoroutine. Unity runs the nested one and waits for
            // it to finish.
            routine.until = wait is WaitForSeconds seconds ? Time.time + seconds.seconds
                : wait is WaitForSecondsRealtime real ? Time.unscaledTime + real.seconds : 0f;
        }

        // The whole hierarchy and its components, references inside it pointed at the copy. Not in
        // the scene until Enter.
        internal static GameObject Copy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            foreach (Object made in map.Values.ToArray())
            {
                if (made is Component component && !(made is Transform))
                {
                    Repoint(component, map);
                }
            }
            copy.name = original.name + "(Clone)";
            copy.assetId = original.assetId;
            return copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var transform = (Transform)source.transform.Duplicate(null);
            var copy = new GameObject(source.name, transform) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = copy;
            map[source.transform] = transform;
            foreach (Component component in source.components)
            {
                if (!(component is Transform))
                {
                    Component duplicate = component.Duplicate(copy);
                    copy.components.Add(duplicate);
                    map[component] = duplicate;
                }
            }
            for (int i = 0; i < source.transform.childCount; i++)
            {
                transform.Adopt(CopyTree(source.transform.GetChild(i).gameObject, map).transform);
            }
            return copy;
        }

        static void Repoint(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    if (value is Object reference && map.TryGetValue(reference, out Object copied))
                    {
                        field.SetValue(component, copied);
                    }
                    else if (value is IList list && !(value is Array))
                    {
                        // A list field gets its own copy, with members inside the copied tree
                        // repointed. An array field stays the original's array, elements
                        // unchanged, whereas Unity's Instantiate gives the clone its own array
                        // with such references repointed too.
                        var own = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list)
                        {
                            own.Add(item is Object o && map.TryGetValue(o, out Object m) ? m : item);
                        }
                        field.SetValue(component, own);
                    }
                }
            }
        }
    }

    // The game's content, registered before the mod loads.
    public static class Content
    {
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        // Outside the scene, and known by name to every machine for network spawns.
        public static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name, new Transform()) { assetId = name };
            prefabs[name] = prefab;
            return prefab;
        }

        internal static GameObject FindPrefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

        public static BodyIndex AddBody(GameObject prefab)
        {
            prefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)BodyCatalog.prefabs.Count;
            BodyCatalog.prefabs.Add(prefab);
            return (BodyIndex)(BodyCatalog.prefabs.Count - 1);
        }

        public static void AddSurvivor(SurvivorDef survivor)
        {
            survivor.survivorIndex = (SurvivorIndex)SurvivorCatalog.survivors.Count;
            SurvivorCatalog.survivors.Add(survivor);
        }

        public static void AddSkin(BodyIndex body, SkinDef skin)
        {
            if (!SkinCatalog.skins.TryGetValue(body, out List<SkinDef> list))
            {
                SkinCatalog.skins[body] = list = new List<SkinDef>();
            }
            list.Add(skin);
        }

        public static ItemIndex AddItem(ItemDef item)
        {
            ItemCatalog.items.Add(item);
            return (ItemIndex)(ItemCatalog.items.Count - 1);
        }

        public static void AddText(string token, string english) => Language.english[token] = english;

        public static void AddAsset(string key, Object asset) => Addressables.assets[key] = asset;

        public static void Unlock(UserProfile profile, UnlockableDef unlockable) => profile.unlocks.Add(unlockable);

        public static void AddLocalUser(LocalUser user) => LocalUserManager.users.Add(user);

        // A fixed network id, the same on every machine (players and their masters).
        public static void SetNetId(GameObject obj, uint netId)
        {
            obj.netId = netId;
            NetworkServer.objects[netId] = obj;
        }

        internal static void Clear()
        {
            prefabs.Clear();
            BodyCatalog.prefabs.Clear();
            SurvivorCatalog.survivors.Clear();
            SkinCatalog.skins.Clear();
            ItemCatalog.items.Clear();
            Language.english.Clear();
            Addressables.assets.Clear();
            LocalUserManager.users.Clear();
            NetworkServer.objects.Clear();
            RoR2.Console.instance.commands.Clear();
            NetworkingAPI.types.Clear();
        }
    }

    // The network between a host and its joined players, over loopback TCP. Each frame sent is a
    // length, then a Kind and what that kind carries; frames are handled on the main thread in
    // Game.Frame.
    public static class Link
    {
        public enum Kind : byte
        {
            Message,
            Spawn,
            Destroy,
            Command,
            Interact,
            Stage
        }

        static readonly List<Stream> peers = new List<Stream>();
        static readonly ConcurrentQueue<(Stream from, byte[] frame)> inbox = new ConcurrentQueue<(Stream, byte[])>();
        static readonly List<IDisposable> open = new List<IDisposable>();

        // Listens on the port (0: any free one); this machine is the server.
        public static void Host(int port)
        {
            NetworkServer.active = true;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            open.Add(listener.Server);
            Background(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Receive(client.GetStream());
                }
            });
        }

        // Joins the host on this machine at that port; false when none answers.
        public static bool Join(int port)
        {
            NetworkServer.active = false;
            try
            {
                var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                peers.Add(client.GetStream());
                open.Add(client);
                Background(() => Read(client.GetStream()));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        internal static void Close()
        {
            foreach (IDisposable link in open.Concat(peers))
            {
                link.Dispose();
            }
            open.Clear();
            peers.Clear();
            while (inbox.TryDequeue(out _))
            {
            }
        }

        static void Background(Action work)
        {
            new Thread(() =>
            {
                try
                {
                    work();
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        static void Receive(Stream stream)
        {
            inbox.Enqueue((stream, null));
            Background(() => Read(stream));
        }

        static void Read(Stream stream)
        {
            var reader = new BinaryReader(stream);
            try
            {
                while (true)
                {
                    inbox.Enqueue((stream, reader.ReadBytes(reader.ReadInt32())));
                }
            }
            finally
            {
                inbox.Enqueue((stream, new byte[0]));
            }
        }

        internal static void Poll()
        {
            while (inbox.TryDequeue(out var item))
            {
                if (item.frame == null)
                {
                    peers.Add(item.from);
                    Console.WriteLine("A player joined.");
                    SendWorld(item.from);
                }
                else if (item.frame.Length == 0)
                {
                    if (peers.Remove(item.from))
                    {
                        Console.WriteLine(NetworkServer.active ? "A player left." : "Lost the link to the host.");
                    }
                }
                else
                {
                    Handle(item.frame);
                }
            }
        }

        // A late joiner gets the stage and every object spawned so far.
        static void SendWorld(Stream to)
        {
            if (Game.Scene != null)
            {
                Write(to, Frame(Kind.Stage, w => w.Write(Game.Scene)));
            }
            foreach (GameObject obj in NetworkServer.objects.OrderBy(pair => pair.Key).Select(pair => pair.Value).ToList())
            {
                if (obj && obj.assetId != null)
                {
                    // Only the prefab name, id, position, rotation and master cross the link, with
                    // no component state. Unity's networking sends each spawned object's synced
                    // state along with it.
                    Write(to, SpawnFrame(obj));
                }
            }
        }

        internal static void Handle(byte[] frame)
        {
            var reader = new NetworkReader(frame);
            switch ((Kind)reader.ReadByte())
            {
                case Kind.Message:
                    NetworkingAPI.Deliver(reader);
                    break;
                case Kind.Spawn:
                    Spawn(reader);
                    break;
                case Kind.Destroy:
                    Object.Destroy(Util.FindNetworkObject(reader.ReadNetworkId()));
                    break;
                case Kind.Command:
                    NetworkUser sender = Find<NetworkUser>(reader.ReadNetworkId());
                    RoR2.Console.instance.SubmitCmd(sender, reader.ReadString());
                    break;
                case Kind.Interact:
                    Interactor interactor = Find<Interactor>(reader.ReadNetworkId());
                    GameObject target = Util.FindNetworkObject(reader.ReadNetworkId());
                    if (interactor)
                    {
                        interactor.AttemptInteraction(target);
                    }
                    break;
                case Kind.Stage:
                    Game.StartStage(reader.ReadString());
                    break;
            }
        }

        static T Find<T>(NetworkInstanceId id)
        {
            GameObject obj = Util.FindNetworkObject(id);
            return obj ? obj.GetComponent<T>() : default(T);
        }

        // The same registered prefab, with its id; a body is bound to its master.
        static void Spawn(NetworkReader reader)
        {
            GameObject prefab = Content.FindPrefab(reader.ReadString());
            uint netId = reader.ReadPackedUInt32();
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            CharacterMaster master = Find<CharacterMaster>(reader.ReadNetworkId());
            if (!prefab)
            {
                return;
            }
            GameObject obj = Object.Instantiate(prefab, position, rotation);
            Content.SetNetId(obj, netId);
            CharacterBody body = obj.GetComponent<CharacterBody>();
            if (body && master)
            {
                body.master = master;
                master.body = body;
            }
        }

        static byte[] SpawnFrame(GameObject obj)
        {
            CharacterBody body = obj.GetComponent<CharacterBody>();
            return Frame(Kind.Spawn, w =>
            {
                Vector3 p = obj.transform.position;
                Quaternion r = obj.transform.rotation;
                w.Write(obj.assetId);
                w.WritePackedUInt32(obj.netId);
                foreach (float f in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w })
                {
                    w.Write(f);
                }
                w.WritePackedUInt32(body && body.master ? body.master.gameObject.netId : 0);
            });
        }

        static byte[] Frame(Kind kind, Action<NetworkWriter> write)
        {
            var writer = new NetworkWriter();
            writer.Write((byte)kind);
            write(writer);
            return writer.ToArray();
        }

        internal static void Spawned(GameObject obj)
        {
            if (NetworkServer.active && obj.assetId != null)
            {
                Send(SpawnFrame(obj));
            }
        }

        internal static void Destroyed(GameObject obj)
        {
            if (NetworkServer.active && obj)
            {
                Send(Frame(Kind.Destroy, w => w.WritePackedUInt32(obj.netId)));
            }
        }

        internal static void Stage(string scene)
        {
            if (NetworkServer.active)
            {
                Send(Frame(Kind.Stage, w => w.Write(scene)));
            }
        }

        internal static void Command(NetworkUser sender, string text)
        {
            Send(Frame(Kind.Command, w =>
            {
                w.WritePackedUInt32(sender ? sender.gameObject.netId : 0);
                w.Write(text);
            }));
        }

        internal static void Interact(Interactor interactor, GameObject target)
        {
            Send(Frame(Kind.Interact, w =>
            {
                w.WritePackedUInt32(interactor.gameObject.netId);
                w.WritePackedUInt32(target ? target.netId : 0);
            }));
        }

        // To every peer: a host's joined players, or a joined player's host.
        internal static void Send(byte[] frame)
        {
            foreach (Stream peer in peers.ToArray())
            {
                Write(peer, frame);
            }
        }

        static void Write(Stream to, byte[] frame)
        {
            try
            {
                to.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                to.Write(frame, 0, frame.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                peers.Remove(to);
            }
        }
    }
}
