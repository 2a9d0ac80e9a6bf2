using System.Collections.Generic;

namespace Siatkowka
{
    /// <summary>A single keyframe: time within the action and its joint values.</summary>
    public class Key
    {
        public readonly float T;
        public readonly float[] P;
        /// <summary>
        /// Stores the array reference as given, so a caller that later edits it changes this
        /// keyframe; readonly fixes only the reference.
        /// </summary>
        public Key(float t, float[] p) { T = t; P = p; }
    }

    /// <summary>Metadata and keyframes for one motion action.</summary>
    public class ActionDef
    {
        public readonly string Name;
        public readonly float Dur;
        public readonly bool NoLook;
        public readonly Dictionary<string, float> Ev;

        /// <summary>Default keyframes.</summary>
        public readonly Key[] Keys;
        /// <summary>Circular-swing keyframes — used only when circular swing is requested.</summary>
        public readonly Key[] Circular;

        /// <summary>
        /// Both keyframe arrays are taken as they are; circular may be null, which makes KeysFor
        /// fall back to keys.
        /// </summary>
        public ActionDef(string name, float dur, bool noLook, Dictionary<string, float> ev, Key[] keys, Key[] circular)
        {
            // No checks are made here, so a null keys array is returned by KeysFor whenever
            // circular data is not used.
            Name = name; Dur = dur; NoLook = noLook; Ev = ev; Keys = keys; Circular = circular;
        }

        /// <summary>Keyframes for the requested mode; falls back to the default keyframes when circular data is absent.</summary>
        public Key[] KeysFor(bool circularSwing) { return circularSwing && Circular != null ? Circular : Keys; }
    }
}
