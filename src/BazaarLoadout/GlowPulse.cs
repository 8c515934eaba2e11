using UnityEngine;

namespace BazaarLoadout
{
    // Gentle breathing on the station's point light, so it reads as "active" rather than a
    // fixed prop. Lives on the light's own object under the station, so it goes with it on despawn.
    internal class GlowPulse : MonoBehaviour
    {
        public Light target;

        const float BaseIntensity = 2f;
        const float Amount = 0.5f;
        const float Speed = 1.6f;

        void Update()
        {
            if (target)
            {
                // Intensity swings between 1.5 and 2.5 around the base of 2 that AddGlow sets, one
                // full cycle about every 3.9 seconds (2π / 1.6).
                target.intensity = BaseIntensity + Amount * Mathf.Sin(Time.time * Speed);
            }
        }
    }
}
