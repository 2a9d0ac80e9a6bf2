/*
 * Static helpers for building scenes in Three.js terms. They provide a mirrored root node that is
 * created on first use, rotations built from Euler angles in Three.js axis orders, colour parsing,
 * and copies of a template material. They also create child GameObjects that hold a mesh. The
 * root, the template material and the random generator are static and shared by every caller.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Siatkowka
{
    /// <summary>
    /// Most: port modelu postaci i scen z Three.js.
    /// </summary>
    public static class Js
    {
        // Wynik postaci i hali dodajemy pod jeden wspólny węzeł. Three.js używa prawoskrętnego
        // układu (Z „do kamery”), Unity – lewoskrętnego (Z od kamery); scale.z=−1 to odbicie.
        static Transform root;
        public static Transform Root
        {
            get
            {
                // Unity's null check is also true once the GameObject has been destroyed, so a new
                // root is made the next time it is read.
                if (root == null)
                {
                    root = new GameObject("Świat (układ Three.js)").transform;
                    root.localScale = new Vector3(1f, 1f, -1f);
                }
                return root;
            }
        }

        // Odbicie lustrzane Z.
        public static Vector3 ToUnity(Vector3 js) { return new Vector3(js.x, js.y, -js.z); }
        /// <summary>
        /// Clamp(5, 0, 1) gives 1; if a &gt; b the result is always a.
        /// </summary>
        public static float Clamp(float x, float a, float b) { return Mathf.Max(a, Mathf.Min(b, x)); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
        static System.Random rng = new System.Random();
        /// <summary>
        /// Results fall in [a, b) because NextDouble is less than 1.
        /// </summary>
        public static float Rand(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
        public static float Random01() { return (float)rng.NextDouble(); }

        static Quaternion AA(float rad, Vector3 axis) { return Quaternion.AngleAxis(rad * Mathf.Rad2Deg, axis); }

        /// <summary>Transformacja lokalna Three.js: R = Rx·Ry·Rz.</summary>
        public static Quaternion XYZ(float x, float y, float z)
        {
            // The rightmost factor acts first on a vector, so the Z rotation is applied first,
            // then Y, then X.
            return AA(x, Vector3.right) * AA(y, Vector3.up) * AA(z, Vector3.forward);
        }

        /// <summary>Transformacja lokalna w kolejności YXZ: R = Ry·Rx·Rz.</summary>
        public static Quaternion YXZ(float x, float y, float z)
        {
            return AA(y, Vector3.up) * AA(x, Vector3.right) * AA(z, Vector3.forward);
        }

        /// <summary>Kolor #rrggbb lub #rrggbbaa.</summary>
        public static Color Hex(string s)
        {
            Color c;
            ColorUtility.TryParseHtmlString(s, out c);
            return c;
        }
        public static Color Hex(int rgb)
        {
            // Reads 0xRRGGBB, for example 0xff8000 gives (1, 0.502, 0), with alpha 1.
            return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);
        }

        static Material template;

        /// <summary>Materiał zwykły (metaliczność 0). roughness: 0 połysk – 1 mat.
        /// Wzorcem jest materiał "SiatkowkaMaterial" z Resources, a gdy go brak –
        /// domyślny materiał tymczasowo utworzonego sześcianu.</summary>
        public static Material Mat(Color c, float roughness = 0.6f)
        {
            // The template is looked up only until one has been found; after that the cached one
            // is reused.
            if (template == null) template = Resources.Load<Material>("SiatkowkaMaterial");
            if (template == null)
            {
                // The cube exists only so its renderer's default material can be read; it is
                // destroyed straight away.
                GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube);
                template = o.GetComponent<Renderer>().sharedMaterial;
                Object.Destroy(o);
            }
            // Each call makes its own copy, so changing one part's colour leaves the others alone.
            Material m = new Material(template);
            m.color = c;
            // Gładkość = 1 − roughness.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1f - roughness);
            // Both names are checked because the shader decides which one exists: the built-in
            // Standard shader uses _Glossiness, URP Lit uses _Smoothness.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 1f - roughness);
            if (m.HasProperty("_Metallic"))   m.SetFloat("_Metallic", 0f);
            return m;
        }

        public static Transform Group(Transform parent, float x = 0, float y = 0, float z = 0, string name = "grupa")
        {
            Transform t = new GameObject(name).transform;
            // worldPositionStays = false makes the position below relative to the parent.
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }

        public static Transform Mesh(Mesh mesh, Material mat, Transform parent, float x = 0, float y = 0, float z = 0,
                                     bool castShadow = true, string name = "część")
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = new Vector3(x, y, z);
            MeshFilter mf = g.AddComponent<MeshFilter>();
            // Shared mesh and material are assigned directly, so many parts can draw one Mesh and
            // one Material without copies.
            mf.sharedMesh = mesh;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = castShadow ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return g.transform;
        }
    }
}
