/*
 * Carries the station's three message types between host and clients over R2API networking. When a
 * player uses the station, OpenFor opens the window directly for a user local to the host, or
 * broadcasts OpenStationMessage so the owning client opens it. RequestApply packs the client's
 * chosen skill variants and skin into ApplyRequestMessage. On the server, HandleApplyRequest
 * checks them in TryApplyRemote against the host's own catalog counts and unlock rules, passes
 * them to SwapService.ApplyLoadout, and broadcasts ApplyResultMessage, which only the requesting
 * remote client acts on. Players are identified on the wire by their NetworkUser netId and found
 * again with FindUser.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarLoadout
{
    // Wire protocol between the station and the host. The message types are registered
    // in Register(), which Plugin.Awake calls once.
    internal static class StationNetwork
    {
        /// <summary>
        /// Each peer registers the same three types, so a message sent from one side can be rebuilt
        /// on the other.
        /// </summary>
        public static void Register()
        {
            NetworkingAPI.RegisterMessageType<OpenStationMessage>();
            NetworkingAPI.RegisterMessageType<ApplyRequestMessage>();
            NetworkingAPI.RegisterMessageType<ApplyResultMessage>();
        }

        // Called on the server (host or dedicated) when a player activates the station.
        public static void OpenFor(NetworkUser user)
        {
            if (!user)
            {
                return;
            }

            // A user with a localUser is played on this machine, so the window opens without a
            // network round trip.
            if (user.localUser != null)
            {
                LoadoutUI.Open(user);
                return;
            }

            // Goes to every client; OpenStationMessage.OnReceived ignores it unless the id belongs
            // to that client's own local user.
            new OpenStationMessage(user.netId).Send(NetworkDestination.Clients);
        }

        // Called on a client when the player confirms a choice in the UI.
        public static void RequestApply(NetworkUser user, BodyIndex body, Loadout profileLoadout)
        {
            // The choices come from the player's profile loadout, one variant index per skill slot
            // in slot order, not from the in-run master.
            var manager = profileLoadout.bodyLoadoutManager;

            int slotCount = LoadoutQuery.GetSkillSlotCount(body);
            uint[] variants = new uint[slotCount];
            for (int slot = 0; slot < slotCount; slot++)
            {
                variants[slot] = manager.GetSkillVariant(body, slot);
            }

            uint skin = manager.GetSkinIndex(body);

            // The server looks up the requester by this netId and re-checks every field in
            // TryApplyRemote before applying anything.
            new ApplyRequestMessage(user.netId, body, variants, skin).Send(NetworkDestination.Server);
        }

        internal static NetworkUser FindUser(NetworkInstanceId id)
        {
            GameObject found = Util.FindNetworkObject(id);
            // Null comes back when no networked object has that id or it has no NetworkUser, and
            // each caller treats that as an unknown or foreign player.
            return found ? found.GetComponent<NetworkUser>() : null;
        }

        internal static void HandleApplyRequest(NetworkInstanceId userId, BodyIndex body, uint[] variants, uint skin)
        {
            // Keeps applying server-only; on a client this does nothing.
            if (!NetworkServer.active)
            {
                return;
            }

            NetworkUser user = FindUser(userId);
            if (!user)
            {
                Plugin.Log.LogWarning("Loadout request from an unknown player was ignored.");
                return;
            }

            bool ok = TryApplyRemote(user, body, variants, skin, out string message);

            if (ok)
            {
                Plugin.Log.LogInfo(user.userName + " swapped to " + BodyCatalog.GetBodyName(body) + " at the station.");
                // On success the reply text becomes SwapService.LastNotice whenever that is
                // non-empty; on failure it stays the refusal reason.
                if (!string.IsNullOrEmpty(SwapService.LastNotice))
                {
                    message = SwapService.LastNotice;
                }
            }
            else
            {
                Plugin.Log.LogInfo("Refused " + user.userName + "'s loadout request: " + message);
            }

            // Broadcast with the requester's id so ApplyResultMessage.OnReceived can filter for
            // that player; a null message is sent as empty text.
            new ApplyResultMessage(userId, ok, message ?? "").Send(NetworkDestination.Clients);
        }

        static bool TryApplyRemote(NetworkUser user, BodyIndex body, uint[] variants, uint skin, out string error)
        {
            // The checks run from cheapest to costliest: station present, body a survivor, player
            // has a master, slot count matches, then per-slot indices and unlocks.
            if (!StationSpawner.Current)
            {
                error = "The loadout station isn't available here.";
                return false;
            }

            if (body == BodyIndex.None || !LoadoutQuery.IsSurvivorBody(body))
            {
                error = "That isn't a playable survivor.";
                return false;
            }

            CharacterMaster master = user.master;
            if (!master)
            {
                error = "No character to rebuild.";
                return false;
            }

            int slotCount = LoadoutQuery.GetSkillSlotCount(body);
            // A length mismatch means the client's skill catalog differs from the host's, so no
            // index in the array can be read reliably.
            if (variants == null || variants.Length != slotCount)
            {
                error = "Your skill list doesn't match the host's. Everyone needs the same mods.";
                return false;
            }

            // Loadout instances are pooled; the finally block returns this one on every exit,
            // including the early returns in the loop, so ApplyLoadout has it only for the
            // duration of its call.
            Loadout loadout = Loadout.RequestInstance();
            try
            {
                // Copying the master's current loadout keeps choices for other bodies intact; only
                // this body's entries are changed below.
                master.loadout.Copy(loadout);

                for (int slot = 0; slot < slotCount; slot++)
                {
                    int count = LoadoutQuery.GetVariantCount(body, slot);
                    // A slot with no variants is skipped rather than refused and keeps the copied
                    // value.
                    if (count == 0)
                    {
                        continue;
                    }
                    // Checked against the host's catalog: with 3 variants, index 3 or higher is
                    // refused; the comparison is unsigned, so there is no negative case.
                    if (variants[slot] >= (uint)count)
                    {
                        error = "Your skill list doesn't match the host's. Everyone needs the same mods.";
                        return false;
                    }
                    loadout.bodyLoadoutManager.SetSkillVariant(body, slot, variants[slot]);
                }

                int skinCount = LoadoutQuery.GetSkinCount(body);
                if (skinCount > 0)
                {
                    // Unlike skills, an out-of-range skin is not refused but reset: skin 5 on a
                    // body with 3 skins becomes skin 0.
                    loadout.bodyLoadoutManager.SetSkinIndex(body, skin < skinCount ? skin : 0);
                }

                // Runs after the loadout is fully built, so the unlock check sees exactly the
                // skills and skin that would be applied.
                if (Plugin.RespectUnlocks.Value &&
                    !LoadoutQuery.CheckUnlocksFor(user, body, loadout, out error))
                {
                    return false;
                }

                return SwapService.ApplyLoadout(user, body, loadout, out error);
            }
            finally
            {
                Loadout.ReturnInstance(loadout);
            }
        }
    }

    // Server -> client: the station was used, open your window.
    internal class OpenStationMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId userId;

        /// <summary>
        /// The parameterless constructor gives the networking layer an empty instance that
        /// Deserialize then fills.
        /// </summary>
        public OpenStationMessage()
        {
        }

        public OpenStationMessage(NetworkInstanceId userId)
        {
            this.userId = userId;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(userId);
        }

        public void Deserialize(NetworkReader reader)
        {
            userId = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            NetworkUser user = StationNetwork.FindUser(userId);
            if (user && user.localUser != null)
            {
                LoadoutUI.Open(user);
            }
        }
    }

    // Client -> server: build me this.
    internal class ApplyRequestMessage : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Caps the slot count read from the wire so the array allocation stays bounded; negative
        /// counts are clamped to zero.
        /// </summary>
        private const int MaxSlots = 64;

        private NetworkInstanceId userId;
        private BodyIndex body;
        private uint[] variants;
        private uint skin;

        public ApplyRequestMessage()
        {
        }

        public ApplyRequestMessage(NetworkInstanceId userId, BodyIndex body, uint[] variants, uint skin)
        {
            this.userId = userId;
            this.body = body;
            this.variants = variants;
            this.skin = skin;
        }

        /// <summary>
        /// The write order of id, body as an int, slot count, packed variants and packed skin must
        /// match Deserialize exactly; packed encoding spends fewer bytes on small indices.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(userId);
            writer.Write((int)body);
            writer.Write(variants.Length);
            for (int i = 0; i < variants.Length; i++)
            {
                writer.WritePackedUInt32(variants[i]);
            }
            writer.WritePackedUInt32(skin);
        }

        public void Deserialize(NetworkReader reader)
        {
            userId = reader.ReadNetworkId();
            body = (BodyIndex)reader.ReadInt32();

            int count = Mathf.Clamp(reader.ReadInt32(), 0, MaxSlots);
            variants = new uint[count];
            for (int i = 0; i < count; i++)
            {
                variants[i] = reader.ReadPackedUInt32();
            }
            skin = reader.ReadPackedUInt32();
        }

        public void OnReceived()
        {
            StationNetwork.HandleApplyRequest(userId, body, variants, skin);
        }
    }

    // Server -> client: the result of a request.
    internal class ApplyResultMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId userId;
        private bool success;
        private string text;

        public ApplyResultMessage()
        {
        }

        public ApplyResultMessage(NetworkInstanceId userId, bool success, string text)
        {
            this.userId = userId;
            this.success = success;
            this.text = text;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(userId);
            writer.Write(success);
            // Null text is written as empty so ReadString on the other side always gets a string.
            writer.Write(text ?? "");
        }

        public void Deserialize(NetworkReader reader)
        {
            userId = reader.ReadNetworkId();
            success = reader.ReadBoolean();
            text = reader.ReadString();
        }

        public void OnReceived()
        {
            // The message reaches every client, including the host's own - which has
            // already handled the result and has nothing more to do here.
            if (NetworkServer.active)
            {
                return;
            }

            // Every remote client receives the result, but only the client whose local user made
            // the request goes on.
            NetworkUser user = StationNetwork.FindUser(userId);
            if (!user || user.localUser == null)
            {
                return;
            }

            if (success)
            {
                // HUD cleanup is told the outcome before the UI, so it runs even if the window is
                // already closed.
                ClientHudCleanup.OnSwapConfirmed();
            }
            else
            {
                ClientHudCleanup.OnSwapRefused();
            }

            if (!string.IsNullOrEmpty(text))
            {
                Plugin.Log.LogInfo(text);
            }

            LoadoutUI.OnApplyResult(user, success, text);
        }
    }
}
