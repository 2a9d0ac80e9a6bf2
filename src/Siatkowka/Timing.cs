using UnityEngine;

namespace Siatkowka
{
    public struct Prediction { public float t; public Vector3 p; public Vector3 v; }

    public static class TIMING
    {
        /// <summary>
        /// Action time, in seconds, at which the quick spike makes contact.
        /// </summary>
        public const float spikeContact = 0.74f;   // peak of the jump: hit at height
        public const float blockPeak = 0.54f;
        public const float leadBump = 0.38f;
        public const float leadSet = 0.42f;
        public const float leadDive = 0.42f;
    }
}
