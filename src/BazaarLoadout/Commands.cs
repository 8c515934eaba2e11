/*
 * Host console commands change a player's survivor, skills and skin mid-run, list the choices, and
 * place the loadout station. Each handler first passes HostOnly, then picks its target with
 * ResolveUser, checks its arguments, and hands the work to SwapService, LoadoutUI, LoadoutQuery or
 * StationSpawner. Results and errors go to the Unity log through Print, not back to a particular
 * client. After a successful body or skill change, PrintNotice echoes whatever SwapService left in
 * LastNotice.
 */
using System.Collections.Generic;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarLoadout
{
    internal static class Commands
    {
        /// <summary>
        /// The argument goes through LoadoutQuery.ResolveBody, so a body name, a name without its
        /// Body suffix, or part of a survivor's display name all work. The swap itself and its
        /// error text come from SwapService.SetBody.
        /// </summary>
        [ConCommand(commandName = "bl_body", flags = ConVarFlags.ExecuteOnServer, helpText = "Change your survivor mid-run. Usage: bl_body <name>")]
        private static void CCBody(ConCommandArgs args)
        {
            if (!HostOnly(args, "bl_body"))
            {
                return;
            }

            NetworkUser user = ResolveUser(args);
            if (!user)
            {
                Print("No player to act on.");
                return;
            }

            if (args.Count < 1)
            {
                Print("Usage: bl_body <bodyName|survivorName>   (see bl_list)");
                return;
            }

            string query = args.GetArgString(0);
            BodyIndex bodyIndex = LoadoutQuery.ResolveBody(query);
            if (bodyIndex == BodyIndex.None)
            {
                Print("Unknown survivor '" + query + "'. Try bl_list.");
                return;
            }

            // SetBody reports failure through the out string. On success the printed name is read
            // back from the catalog by index rather than echoing the query.
            if (SwapService.SetBody(user, bodyIndex, out string error))
            {
                Print("Now playing " + BodyCatalog.GetBodyName(bodyIndex) + ".");
                PrintNotice();
            }
            else
            {
                Print(error);
            }
        }

        /// <summary>
        /// Slot and variant are positions, as bl_skills prints them: slot indexes the body's
        /// GenericSkill components and variant indexes that slot's SkillFamily variants.
        /// </summary>
        [ConCommand(commandName = "bl_skill", flags = ConVarFlags.ExecuteOnServer, helpText = "Change one skill slot. Usage: bl_skill <slot> <variant>")]
        private static void CCSkill(ConCommandArgs args)
        {
            if (!HostOnly(args, "bl_skill"))
            {
                return;
            }

            NetworkUser user = ResolveUser(args);
            if (!user)
            {
                Print("No player to act on.");
                return;
            }

            if (args.Count < 2)
            {
                Print("Usage: bl_skill <slot> <variant>   (see bl_skills)");
                return;
            }

            int slot = args.GetArgInt(0);
            uint variant = args.GetArgUInt(1);

            if (SwapService.SetSkill(user, slot, variant, out string error))
            {
                BodyIndex body = CurrentBodyIndex(user);
                Print($"{LoadoutQuery.GetSlotLabel(body, slot)} -> {LoadoutQuery.GetVariantName(body, slot, (int)variant)}");
                PrintNotice();
            }
            else
            {
                Print(error);
            }
        }

        [ConCommand(commandName = "bl_ui", flags = ConVarFlags.ExecuteOnServer, helpText = "Open the loadout station UI without walking to the station.")]
        private static void CCUI(ConCommandArgs args)
        {
            if (!HostOnly(args, "bl_ui"))
            {
                return;
            }

            NetworkUser user = ResolveUser(args);
            if (!user)
            {
                Print("No player to act on.");
                return;
            }

            // The resolved user goes straight to LoadoutUI.Toggle, with no station interaction
            // involved.
            LoadoutUI.Toggle(user);
        }

        [ConCommand(commandName = "bl_skin", flags = ConVarFlags.ExecuteOnServer, helpText = "Change your skin. Usage: bl_skin <index>")]
        private static void CCSkin(ConCommandArgs args)
        {
            if (!HostOnly(args, "bl_skin"))
            {
                return;
            }

            NetworkUser user = ResolveUser(args);
            if (!user)
            {
                Print("No player to act on.");
                return;
            }

            if (args.Count < 1)
            {
                Print("Usage: bl_skin <index>   (see bl_skins)");
                return;
            }

            // The skin index is a position in SkinCatalog's list for the current body, as listed
            // by bl_skins. Unlike bl_body and bl_skill, a successful change prints no SwapService
            // notice.
            uint skinIndex = args.GetArgUInt(0);
            if (SwapService.SetSkin(user, skinIndex, out string error))
            {
                BodyIndex body = CurrentBodyIndex(user);
                Print("Skin -> " + LoadoutQuery.GetSkinName(body, (int)skinIndex));
            }
            else
            {
                Print(error);
            }
        }

        /// <summary>
        /// This command is flagged ConVarFlags.None rather than ExecuteOnServer. It still goes
        /// through HostOnly, so it only prints where a server is active.
        /// </summary>
        [ConCommand(commandName = "bl_list", flags = ConVarFlags.None, helpText = "List every survivor you can swap into.")]
        private static void CCList(ConCommandArgs args)
        {
            if (!HostOnly(args, "bl_list"))
            {
                return;
            }

            List<SurvivorDef> survivors = LoadoutQuery.GetSurvivors();
            StringBuilder sb = new StringBuilder($"{survivors.Count} survivors:\n");
            foreach (SurvivorDef def in survivors)
            {
                BodyIndex bodyIndex = LoadoutQuery.GetBodyIndex(def);
                // -28 left-aligns the body name in a 28-character column so the display names line
                // up. The left column is the body name, which bl_body matches exactly.
                sb.AppendLine($"  {BodyCatalog.GetBodyName(bodyIndex),-28} {LoadoutQuery.GetSurvivorName(def)}");
            }
            Print(sb.ToString());
        }

        [ConCommand(commandName = "bl_skills", flags = ConVarFlags.ExecuteOnServer, helpText = "List skill slots and variants for your current survivor.")]
        private static void CCSkills(ConCommandArgs args)
        {
            if (!HostOnly(args, "bl_skills"))
            {
                return;
            }

            NetworkUser user = ResolveUser(args);
            // No null check on user is needed here. CurrentBodyIndex returns BodyIndex.None when
            // the user, its master or its body is missing, so reaching the loop means user.master
            // exists.
            BodyIndex bodyIndex = CurrentBodyIndex(user);
            if (bodyIndex == BodyIndex.None)
            {
                Print("No current body.");
                return;
            }

            int slotCount = LoadoutQuery.GetSkillSlotCount(bodyIndex);
            StringBuilder sb = new StringBuilder($"{BodyCatalog.GetBodyName(bodyIndex)} has {slotCount} loadout slots:\n");
            for (int slot = 0; slot < slotCount; slot++)
            {
                // This reads the variant stored in the master's loadout for this body, which the *
                // marker compares against.
                uint current = user.master.loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, slot);
                // Hidden slots are listed like the rest; the tag only mirrors the slot's
                // hideInLoadoutSelect flag.
                string hidden = LoadoutQuery.IsSlotHidden(bodyIndex, slot) ? "  [hidden - character-controlled]" : "";
                sb.AppendLine($"  slot {slot} ({LoadoutQuery.GetSlotLabel(bodyIndex, slot)}){hidden}:");
                int count = LoadoutQuery.GetVariantCount(bodyIndex, slot);
                for (int variant = 0; variant < count; variant++)
                {
                    // variant is an int and current is a uint. C# compares them after widening
                    // both to long, so no cast is needed.
                    string marker = variant == current ? "*" : " ";
                    sb.AppendLine($"    {marker} {variant}  {LoadoutQuery.GetVariantName(bodyIndex, slot, variant)}");
                }
            }
            Print(sb.ToString());
        }

        [ConCommand(commandName = "bl_skins", flags = ConVarFlags.ExecuteOnServer, helpText = "List skins for your current survivor.")]
        private static void CCSkins(ConCommandArgs args)
        {
            if (!HostOnly(args, "bl_skins"))
            {
                return;
            }

            NetworkUser user = ResolveUser(args);
            BodyIndex bodyIndex = CurrentBodyIndex(user);
            if (bodyIndex == BodyIndex.None)
            {
                Print("No current body.");
                return;
            }

            // As in bl_skills, the saved skin index for this body decides which row gets the *
            // marker.
            uint current = user.master.loadout.bodyLoadoutManager.GetSkinIndex(bodyIndex);
            int count = LoadoutQuery.GetSkinCount(bodyIndex);
            StringBuilder sb = new StringBuilder(BodyCatalog.GetBodyName(bodyIndex) + " skins:\n");
            for (int skin = 0; skin < count; skin++)
            {
                string marker = skin == current ? "*" : " ";
                sb.AppendLine($"  {marker} {skin}  {LoadoutQuery.GetSkinName(bodyIndex, skin)}");
            }
            Print(sb.ToString());
        }

        [ConCommand(commandName = "bl_station_here", flags = ConVarFlags.ExecuteOnServer, helpText = "Move the station to where you are standing and save that position to config.")]
        private static void CCStationHere(ConCommandArgs args)
        {
            if (!HostOnly(args, "bl_station_here"))
            {
                return;
            }

            // The body comes from Plugin.FindAnyPlayerBody, not necessarily the sender's, and its
            // foot position is snapped down to the ground.
            CharacterBody body = Plugin.FindAnyPlayerBody();
            if (!body)
            {
                Print("No player body.");
                return;
            }

            Vector3 pos = StationSpawner.DropToGround(body.footPosition);
            // Turned opposite to the player's heading.
            float yaw = body.transform.eulerAngles.y + 180f;

            // The position is saved as text via FormatVector3 and the yaw as a float before
            // spawning. For example, a player facing 270 degrees stores 450, which
            // Quaternion.Euler treats the same as 90.
            Plugin.StationPosition.Value = Plugin.FormatVector3(pos);
            Plugin.StationYaw.Value = yaw;

            // The rotation is about the vertical axis only, so the station stays upright whatever
            // the player's pitch.
            StationSpawner.Spawn(pos, Quaternion.Euler(0f, yaw, 0f));
            Print($"Station moved to {Plugin.StationPosition.Value} (yaw {yaw:0.#}) and saved to config.");
        }

        [ConCommand(commandName = "bl_station_clear", flags = ConVarFlags.ExecuteOnServer, helpText = "Forget the saved station position and go back to auto-placement.")]
        private static void CCStationClear(ConCommandArgs args)
        {
            if (!HostOnly(args, "bl_station_clear"))
            {
                return;
            }

            // Only the saved position string is blanked. StationYaw keeps its last value, and the
            // station already standing is not moved.
            Plugin.StationPosition.Value = "";
            Print("Station position cleared; it will auto-place next stage.");
        }

        /// <summary>
        /// There are two refusals: no server is active on this machine, or the command came from a
        /// network user with no localUser here, that is, a remote player. A null sender passes the
        /// check.
        /// </summary>
        private static bool HostOnly(ConCommandArgs args, string command)
        {
            if (!NetworkServer.active)
            {
                Print("BazaarLoadout console commands are host-only. Use the station in the Bazaar instead.");
                return false;
            }

            if (args.sender && args.sender.localUser == null)
            {
                Plugin.Log.LogInfo($"Ignored {command} from {args.sender.userName}: console commands are host-only.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// With no sender, this falls back to the first entry of NetworkUser.readOnlyInstancesList.
        /// With no users at all it returns null, which the callers turn into an error message.
        /// </summary>
        private static NetworkUser ResolveUser(ConCommandArgs args)
        {
            if (args.sender)
            {
                return args.sender;
            }

            IList<NetworkUser> users = NetworkUser.readOnlyInstancesList;
            return users != null && users.Count > 0 ? users[0] : null;
        }

        private static BodyIndex CurrentBodyIndex(NetworkUser user)
        {
            CharacterBody body = user && user.master ? user.master.GetBody() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }

        /// <summary>
        /// Messages go to the Unity log with a prefix, on the machine that runs the command.
        /// </summary>
        private static void Print(string message)
        {
            Debug.Log("[BazaarLoadout] " + message);
        }

        /// <summary>
        /// LastNotice is read right after a successful SetBody or SetSkill; null or empty means
        /// there is nothing to add.
        /// </summary>
        private static void PrintNotice()
        {
            if (!string.IsNullOrEmpty(SwapService.LastNotice))
            {
                Print(SwapService.LastNotice);
            }
        }
    }
}
