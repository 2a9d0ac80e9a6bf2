using UnityEngine;

namespace Siatkowka
{
    /// <summary>Staw animacji poz</summary>
    public class Joint
    {
        public readonly Transform Transform;
        public Vector3 Euler;
        readonly bool yxz;

        public Joint(Transform t, bool yxz = false) { Transform = t; this.yxz = yxz; }

        public void Set(float x, float y, float z) { Euler = new Vector3(x, y, z); Apply(); }
        public void SetX(float x) { Euler.x = x; Apply(); }
        /// <summary>
        /// Euler holds radians. Rotation is rebuilt only here, so a direct write to Euler takes
        /// effect only after Apply.
        /// </summary>
        public void Apply() { Transform.localRotation = yxz ? Js.YXZ(Euler.x, Euler.y, Euler.z) : Js.XYZ(Euler.x, Euler.y, Euler.z); }

        /// <summary>Pozycja punktu przy bieżącej pozie, w świecie Three.js (jak
        /// joint.localToWorld(offset)).</summary>
        public Vector3 ToWorld(float x, float y, float z)
        {
            // The local offset goes to world space, then into Root space. This undoes the Z
            // mirror, so the result is in Three.js coordinates.
            return Js.Root.InverseTransformPoint(Transform.TransformPoint(new Vector3(x, y, z)));
        }
    }

    /// <summary>Statystyki zawodnika.</summary>
    public class Stats
    {
        public int atk, blk, rec, srv, set, jmp, spd, pow, rea, sta;
        /// <summary>
        /// spd, pow, rea and sta are not counted.
        /// </summary>
        public int Sum { get { return atk + blk + rec + srv + set + jmp; } }
    }
}
