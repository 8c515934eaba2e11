using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace BazaarLoadout
{
    // Client-side cleanup of HUD elements left behind when a swap replaces
    // the body. Only the local HUD is ours to clean.
    internal static class ClientHudCleanup
    {
        // Wait before attributing new HUD elements to the swap, so the
        // replacement body's elements exist by then.
        private const float AttributeDelay = 2f;

        // HUD elements attributed to the last swap, destroyed on the next one.
        private static readonly List<GameObject> tracked = new List<GameObject>();

        private static HashSet<GameObject> before;
        private static int generation;

        public static void OnRequestSent()
        {
            // Null when cleanup is off, so the confirmation then does nothing.
            before = Plugin.CleanUpCharacterHudElements.Value
                ? SwapService.CaptureHudChildren()
                : null;
        }

        public static void OnSwapRefused()
        {
            // Discards the snapshot so a later confirmation can't use a refused request's state.
            before = null;
        }

        public static void OnSwapConfirmed()
        {
            if (before == null)
            {
                return;
            }

            SwapService.DestroyHudElements(tracked);
            HashSet<GameObject> snapshot = before;
            // Consumed here so a repeated confirmation without a new request does nothing.
            before = null;
            // The new generation makes any still-waiting earlier routine exit without attributing.
            Plugin.RunDelayed(AttributeRoutine(snapshot, ++generation));
        }

        private static IEnumerator AttributeRoutine(HashSet<GameObject> snapshot, int expected)
        {
            // Realtime, so the game's timescale doesn't change the delay.
            yield return new WaitForSecondsRealtime(AttributeDelay);

            // Superseded: a later swap confirmation started its own routine.
            if (expected != generation)
            {
                yield break;
            }

            SwapService.AttributeNewHudElements(tracked, snapshot);
        }
    }
}
