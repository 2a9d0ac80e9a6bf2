// Stand-in for UnityEngine's rendering types (Unity is not on this machine): plain data, no renderer.
// Meshes, materials and textures keep what the game writes into them; textures hold real pixels and
// encode real PNGs. Nothing is drawn, so whatever a camera renders reads back blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeMode { Baked, Realtime }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3, Quad = 5 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            // A new array, so a renderer cloned by Instantiate keeps its own slots.
            set { var a = mats.Length == 0 ? new Material[1] : (Material[])mats.Clone(); a[0] = value; mats = a; }
        }

        // Like Unity, the array handed out and taken in is a copy.
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set => mats = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        // No skinning runs, so the baked pose is the mesh as it is.
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) mesh.CopyFrom(sharedMesh); }

        /// <summary>
        /// The weight is only stored and nothing reads it back, whereas in Unity it deforms the
        /// skinned mesh.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) { weights[index] = value; }
    }

    public class Collider : Component { }

    public class Shader : Object
    {
        static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
        public static void SetGlobalFloat(string name, float value) { globals[name] = value; }
    }

    public class Material : Object
    {
        // Properties every material of the game's shaders answers to, besides those set on it.
        static readonly HashSet<string> common = new HashSet<string> { "_Color", "_MainTex", "_Glossiness", "_Metallic" };
        readonly Dictionary<string, object> props = new Dictionary<string, object>();

        // Used by the stand-in itself (Resources, Font) to make a blank material.
        public Material() { color = Color.white; }

        public Material(Material source)
        {
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
            name = source.name;
        }

        public Color color { get => (Color)props["_Color"]; set => props["_Color"] = value; }
        public Texture mainTexture { get => props.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => props["_MainTex"] = value; }
        public Vector2 mainTextureOffset { get => props.TryGetValue("_MainTex_ST_Offset", out var o) ? (Vector2)o : Vector2.zero; set => props["_MainTex_ST_Offset"] = value; }
        public Vector2 mainTextureScale { get => props.TryGetValue("_MainTex_ST_Scale", out var s) ? (Vector2)s : new Vector2(1, 1); set => props["_MainTex_ST_Scale"] = value; }

        public bool HasProperty(string name) => props.ContainsKey(name) || common.Contains(name);
        public void SetColor(string name, Color value) { props[name] = value; }
        public void SetFloat(string name, float value) { props[name] = value; }
        public void SetTexture(string name, Texture value) { props[name] = value; }
        public void SetVector(string name, Vector4 value) { props[name] = value; }
    }

    public class Mesh : Object
    {
        List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
        List<Color> cols = new List<Color>();
        readonly List<Vector2>[] uvs = new List<Vector2>[8];
        int[] tris = new int[0];
        public IndexFormat indexFormat;

        // Like Unity, reading vertices or uvs gives a copy.
        public Vector3[] vertices { get => verts.ToArray(); set => verts = new List<Vector3>(value); }
        public Vector2[] uv => uvs[0]?.ToArray() ?? new Vector2[0];
        public Vector2[] uv2 => uvs[1]?.ToArray() ?? new Vector2[0];
        public int vertexCount => verts.Count;
        /// <summary>
        /// Fixed at 0, whereas Unity counts the blend shapes the mesh holds; in keeping with it,
        /// GetBlendShapeName throws for every index and GetBlendShapeIndex gives -1 for every name.
        /// </summary>
        public int blendShapeCount => 0;

        public void SetVertices(List<Vector3> v) { verts = new List<Vector3>(v); }
        public void SetNormals(List<Vector3> n) { norms = new List<Vector3>(n); }
        public void SetColors(List<Color> c) { cols = new List<Color>(c); }
        public void SetUVs(int channel, List<Vector2> u) { uvs[channel] = new List<Vector2>(u); }

        /// <summary>
        /// The submesh argument is ignored and one index list stands for the whole mesh, whereas
        /// Unity keeps a list per submesh; the stub checks only that every index is in range, not,
        /// as Unity does, that their count is a multiple of three.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            foreach (var i in triangles)
                if (i < 0 || i >= verts.Count) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            tris = (int[])triangles.Clone();
        }

        public void MarkDynamic() { }
        /// <summary>
        /// Empty, as the stub keeps no bounds; Unity recomputes them from the vertices.
        /// </summary>
        public void RecalculateBounds() { }
        public string GetBlendShapeName(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public int GetBlendShapeIndex(string name) => -1;

        internal void CopyFrom(Mesh m)
        {
            verts = new List<Vector3>(m.verts); norms = new List<Vector3>(m.norms); cols = new List<Color>(m.cols);
            for (int i = 0; i < uvs.Length; i++) uvs[i] = m.uvs[i] == null ? null : new List<Vector2>(m.uvs[i]);
            tris = (int[])m.tris.Clone(); indexFormat = m.indexFormat;
        }
    }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int antiAliasing = 1;
        // Set by Camera.Render when a camera renders into this texture: with no renderer, what it
        // renders is its clear colour.
        internal Color? cameraBackground;

        /// <summary>
        /// The depth argument is ignored and no depth buffer exists, whereas Unity allocates one
        /// with that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public class Texture2D : Texture
    {
        internal readonly Color[] px;
        readonly TextureFormat format;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: a single full-size level of pixels is kept, where Unity
        /// builds a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            px = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4); for (int i = 0; i < white.px.Length; i++) white.px[i] = Color.white; }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) { px[y * width + x] = color; }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < px.Length; i++) { var c = colors[i]; px[i] = new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            var bottom = Color.Lerp(At(x0, y0), At(x0 + 1, y0), fx);
            var top = Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        Color At(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return px[y * width + x];
        }

        // Pixels live on the CPU only; there is no GPU copy to upload to.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies from the active render target. Nothing is drawn, so that is the clear colour of a
        // camera that rendered into RenderTexture.active, else black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var c = RenderTexture.active?.cameraBackground ?? Color.black;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x < width && destY + y < height) px[(destY + y) * width + destX + x] = c;
        }

        public byte[] EncodeToPNG()
        {
            int ch = format == TextureFormat.RGB24 ? 3 : 4;
            var raw = new byte[(width * ch + 1) * height];
            int k = 0;
            for (int y = height - 1; y >= 0; y--)   // PNG rows run top-down, Unity's bottom-up
            {
                raw[k++] = 0;   // filter: none
                for (int x = 0; x < width; x++)
                {
                    var c = px[y * width + x];
                    raw[k++] = Byte(c.r); raw[k++] = Byte(c.g); raw[k++] = Byte(c.b);
                    if (ch == 4) raw[k++] = Byte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            Be(ihdr, 0, (uint)width); Be(ihdr, 4, (uint)height);
            ihdr[8] = 8; ihdr[9] = (byte)(ch == 4 ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte Byte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);

        static void Be(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            Be(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = Crc(crc, head[i]);
            foreach (var b in data) crc = Crc(crc, b);
            var tail = new byte[4]; Be(tail, 0, ~crc); s.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }
    }

    public static class ScreenCapture
    {
        // No renderer: the screen is blank.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(1280, 720);
            for (int i = 0; i < t.px.Length; i++) t.px[i] = Color.black;
            return t;
        }
    }

    public class ReflectionProbe : Behaviour
    {
        static int lastId;
        public ReflectionProbeMode mode;
        public ReflectionProbeRefreshMode refreshMode;
        public ReflectionProbeTimeSlicingMode timeSlicingMode;
        public int resolution = 128;
        public Vector3 size;
        public bool boxProjection;
        public float intensity = 1;

        /// <summary>
        /// Only counts: each call, on any probe, returns the next id from one shared counter (1, 2,
        /// 3 ...) and nothing is rendered, whereas Unity renders the probe's cubemap and returns an
        /// id for that render.
        /// </summary>
        public int RenderProbe() => ++lastId;
    }
}
