using RoR2;
using UnityEngine;

namespace BazaarLoadout
{
    // The station's interactable, added to the prefab by StationSpawner.CreatePrefab. Any player
    // can use it; the window opens for whoever did.
    internal class SwapStation : MonoBehaviour, IInteractable
    {
        void Start()
        {
            // On every machine that has the station, so each player's own Glow setting decides
            // what they see.
            StationSpawner.AttachVisual(gameObject);
        }

        public string GetContextString(Interactor activator)
        {
            return "Change loadout";
        }

        public Interactability GetInteractability(Interactor activator)
        {
            return Interactability.Available;
        }

        // Runs on the server: activator's body -> master -> player -> NetworkUser.
        public void OnInteractionBegin(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            CharacterMaster master = body ? body.master : null;
            PlayerCharacterMasterController player = master ? master.playerCharacterMasterController : null;
            StationNetwork.OpenFor(player ? player.networkUser : null);
        }
    }
}
