/*
 * Drives the mod the way a player does: console lines, clicks, hovers and keys go into an
 * in-process game through Play, and each test checks the text printed back. Tests with a joined
 * player start the host in its own process through Host. They wait with Until or Saw, because
 * answers cross between processes instead of arriving within a set number of frames.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn;
using Xunit;

namespace BazaarLoadout.Tests
{
    // One test a job of shared/jobs.md, started where a player starts it.
    public class JobTests
    {
        [Fact]
        public void Load_writes_every_setting_and_an_edit_holds_at_the_next_start()
        {
            var play = new Play();
            Assert.Contains("[Info   : BazaarLoadout] BazaarLoadout 0.4.0 loaded.", play.New());
            string config = play.Config;
            // The count of default-value lines is the count of settings, 17.
            Assert.Equal(17, Regex.Matches(config, "# Default value: ").Count);
            Assert.Contains("## Spawn the loadout station. Turn this off to use the console commands only.\n# Setting type: Boolean\n# Default value: true\nEnabled = true", config);

            // The edit goes into the saved file in the same folder, so the second Play reads it
            // and auto-places the station 10 units ahead instead of 6.
            File.WriteAllText(Path.Combine(play.Folder, "BepInEx", "config", "com.brisavo.BazaarLoadout.cfg"), config.Replace("AutoPlaceDistance = 6", "AutoPlaceDistance = 10"));
            play = new Play(folder: play.Folder);
            Assert.Contains("Station placed at (0.00, 0.50, 10.00)", play.Run("stage bazaar"));
        }

        [Fact]
        public void Station_stands_in_front_on_the_floor_or_where_set_with_its_visual()
        {
            var play = new Play();
            play.Run("stage bazaar");
            // By default the station stands 6 units ahead and 0.5 up, facing 180 degrees, with the
            // duplicator model, an outline and a light.
            Assert.Contains("station: at (0.00, 0.50, 6.00), facing 180 deg; model DuplicatorBase + DuplicatorTray; outline on; light ", play.Run("status"));

            // Set values replace auto-placing: the given position and a 90 degree yaw, the
            // placeholder cube when there's no model key, and neither outline nor light with Glow
            // off.
            Plugin.StationPosition.Value = "3,0,4";
            Plugin.StationYaw.Value = 90f;
            Plugin.StationModelKey.Value = "";
            Plugin.StationGlow.Value = false;
            play.Run("stage bazaar");
            Assert.Contains("station: at (3.00, 0.00, 4.00), facing 90 deg; placeholder cube; outline off; light none", play.Run("status"));
        }

        [Fact]
        public void Use_opens_the_window_only_within_reach()
        {
            var play = new Play();
            play.Run("stage bazaar");
            // The auto-placed station is 6 units away, out of reach, so use opens nothing.
            play.Run("use");
            Assert.False(LoadoutUI.IsOpen);

            // Once moved to the player's feet, the station is within reach.
            play.Run("bl_station_here");
            Assert.Contains("Alex: Change loadout", play.Run("use"));
            Assert.True(LoadoutUI.IsOpen);
        }

        [Fact]
        public void Window_shows_saves_and_applies_the_hosts_choices()
        {
            var play = new Play();
            play.Run("bl_ui");
            string ui = play.Run("ui");
            // An asterisk marks the current character, and locked survivors stay hidden until the
            // header toggle shows them, marked locked.
            Assert.Contains("Survivor_Captain: Captain *", ui);
            Assert.DoesNotContain("Huntress", ui);
            play.Run("click SurvivorHeader/Toggle");
            Assert.Contains("Survivor_Huntress: Huntress (locked)", play.Run("ui"));

            play.Run("click Survivor_Commando");
            play.Run("click Row_Secondary/Choice_1");
            // Hovering the second skin puts its name in the status line without choosing it; the
            // asterisk stays on the clicked secondary.
            play.Run("hover Row_Skin/Choice_1");
            ui = play.Run("ui");
            Assert.Contains("Row_Secondary: Choice_0 Phase Round, Choice_1 Phase Blast *", ui);
            Assert.DoesNotContain("Row_Primary", ui);
            Assert.Contains("status: Marine", ui);

            // Applying a locked survivor keeps the window open with the refusal; applying an
            // unlocked one closes it, and the new body has the chosen secondary.
            play.Run("click Survivor_Huntress");
            play.Run("click Button_Apply");
            Assert.Contains("status: Huntress isn't unlocked for you.", play.Run("ui"));

            play.Run("click Survivor_Commando");
            play.Run("click Button_Apply");
            Assert.False(LoadoutUI.IsOpen);
            Assert.Contains("Alex (you): CommandoBody at (0.00, 0.00, 0.00), health 110/110, skills Double Tap, Phase Blast,", play.Run("status"));
        }

        [Fact]
        public void Joined_player_uses_the_station_and_the_host_decides()
        {
            using (var host = new Host())
            {
                Play play = Join(host);
                play.Run("use");
                Assert.True(play.Until(() => LoadoutUI.IsOpen));
                string ui = play.Run("ui");
                Assert.Contains("Survivor_Huntress: Huntress", ui);
                // For a joined player the locked-survivors toggle is marked host only, and
                // clicking it leaves the host's setting off.
                Assert.Contains("[ ] Show locked characters (host only)", ui);
                play.Run("click SurvivorHeader/Toggle");
                Assert.False(Plugin.ShowLockedSurvivors.Value);

                play.Run("click Survivor_Huntress");
                play.Run("click Button_Apply");
                // A refusal reaches the joined player twice, in its log and in the window's status
                // line.
                Assert.True(play.Saw("[Info   : BazaarLoadout] Huntress isn't unlocked for you."));
                Assert.Contains("status: Huntress isn't unlocked for you.", play.Run("ui"));

                play.Run("click Survivor_Dante");
                play.Run("click Button_Apply");
                Assert.True(play.Until(() => !LoadoutUI.IsOpen));
                // The run's first swap calibrates on the joined player's starting CommandoBody,
                // and the host logs the swap.
                Assert.Contains("Respawned once as CommandoBody first", play.New());
                Assert.True(host.Saw("Bob swapped to DanteBody at the station."));

                play.Run("use");
                Assert.True(play.Until(() => LoadoutUI.IsOpen));
                // With the host gone, nothing answers the request; after 8.5 seconds of frames the
                // window says so.
                host.Dispose();
                play.Run("click Button_Apply");
                play.Seconds(8.5f);
                Assert.Contains("status: No answer from the host. Everyone needs the same version of BazaarLoadout.", play.Run("ui"));
            }
        }

        [Fact]
        public void BlBody_swaps_by_name_and_refuses_what_the_rules_refuse()
        {
            var play = new Play();
            // The refusals come for no argument, an unknown name, a non-survivor and a locked
            // survivor; a free survivor swaps, and AllowNonSurvivorBodies lets the non-survivor
            // through.
            Assert.Contains("Usage: bl_body <bodyName|survivorName>", play.Run("bl_body"));
            Assert.Contains("Unknown survivor 'nobody'. Try bl_list.", play.Run("bl_body nobody"));
            Assert.Contains("BeetleBody isn't a playable survivor.", play.Run("bl_body beetle"));
            Assert.Contains("Huntress isn't unlocked for you.", play.Run("bl_body huntress"));
            Assert.Contains("Now playing DanteBody.", play.Run("bl_body dante"));
            Assert.Contains("Alex (you): DanteBody", play.Run("status"));

            Plugin.AllowNonSurvivorBodies.Value = true;
            Assert.Contains("Now playing BeetleBody.", play.Run("bl_body BeetleBody"));
        }

        [Fact]
        public void BlSkill_changes_one_slot_and_refuses_what_is_not_there()
        {
            var play = new Play();
            // The host starts as CaptainBody, whose slot 2 is Utility with variants 0 and 1.
            // Variant 2 is out of range, slot 9 doesn't exist, and a non-number fails in argument
            // parsing.
            Assert.Contains("Utility -> Diablo Strike", play.Run("bl_skill 2 1"));
            Assert.Contains("skills Vulcan Shotgun, Power Tazer, Diablo Strike,", play.Run("status"));
            Assert.Contains("Utility has no variant 2. Try bl_skills.", play.Run("bl_skill 2 2"));
            Assert.Contains("CaptainBody has no skill slot 9. Try bl_skills.", play.Run("bl_skill 9 0"));
            Assert.Contains("bl_skill: Argument 1 must be a whole number", play.Run("bl_skill 2 x"));
        }

        [Fact]
        public void BlSkin_changes_the_skin_and_refuses_a_locked_or_missing_one()
        {
            var play = new Play();
            play.Run("bl_body commando");
            // Skin 1 is free, skin 2 is locked, and 7 is past the end of CommandoBody's list.
            Assert.Contains("Skin -> Marine", play.Run("bl_skin 1"));
            Assert.Contains("skin Marine", play.Run("status"));
            Assert.Contains("\"Hornet\" isn't unlocked for you.", play.Run("bl_skin 2"));
            Assert.Contains("CommandoBody has no skin 7. Try bl_skins.", play.Run("bl_skin 7"));
        }

        [Fact]
        public void Listings_show_survivors_skills_and_skins()
        {
            var play = new Play();
            Assert.Contains("5 survivors:\n  CommandoBody                 Commando\n  HuntressBody                 Huntress", play.Run("bl_list"));
            play.Run("bl_body dante");
            string skills = play.Run("bl_skills");
            Assert.Contains("slot 0 (Primary):\n    * 0  Rebellion\n      1  Cerberus", skills);
            // DanteBody's slot 4 is listed but marked hidden and character-controlled; an asterisk
            // marks each current choice.
            Assert.Contains("slot 4 (Extra4)  [hidden - character-controlled]:", skills);
            Assert.Contains("DanteBody skins:\n  * 0  Default", play.Run("bl_skins"));
        }

        [Fact]
        public void BlUi_opens_and_closes_the_window()
        {
            var play = new Play();
            play.Run("bl_ui");
            Assert.True(LoadoutUI.IsOpen);
            play.Run("bl_ui");
            Assert.False(LoadoutUI.IsOpen);
        }

        [Fact]
        public void Station_here_is_saved_and_clear_goes_back_to_auto_placing()
        {
            var play = new Play();
            play.Run("stage bazaar");
            // The player's position and yaw are written into the config; clear empties Position,
            // and the next stage auto-places again, 6 units ahead.
            Assert.Contains("Station moved to 0,0,0 (yaw 180) and saved to config.", play.Run("bl_station_here"));
            Assert.Contains("Position = 0,0,0\n", play.Config);
            Assert.Contains("Yaw = 180\n", play.Config);

            play.Run("bl_station_clear");
            Assert.Contains("Position = \n", play.Config);
            Assert.Contains("Station placed at (0.00, 0.50, 6.00)", play.Run("stage bazaar"));
        }

        [Fact]
        public void Console_commands_are_the_hosts_only()
        {
            using (var host = new Host())
            {
                var play = new Play(join: true, port: host.Port);
                // On a joined machine the listing is refused, and a bl_body sent to the host is
                // ignored and logged there.
                Assert.Contains("BazaarLoadout console commands are host-only. Use the station in the Bazaar instead.", play.Run("bl_list"));
                play.Run("bl_body dante");
                Assert.True(host.Saw("Ignored bl_body from Bob: console commands are host-only."));
            }
        }

        [Fact]
        public void Swaps_carry_health_take_back_grants_and_clean_the_hud()
        {
            var play = new Play();
            // Captain holds 2 syringes and has lost half its health. The first swap calibrates and
            // takes back Captain's microbot, HUNK grants 2 ammo and a herb, and the fraction gives
            // 60 of 120.
            play.Run("give syringe 2");
            play.Run("hurt 55");
            string swap = play.Run("bl_body hunk");
            Assert.Contains("Respawned once as CaptainBody first", swap);
            Assert.Contains("Took back 1 Defensive Microbots, which CaptainBody gave itself.", swap);
            Assert.Contains("HunkBody granted itself 2 Handgun Ammo, 1 Green Herb.", swap);
            Assert.Contains("HunkBody at (0.00, 0.00, 0.00), health 60/120, skills Matilda, Knife, skin Default, items 2 Soldier's Syringe, 2 Handgun Ammo, 1 Green Herb", play.Run("status"));

            // Leaving HUNK takes back its grants and stores them as its kit; 2.5 s, past the 2 s
            // wait, lets Dante's style meter be attributed to DanteBody.
            Assert.Contains("Took back 2 Handgun Ammo, 1 Green Herb, which HunkBody gave itself.", play.Run("bl_body dante"));
            play.Seconds(2.5f);
            Assert.Contains("HUD: HealthBar, SkillIcons, DanteStyleMeter", play.Run("status"));
            // HUNK grants nothing on a second spawn, so its kit comes back, and the swap destroys
            // Dante's meter.
            Assert.Contains("Handed HunkBody its kit back: 2 Handgun Ammo, 1 Green Herb.", play.Run("bl_body hunk"));
            string status = play.Run("status");
            Assert.Contains("items 2 Soldier's Syringe, 2 Handgun Ammo, 1 Green Herb", status);
            Assert.Contains("HUD: HealthBar, SkillIcons\n", status);
        }

        [Fact]
        public void Joined_players_hud_loses_what_their_old_body_left()
        {
            using (var host = new Host())
            {
                Play play = Join(host);
                Apply(play, "Survivor_Dante");
                Assert.True(play.Until(() => Game.Objects.Any(o => o.name == "DanteStyleMeter")));
                // Waits past the client's attribute delay so the meter counts as Dante's; three
                // frames after the Commando swap it must be gone.
                play.Seconds(2.5f);
                Apply(play, "Survivor_Commando");
                play.Frames(3);
                Assert.DoesNotContain(Game.Objects, o => o.name == "DanteStyleMeter");
            }
        }

        // Bob joins a host that has put the station at Alex's feet.
        static Play Join(Host host)
        {
            host.Type("stage bazaar");
            host.Type("bl_station_here");
            Assert.True(host.Saw("Station moved"));
            var play = new Play(join: true, port: host.Port);
            // The station's visual appearing on the joined machine shows the station has reached
            // it.
            Assert.True(play.Until(() => Game.Objects.Any(o => o.name == "StationVisual")));
            return play;
        }

        static void Apply(Play play, string survivor)
        {
            play.Run("use");
            Assert.True(play.Until(() => LoadoutUI.IsOpen));
            play.Run("click " + survivor);
            play.Run("click Button_Apply");
            Assert.True(play.Until(() => !LoadoutUI.IsOpen));
        }
    }
}
