/*
 * Builds identical content on the host and a joined machine. It registers item, skill, body, skin
 * and survivor defs, each name token with its English text, then the station's borrowed duplicator
 * model, two floors and two players. It then opens or joins the network link and adds the mod's
 * Plugin. Only the host respawns both players and starts the first stage. Program then runs a
 * frame loop at about 60 frames a second, passing typed lines to Lines.Run between frames, while
 * SpawnGrant and StyleMeter act in each spawned body's Start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BazaarLoadout;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;

namespace HostGame
{
    // The game's part, on the stand-in: content, two players, the floor, the mod added as BepInEx
    // adds it, and a first stage. A host and a joined player build the same world with the same
    // network ids; only their own player is local to each.
    internal static class World
    {
        internal static NetworkUser[] Players;
        internal static NetworkUser Local;
        internal static readonly Dictionary<string, ItemIndex> Items = new Dictionary<string, ItemIndex>(StringComparer.OrdinalIgnoreCase);

        internal static void Start(bool join, string folder, int port)
        {
            Game.Reset();
            // Folder must be set before the Plugin is added, because BaseUnityPlugin puts its
            // config file under Game.Folder.
            Game.Folder = folder;
            Items.Clear();

            ItemIndex syringe = Item("Syringe", "Soldier's Syringe");
            ItemIndex microbots = Item("Microbots", "Defensive Microbots");
            ItemIndex ammo = Item("Ammo", "Handgun Ammo");
            ItemIndex herb = Item("Herb", "Green Herb");
            var huntressUnlock = new UnlockableDef { name = "Characters.Huntress" };
            var grenadeUnlock = new UnlockableDef { name = "Skills.Commando.FragGrenade" };
            var hornetUnlock = new UnlockableDef { name = "Skins.Commando.Hornet" };

            SkillFamily special = Family("Suppressive Fire", "Frag Grenade");
            // The second variant, Frag Grenade, needs grenadeUnlock. Alex both holds and reports
            // it; Bob has neither.
            special.variants[1].unlockableDef = grenadeUnlock;
            BodyIndex commando = Body("CommandoBody", 110f, new[] { Family("Double Tap"), Family("Phase Round", "Phase Blast"),
                Family("Tactical Dive", "Tactical Slide"), special }, "Default", "Marine", "Hornet");
            // Skin index 2 is Hornet, the third skin name passed to Body; Bob's profile and his
            // report both hold hornetUnlock.
            SkinCatalog.GetBodySkinDef(commando, 2).unlockableDef = hornetUnlock;
            Survivor(commando, "Commando", null);
            // Huntress needs huntressUnlock, which Bob's profile has but his reported unlockables
            // lack.
            Survivor(Body("HuntressBody", 90f, new[] { Family("Strafe", "Flurry"), Family("Laser Glaive") }, "Default"), "Huntress", huntressUnlock);
            BodyIndex captain = Body("CaptainBody", 110f, new[] { Family("Vulcan Shotgun"), Family("Power Tazer"),
                Family("Orbital Probes", "Diablo Strike") }, "Default");
            // Captain gets one Microbots at every spawn; HUNK gets two Ammo and one Herb, once per
            // run for each master.
            Grant(captain, false, microbots, 1);
            Survivor(captain, "Captain", null);
            BodyIndex hunk = Body("HunkBody", 120f, new[] { Family("Matilda"), Family("Knife") }, "Default");
            Grant(hunk, true, ammo, 2, herb, 1);
            Survivor(hunk, "HUNK", null);
            BodyIndex dante = Body("DanteBody", 140f, new[] { Family("Rebellion", "Cerberus"), Family("Ebony & Ivory"),
                Family("Stinger"), Family("Devil Trigger"), Family("Trickster", "Swordmaster") }, "Default");
            GameObject dantePrefab = BodyCatalog.GetBodyPrefab(dante);
            // Index 4 is the fifth family, Trickster/Swordmaster, hidden from loadout selection.
            // Body gives the SkillLocator only the first four slots, so this one has no locator
            // role either.
            dantePrefab.GetComponents<GenericSkill>()[4].hideInLoadoutSelect = true;
            dantePrefab.AddComponent<StyleMeter>();
            Survivor(dante, "Dante", null);
            // A body with no SurvivorDef: it exists in the catalog but is not listed as a
            // survivor.
            Body("BeetleBody", 80f, new[] { Family("Beetle Bite") });

            // The station borrows this model.
            GameObject duplicator = Content.Prefab("Duplicator");
            // mdlDuplicator becomes the model transform, holding one MeshRenderer part and one
            // SkinnedMeshRenderer part; the prefab is registered under its asset path.
            GameObject model = Part("mdlDuplicator", duplicator.transform);
            Part("DuplicatorBase", model.transform).AddComponent<MeshRenderer>();
            Part("DuplicatorTray", model.transform).AddComponent<SkinnedMeshRenderer>();
            duplicator.AddComponent<ModelLocator>().modelTransform = model.transform;
            Content.AddAsset("RoR2/Base/Duplicator/Duplicator.prefab", duplicator);

            // The ground, and a raised shop floor ahead of the players.
            Ground("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            // The shop floor spans x -10 to 10 and z 3 to 21, with its top at y 0.5; the main
            // floor's top is at y 0.
            Ground("ShopFloor", new Vector3(0f, 0f, 12f), new Vector3(20f, 1f, 18f));

            Players = new[]
            {
                Player(1, "Alex", captain, !join, new[] { grenadeUnlock }, new[] { grenadeUnlock }),
                // Bob's own profile has Huntress; the unlockables his NetworkUser reports to the
                // host, which the host goes by, do not.
                Player(2, "Bob", commando, join, new[] { huntressUnlock, hornetUnlock }, new[] { hornetUnlock })
            };
            // Local is Bob on a joiner and Alex on the host. The net ids, 1 and 2 for users and 3
            // and 4 for masters, are the same on both machines.
            Local = Players[join ? 1 : 0];

            if (!join)
            {
                Link.Host(port);
            }
            else if (!Link.Join(port))
            {
                Say($"No host answered on port {port}; playing unconnected.");
            }
            // The Plugin is added on both machines after the link is set up, and on a joiner even
            // when the join failed.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            if (join)
            {
                return;
            }

            foreach (NetworkUser user in Players)
            {
                // Spawns the players side by side: net id 1 at x 0 and net id 2 at x 2.
                user.master.Respawn(new Vector3(2f * (user.netId.Value - 1), 0f, 0f), Quaternion.identity);
            }
            Game.StartStage("blackbeach");
        }

        static ItemIndex Item(string name, string english)
        {
            Content.AddText("ITEM_" + name.ToUpperInvariant() + "_NAME", english);
            // The token is ITEM_<NAME>_NAME in upper case, e.g. ITEM_AMMO_NAME, and the index is
            // kept under the short name, which hurt and give look up.
            return Items[name] = Content.AddItem(new ItemDef { name = name, nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME" });
        }

        static SkillFamily Family(params string[] skills)
        {
            // One variant per name, and Body makes the first the default. Tokens swap spaces for
            // underscores, e.g. SKILL_TACTICAL_DIVE_NAME, and each icon sprite takes the skill's
            // name.
            var family = new SkillFamily { variants = new SkillFamily.Variant[skills.Length] };
            for (int i = 0; i < skills.Length; i++)
            {
                string token = "SKILL_" + skills[i].ToUpperInvariant().Replace(' ', '_') + "_NAME";
                Content.AddText(token, skills[i]);
                family.variants[i].skillDef = new SkillDef { name = skills[i], skillName = skills[i], skillNameToken = token, icon = new Sprite { name = skills[i] } };
            }
            return family;
        }

        static BodyIndex Body(string name, float health, SkillFamily[] slots, params string[] skins)
        {
            GameObject prefab = Content.Prefab(name);
            prefab.AddComponent<CharacterBody>();
            HealthComponent healthComponent = prefab.AddComponent<HealthComponent>();
            healthComponent.health = healthComponent.fullHealth = health;
            prefab.AddComponent<Interactor>();
            SkillLocator locator = prefab.AddComponent<SkillLocator>();
            // One GenericSkill per family, in order. The locator takes the first four as primary
            // to special; a body with fewer leaves the rest null.
            GenericSkill[] skills = slots.Select(family => prefab.AddComponent<GenericSkill>()).ToArray();
            for (int i = 0; i < slots.Length; i++)
            {
                skills[i].skillFamily = slots[i];
                skills[i].skillDef = slots[i].variants[0].skillDef;
            }
            locator.primary = skills.ElementAtOrDefault(0);
            locator.secondary = skills.ElementAtOrDefault(1);
            locator.utility = skills.ElementAtOrDefault(2);
            locator.special = skills.ElementAtOrDefault(3);

            BodyIndex body = Content.AddBody(prefab);
            // Skins are added in the order given, which fixes their skin indices: Default 0,
            // Marine 1, Hornet 2.
            foreach (string skin in skins)
            {
                string token = name.ToUpperInvariant() + "_SKIN_" + skin.ToUpperInvariant() + "_NAME";
                Content.AddText(token, skin);
                Content.AddSkin(body, new SkinDef { name = skin, nameToken = token, icon = new Sprite { name = skin } });
            }
            return body;
        }

        static void Survivor(BodyIndex body, string name, UnlockableDef unlockable)
        {
            string token = name.ToUpperInvariant() + "_BODY_NAME";
            Content.AddText(token, name);
            Content.AddSurvivor(new SurvivorDef { name = name, bodyPrefab = BodyCatalog.GetBodyPrefab(body), displayNameToken = token, cachedName = name, unlockableDef = unlockable });
        }

        // Items and counts in pairs.
        static void Grant(BodyIndex body, bool oncePerRun, params object[] pairs)
        {
            SpawnGrant grant = BodyCatalog.GetBodyPrefab(body).AddComponent<SpawnGrant>();
            grant.oncePerRun = oncePerRun;
            // Even positions are items and odd positions counts; each pair must be a boxed
            // ItemIndex then a boxed int for Cast to succeed.
            grant.items = pairs.Where((item, i) => i % 2 == 0).Cast<ItemIndex>().ToArray();
            grant.counts = pairs.Where((count, i) => i % 2 == 1).Cast<int>().ToArray();
        }

        static GameObject Part(string name, Transform parent)
        {
            GameObject part = Content.Prefab(name);
            part.transform.SetParent(parent, false);
            return part;
        }

        static void Ground(string name, Vector3 center, Vector3 size)
        {
            // Ground is placed on the world layer at the root with only a BoxCollider, which Use
            // also reads as a box.
            var ground = new GameObject(name) { layer = LayerIndex.world.intVal };
            ground.transform.localPosition = center;
            ground.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// The master's net id is the user's plus 2, so users 1 and 2 get masters 3 and 4 and no
        /// ids collide. Only the local player gets a profile, a LocalUser and a HUD; a remote
        /// player returns right after its master is made.
        /// </summary>
        static NetworkUser Player(uint netId, string name, BodyIndex body, bool local, UnlockableDef[] profileUnlocks, UnlockableDef[] reported)
        {
            var userObject = new GameObject("NetworkUser " + name);
            Content.SetNetId(userObject, netId);
            NetworkUser user = userObject.AddComponent<NetworkUser>();
            user.userName = name;
            user.bodyIndexPreference = body;
            // reported is what this NetworkUser carries for the host to read; profileUnlocks go
            // only into the local profile.
            user.unlockables.AddRange(reported);

            var masterObject = new GameObject(name + "Master");
            Content.SetNetId(masterObject, netId + 2);
            user.master = masterObject.AddComponent<CharacterMaster>();
            user.master.bodyPrefab = BodyCatalog.GetBodyPrefab(body);
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            if (!local)
            {
                return user;
            }

            var profile = new UserProfile();
            foreach (UnlockableDef unlockable in profileUnlocks)
            {
                Content.Unlock(profile, unlockable);
            }
            user.localUser = new LocalUser { userProfile = profile };
            Content.AddLocalUser(user.localUser);

            HUD hud = new GameObject("HUD").AddComponent<HUD>();
            hud.targetMaster = user.master;
            hud.mainContainer = new GameObject("MainContainer");
            hud.mainContainer.transform.SetParent(hud.transform, false);
            // The HUD starts with two children, HealthBar and SkillIcons, which Status lists.
            new GameObject("HealthBar").transform.SetParent(hud.mainContainer.transform, false);
            new GameObject("SkillIcons").transform.SetParent(hud.mainContainer.transform, false);
            return user;
        }

        internal static void Say(string text)
        {
            System.Console.WriteLine(text);
        }
    }

    // Captain hands itself its items at every spawn; HUNK its kit, once per run for each master.
    internal class SpawnGrant : MonoBehaviour
    {
        /// <summary>
        /// Shared by every SpawnGrant and keyed by master, so the once-per-run check holds across
        /// respawns and across bodies.
        /// </summary>
        static readonly HashSet<CharacterMaster> provisioned = new HashSet<CharacterMaster>();

        public bool oncePerRun;
        public ItemIndex[] items;
        public int[] counts;

        void Start()
        {
            CharacterMaster master = GetComponent<CharacterBody>().master;
            // Runs only on the host. HashSet.Add returns false for a master already seen, which
            // blocks a second once-per-run grant. items and counts are paired by index.
            if (!NetworkServer.active || !master || (oncePerRun && !provisioned.Add(master)))
            {
                return;
            }
            for (int i = 0; i < items.Length; i++)
            {
                master.inventory.GiveItem(items[i], counts[i]);
            }
        }
    }

    // Dante adds a widget to its player's HUD at every spawn, and never takes it down.
    internal class StyleMeter : MonoBehaviour
    {
        void Start()
        {
            CharacterMaster master = GetComponent<CharacterBody>().master;
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                // Every HUD that follows this body's master gets a new DanteStyleMeter child, so
                // each respawn adds one more.
                if (hud.targetMaster == master)
                {
                    new GameObject("DanteStyleMeter").transform.SetParent(hud.mainContainer.transform, false);
                }
            }
        }
    }

    /// <summary>
    /// Parses host or join, builds the world, then advances the game frame by frame at about 60 per
    /// second while a background thread queues console lines in a BlockingCollection.
    /// </summary>
    internal static class Program
    {
        // Frames between two typed lines, so what a line started has begun before the next.
        const int FramesPerLine = 5;

        // HostGame host|join [folder]; the port is HOSTGAME_PORT, 7777 when unset.
        static void Main(string[] args)
        {
            bool join = args.Length > 0 && args[0] == "join";
            if (!join && (args.Length == 0 || args[0] != "host"))
            {
                World.Say("Usage: HostGame host|join [game folder]");
                return;
            }
            // An unset or non-numeric HOSTGAME_PORT falls back to 7777.
            int port = int.TryParse(Environment.GetEnvironmentVariable("HOSTGAME_PORT"), out int set) ? set : 7777;
            // The folder argument is made absolute and defaults to the working directory.
            World.Start(join, Path.GetFullPath(args.Length > 1 ? args[1] : "."), port);

            var typed = new BlockingCollection<string>();
            new Thread(() =>
            {
                // ReadLine returns null at end of input, which completes the collection; the loop
                // ends once the remaining lines have been taken.
                for (string line; (line = System.Console.ReadLine()) != null;)
                {
                    typed.Add(line);
                }
                typed.CompleteAdding();
            }) { IsBackground = true }.Start();

            Stopwatch clock = Stopwatch.StartNew();
            for (long frame = 1, next = 0; !typed.IsCompleted; frame++)
            {
                Game.Frame();
                // Runs at most one line per frame, and after a line none until FramesPerLine
                // frames have passed: a line run at frame 10 blocks the next until frame 15.
                // TryTake does not wait, so frames keep advancing with no input.
                if (frame >= next && typed.TryTake(out string line))
                {
                    if (!Lines.Run(line))
                    {
                        return;
                    }
                    next = frame + FramesPerLine;
                }
                // Frame N is due at N*1000/60 ms after start, so frame 60 aims for 1000 ms. A late
                // frame gives a negative wait, clamped to 0, so the loop catches up without
                // sleeping.
                int wait = (int)(frame * 1000 / 60 - clock.ElapsedMilliseconds);
                Thread.Sleep(Math.Max(wait, 0));
            }
        }
    }
}
