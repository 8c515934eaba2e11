/*
 * Builds the station's networked prefab once at load, and spawns, tracks and removes the single
 * live instance. The prefab carries only a box collider, an EntityLocator pointing at itself and a
 * SwapStation component. The visible model, outline and pulsing light are added separately by
 * AttachVisual, which loads an addressable model or falls back to a cube. Spawn despawns the
 * previous station before doing anything else and only instantiates on the server, so current
 * holds at most one instance. SpawnNear derives the position from a player's flattened facing and
 * a downward raycast onto world geometry.
 */
using R2API;
using RoR2;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarLoadout
{
    // Spawns the level's "loadout access point": a networked, interactable object a player
    // activates to open the swap window. It lives in a real scene, so it moves with the
    // Bazaar when a layout mod rearranges the shops.
    internal static class StationSpawner
    {
        /// <summary>
        /// prefab is built once and reused; current is the live station from the last successful
        /// Spawn, or null.
        /// </summary>
        static GameObject prefab;
        static GameObject current;

        public static GameObject Current => current;

        // Built once, the first time the mod loads.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePrefab()
        {
            // Repeat calls do nothing, so the prefab is never rebuilt.
            if (prefab)
            {
                return;
            }

            prefab = PrefabAPI.CreateEmptyPrefab("BazaarLoadoutStation");
            prefab.layer = LayerIndex.defaultLayer.intVal;

            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            // The collider is 3 tall and centred 1.5 up, so its base sits at the root's origin,
            // which DropToGround places on the floor.
            collider.size = new Vector3(2.4f, 3f, 2.4f);
            collider.center = new Vector3(0f, 1.5f, 0f);

            // The locator points at the root itself, so anything that resolves an entity from the
            // collider lands on the object carrying SwapStation.
            prefab.AddComponent<EntityLocator>().entity = prefab;
            prefab.AddComponent<SwapStation>();
        }

        /// <summary>
        /// On the server, NetworkServer.Destroy also removes the station on clients; a client only
        /// destroys its own copy. current is cleared even if the object was already gone.
        /// </summary>
        public static void DespawnExisting()
        {
            if (current)
            {
                if (NetworkServer.active)
                {
                    NetworkServer.Destroy(current);
                }
                else
                {
                    Object.Destroy(current);
                }
            }
            current = null;
        }

        public static GameObject Spawn(Vector3 position, Quaternion rotation)
        {
            // Despawning comes first even when the spawn then fails, so a client call or a missing
            // prefab still clears the old station.
            DespawnExisting();

            if (!NetworkServer.active || !prefab)
            {
                return null;
            }

            GameObject instance = Object.Instantiate(prefab, position, rotation);
            // NetworkServer.Spawn replicates the instance to connected clients.
            NetworkServer.Spawn(instance);
            current = instance;

            Plugin.Log.LogInfo($"Station placed at {position} (rot {rotation.eulerAngles.y:0.#} deg)");

            return instance;
        }

        /// <summary>
        /// One warm colour is shared by the outline and the point light so they match.
        /// </summary>
        static readonly Color GlowColor = new Color(1f, 0.72f, 0.32f, 1f);

        public static void AttachVisual(GameObject root)
        {
            // A root that already has a StationVisual child is left alone, so repeat calls do not
            // stack models or lights.
            if (!root || root.transform.Find("StationVisual"))
            {
                return;
            }

            GameObject visual = CreateVisual(root);
            visual.name = "StationVisual";

            if (Plugin.StationGlow.Value)
            {
                AddGlow(root, visual);
            }
        }

        // Borrows a vanilla model for the visual. Falls back to a placeholder cube when no
        // model is configured or the asset can't be loaded.
        static GameObject CreateVisual(GameObject root)
        {
            string address = Plugin.StationModelKey.Value;

            if (!string.IsNullOrEmpty(address))
            {
                try
                {
                    var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(address);
                    // WaitForCompletion blocks until the load finishes, so the visual exists when
                    // this method returns; a bad key throws into the catch below.
                    GameObject loaded = handle.WaitForCompletion();

                    ModelLocator locator = loaded ? loaded.GetComponent<ModelLocator>() : null;
                    Transform model = locator ? locator.modelTransform : null;
                    if (model)
                    {
                        // Only the model child is cloned under the root, so none of the components
                        // on the loaded prefab's own root come along.
                        GameObject visual = Object.Instantiate(model.gameObject, root.transform);
                        visual.transform.localPosition = Vector3.zero;
                        visual.transform.localRotation = Quaternion.identity;
                        SetLayerRecursive(visual.transform, LayerIndex.defaultLayer.intVal);
                        return visual;
                    }

                    Plugin.Log.LogWarning(
                        $"No ModelLocator.modelTransform on '{address}'; using placeholder.");
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning(
                        $"Could not load station model '{address}' ({ex.Message}); using placeholder.");
                }
            }

            GameObject placeholder = GameObject.CreatePrimitive(PrimitiveType.Cube);
            placeholder.transform.SetParent(root.transform, false);
            // The cube is 2 tall and centred 1 up, so its base also rests at the root's origin, on
            // the floor.
            placeholder.transform.localPosition = new Vector3(0f, 1f, 0f);
            placeholder.transform.localScale = new Vector3(1.6f, 2f, 1.6f);
            SetLayerRecursive(placeholder.transform, LayerIndex.defaultLayer.intVal);

            // It's only a visual; the station's own collider already provides the hit test.
            Collider col = placeholder.GetComponent<Collider>();
            if (col)
            {
                Object.Destroy(col);
            }

            return placeholder;
        }

        // A Highlight gives the silhouette-outline hover people expect from interactables,
        // and a point light sells the "this is usable" read from across the hub.
        static void AddGlow(GameObject root, GameObject visual)
        {
            var targets = new List<Renderer>();
            // Inactive children are included, and only mesh and skinned mesh renderers are
            // outlined, so other renderer types are left out.
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    targets.Add(renderer);
                }
            }

            // With no suitable renderers no Highlight is added, but the light below is still
            // created.
            if (targets.Count > 0)
            {
                Highlight highlight = root.GetComponent<Highlight>();
                if (!highlight)
                {
                    highlight = root.AddComponent<Highlight>();
                }

                highlight.highlightColor = Highlight.HighlightColor.custom;
                highlight.CustomColor = GlowColor;
                highlight.strength = 0.6f;
                highlight.SetTargetRendererList(targets);
                highlight.isOn = true;
            }

            var lightObject = new GameObject("StationGlow");
            lightObject.transform.SetParent(root.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 1.6f, 0f);

            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = GlowColor;
            light.range = 6f;
            light.intensity = 2f;
            light.shadows = LightShadows.None;

            // GlowPulse varies this light's intensity between 1.5 and 2.5 around the 2 set here.
            lightObject.AddComponent<GlowPulse>().target = light;
        }

        static void SetLayerRecursive(Transform transform, int layer)
        {
            transform.gameObject.layer = layer;
            for (int i = 0; i < transform.childCount; i++)
            {
                SetLayerRecursive(transform.GetChild(i), layer);
            }
        }

        // Places the station `distance` metres in front of `referenceBody`, dropped onto
        // whatever floor is under that point.
        public static GameObject SpawnNear(CharacterBody referenceBody, float distance)
        {
            Vector3 forward = referenceBody.transform.forward;
            forward.y = 0f;
            // Flattening keeps the station level when the player looks up or down; if they look
            // almost straight up or down, the flattened vector is shorter than 0.1 and world
            // forward is used instead.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;

            // A foot position of (10, 0, 5), facing (0, 0, 1) and distance 6 gives (10, 0, 11)
            // before the drop to the ground.
            Vector3 origin = referenceBody.footPosition + forward * distance;
            Vector3 grounded = DropToGround(origin);

            // Face back toward the player.
            return Spawn(grounded, Quaternion.LookRotation(-forward, Vector3.up));
        }

        // Raycasts straight down onto world geometry.
        public static Vector3 DropToGround(Vector3 position)
        {
            // Starting 8 above finds floor slightly higher than the point; the 60-unit cast
            // reaches 52 below it, hits only the world layer and ignores triggers.
            Vector3 start = position + Vector3.up * 8f;
            const float distance = 60f;

            if (Physics.Raycast(start, Vector3.down, out RaycastHit hit, distance,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }

            // With no hit the position is returned unchanged, so the station stays at the
            // unadjusted height.
            return position;
        }
    }
}
