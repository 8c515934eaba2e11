/*
 * Checks the rules behind the jobs one branch at a time: name resolution, each refusal of a joined
 * player's request, vector and scene parsing, the model fallback, window closing, and each grant,
 * health and HUD setting in isolation. Most tests flip one Plugin setting and compare the outcome
 * with and without it. Network requests are built and sent directly instead of coming from a
 * second process.
 */
using System.Collections.Generic;
using System.Linq;
using HostGame;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace BazaarLoadout.Tests
{
    // The rules, branches and error paths the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void ResolveBody_takes_body_names_in_any_case_and_survivor_names()
        {
            new Play();
            BodyIndex commando = BodyCatalog.FindBodyIndex("CommandoBody");
            Assert.Equal(commando, LoadoutQuery.ResolveBody("CommandoBody"));
            Assert.Equal(commando, LoadoutQuery.ResolveBody("Commando"));
            // Matching trims spaces and ignores case; "capt" shows that part of a name is enough.
            Assert.Equal(commando, LoadoutQuery.ResolveBody(" commandobody "));
            Assert.Equal(BodyCatalog.FindBodyIndex("HunkBody"), LoadoutQuery.ResolveBody("hunk"));
            Assert.Equal(BodyCatalog.FindBodyIndex("CaptainBody"), LoadoutQuery.ResolveBody("capt"));
            Assert.Equal(BodyIndex.None, LoadoutQuery.ResolveBody("nobody"));
            Assert.Equal(BodyIndex.None, LoadoutQuery.ResolveBody(""));
        }

        // Bob is not local to the host: his requests are judged by the unlocks he reported.
        [Fact]
        public void Remote_requests_are_refused_for_each_mismatch_and_lock()
        {
            var play = new Play();
            BodyIndex commando = BodyCatalog.FindBodyIndex("CommandoBody");
            // Sends the request as from the joined player's network id and returns what the host
            // printed.
            string Request(BodyIndex body, params uint[] variants)
            {
                new ApplyRequestMessage(new NetworkInstanceId(2), body, variants, 0).Send(NetworkDestination.Server);
                return play.New();
            }

            // Outside a station scene every request is refused first.
            Assert.Contains("Refused Bob's loadout request: The loadout station isn't available here.", Request(commando, 0, 0, 0, 0));
            play.Run("stage bazaar");
            Assert.Contains("That isn't a playable survivor.", Request(BodyCatalog.FindBodyIndex("BeetleBody"), 0));
            // Three variants, or a variant 2 where the slot has fewer, don't match the host's
            // skills; then the locked survivor and the locked skill are refused, and variant 1 in
            // slot 1 is accepted.
            Assert.Contains("Your skill list doesn't match the host's.", Request(commando, 0, 0, 0));
            Assert.Contains("Your skill list doesn't match the host's.", Request(commando, 0, 2, 0, 0));
            Assert.Contains("Huntress isn't unlocked for you.", Request(BodyCatalog.FindBodyIndex("HuntressBody"), 0, 0));
            Assert.Contains("\"Frag Grenade\" isn't unlocked for you.", Request(commando, 0, 0, 0, 1));
            Assert.Contains("Bob swapped to CommandoBody at the station.", Request(commando, 0, 1, 0, 0));
        }

        [Fact]
        public void A_request_claiming_too_many_slots_is_read_as_at_most_64()
        {
            var play = new Play();
            play.Run("stage bazaar");
            // Both a huge and a negative slot count, followed by 65 packed variants, must end as a
            // skill-list mismatch.
            foreach (int claimed in new[] { int.MaxValue, -5 })
            {
                var writer = new NetworkWriter();
                writer.Write(new NetworkInstanceId(2));
                writer.Write((int)BodyCatalog.FindBodyIndex("CommandoBody"));
                writer.Write(claimed);
                for (int i = 0; i < 65; i++)
                {
                    writer.WritePackedUInt32(0);
                }
                var message = new ApplyRequestMessage();
                message.Deserialize(new NetworkReader(writer.ToArray()));
                message.OnReceived();
                Assert.Contains("Your skill list doesn't match the host's.", play.New());
            }
        }

        [Fact]
        public void Position_must_be_three_numbers_and_only_listed_scenes_get_a_station()
        {
            // Spaces around parts are trimmed; fewer than three parts or a non-number fails.
            Assert.True(Plugin.TryParseVector3(" 1.5, -2 ,3", out Vector3 parsed));
            Assert.Equal("(1.50, -2.00, 3.00)", parsed.ToString());
            Assert.False(Plugin.TryParseVector3("1,2", out _));
            Assert.False(Plugin.TryParseVector3("1,x,3", out _));
            Assert.False(Plugin.TryParseVector3("", out _));

            var play = new Play();
            // Scene names match regardless of case and spacing, and the station leaves the window
            // closed on an unlisted stage.
            Plugin.StationScenes.Value = "moon2, Bazaar";
            Assert.Contains("Station placed", play.Run("stage bazaar"));
            Assert.Contains("Station placed", play.Run("stage moon2"));
            play.Run("bl_ui");
            Assert.DoesNotContain("Station placed", play.Run("stage golemplains"));
            Assert.Contains("station: none", play.Run("status"));
            Assert.False(LoadoutUI.IsOpen);
            Plugin.StationEnabled.Value = false;
            Assert.DoesNotContain("Station placed", play.Run("stage bazaar"));
        }

        [Fact]
        public void A_model_key_that_cannot_load_falls_back_to_the_placeholder()
        {
            var play = new Play();
            Plugin.StationModelKey.Value = "RoR2/Base/Nothing.prefab";
            // An address that doesn't load is logged, and the placeholder cube stands in while
            // outline and light stay on.
            Assert.Contains("Could not load station model 'RoR2/Base/Nothing.prefab'", play.Run("stage bazaar"));
            Assert.Contains("placeholder cube; outline on; light", play.Run("status"));
        }

        [Fact]
        public void Window_closes_on_close_escape_and_a_new_stage_and_notes_a_survivor_without_choices()
        {
            var play = new Play();
            play.Run("bl_ui");
            play.Run("click Survivor_Commando");
            play.Run("click Survivor_HUNK");
            // HUNK has no choices, so the window shows a note instead of rows.
            Assert.Contains("EmptyNote: This survivor has no selectable skills or skins.", play.Run("ui"));
            foreach (string closing in new[] { "click Button_Close", "key Escape", "stage bazaar" })
            {
                Assert.True(LoadoutUI.IsOpen);
                play.Run(closing);
                Assert.False(LoadoutUI.IsOpen);
                play.Run("bl_ui");
            }
        }

        [Fact]
        public void Health_fraction_is_carried_only_when_set()
        {
            var play = new Play();
            play.Run("hurt 55");
            play.Run("bl_body dante");
            // With the fraction carried, 55 damage on Captain's 110 health leaves 0.5, so Dante
            // starts at 70 of 140; with it off, HUNK starts full after 100 damage.
            Assert.Contains("DanteBody at (0.00, 0.00, 0.00), health 70/140", play.Run("status"));
            Plugin.PreserveHealthFraction.Value = false;
            play.Run("hurt 100");
            play.Run("bl_body hunk");
            Assert.Contains("HunkBody at (0.00, 0.00, 0.00), health 120/120", play.Run("status"));
        }

        [Fact]
        public void Only_measured_grants_go_back_and_picked_up_items_stay()
        {
            var play = new Play();
            // Start with Captain's microbot plus 2 given, 3 in all. Calibration takes back the
            // duplicate and then Captain's, so Commando keeps the 2 given. Back to Captain adds 1,
            // and leaving removes it again. With removal off, the grant stays and the count is 3.
            play.Run("give microbots 2");
            play.Run("bl_body commando");
            Assert.Contains("items 2 Defensive Microbots", play.Run("status"));

            play.Run("bl_body captain");
            Assert.Contains("items 3 Defensive Microbots", play.Run("status"));
            play.Run("bl_body commando");
            Assert.Contains("items 2 Defensive Microbots", play.Run("status"));

            Plugin.RemoveBodyGrantedItems.Value = false;
            play.Run("bl_body captain");
            play.Run("bl_body commando");
            Assert.Contains("items 3 Defensive Microbots", play.Run("status"));
        }

        [Fact]
        public void Starting_items_are_learned_by_one_extra_respawn_per_run()
        {
            var play = new Play();
            // Even a skill change calibrates first. Captain's microbot and its duplicate both go,
            // so Commando holds nothing, and later swaps in the run don't calibrate again.
            Assert.Contains("Respawned once as CaptainBody first", play.Run("bl_skill 2 1"));
            play.Run("bl_body commando");
            Assert.Contains("items none", play.Run("status"));
            Assert.DoesNotContain("Respawned once", play.Run("bl_body captain") + play.Run("bl_body hunk"));

            play = new Play();
            Plugin.ReclaimStartingCharacterItems.Value = false;
            // Without reclaim there is no calibration, and Captain's first microbot stays.
            Assert.DoesNotContain("Respawned once", play.Run("bl_body commando"));
            Assert.Contains("items 1 Defensive Microbots", play.Run("status"));
        }

        [Fact]
        public void Kit_comes_back_only_when_set_and_grants_are_logged_only_when_set()
        {
            var play = new Play();
            Plugin.RestoreReclaimedKit.Value = false;
            Plugin.ReportSpawnGrantedItems.Value = false;
            // Neither setting is on: HUNK's grant isn't reported, and its kit isn't restored on
            // its second spawn, leaving no items.
            Assert.DoesNotContain("granted itself", play.Run("bl_body hunk"));
            play.Run("bl_body commando");
            play.Run("bl_body hunk");
            Assert.Contains("HunkBody at (0.00, 0.00, 0.00), health 120/120, skills Matilda, Knife, skin Default, items none", play.Run("status"));
        }

        [Fact]
        public void A_newer_swap_stops_the_delayed_step_of_an_older_one()
        {
            var play = new Play();
            Plugin.ReclaimStartingCharacterItems.Value = false;
            play.Run("bl_body commando");
            // One frame isn't enough for AfterSpawn's two; the Dante swap bumps Generation, so
            // Captain's grant is never reported or attributed and stays: 1 from the run's start
            // plus 1 more makes 2.
            play.Run("bl_body captain", 1);
            Assert.DoesNotContain("CaptainBody granted itself", play.Run("bl_body dante"));
            Assert.DoesNotContain("Took back", play.Run("bl_body commando"));
            Assert.Contains("items 2 Defensive Microbots", play.Run("status"));
        }

        [Fact]
        public void Hosts_hud_widgets_go_only_when_set()
        {
            var play = new Play();
            Plugin.CleanUpCharacterHudElements.Value = false;
            play.Run("bl_body dante");
            play.Seconds(2.5f);
            play.Run("bl_body commando");
            // With cleanup off, Dante's meter survives the swap to Commando.
            Assert.Contains("HUD: HealthBar, SkillIcons, DanteStyleMeter", play.Run("status"));
        }

        // ClientHudCleanup as a joined player's client runs it, on widgets of this machine's HUD.
        [Fact]
        public void Client_hud_cleanup_keeps_widgets_after_a_refusal_and_a_superseded_confirmation()
        {
            var play = new Play();
            Transform hud = HUD.readOnlyInstanceList[0].mainContainer.transform;
            GameObject Widget(string name)
            {
                var widget = new GameObject(name);
                widget.transform.SetParent(hud, false);
                return widget;
            }

            // A confirmed request followed by a new widget; 2.5 s later, First belongs to the
            // current body.
            ClientHudCleanup.OnRequestSent();
            ClientHudCleanup.OnSwapConfirmed();
            GameObject first = Widget("First");
            play.Seconds(2.5f);

            // A refusal ends the request, so the confirmation after it removes nothing, and First
            // survives.
            ClientHudCleanup.OnRequestSent();
            ClientHudCleanup.OnSwapRefused();
            ClientHudCleanup.OnSwapConfirmed();
            play.Frames(2);
            Assert.True(first);

            // Two confirmed requests 30 frames apart, with Second appearing between them and Third
            // after the second; by the end of the wait First has been removed.
            ClientHudCleanup.OnRequestSent();
            ClientHudCleanup.OnSwapConfirmed();
            GameObject second = Widget("Second");
            play.Frames(30);
            ClientHudCleanup.OnRequestSent();
            ClientHudCleanup.OnSwapConfirmed();
            GameObject third = Widget("Third");
            play.Seconds(2.5f);
            Assert.False(first);

            // This confirmation removes only Third: Second appeared under a confirmation that a
            // newer one replaced before its wait ended, so it was never attributed.
            ClientHudCleanup.OnRequestSent();
            ClientHudCleanup.OnSwapConfirmed();
            play.Frames(2);
            Assert.True(second);
            Assert.False(third);
        }
    }
}
