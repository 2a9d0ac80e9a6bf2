/*
 * Builds indexed triangle meshes for basic shapes. Each vertex is stored as a position, a normal
 * and a UV in parallel lists, and a flat list of index triples forms the triangles. The capsule is
 * made by spinning a 2D profile around Y with Lathe; the other shapes write their vertex grids
 * directly. Translate, Rotate and Scale change a Geo in place and return it, so calls can be
 * chained. Merge joins several parts into one Geo. ToMesh then copies the lists into a Unity Mesh,
 * reversing any triangle whose winding disagrees with its normals, so the shape builders may use
 * either winding.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Siatkowka
{
    /// <summary>
    /// Prosty odpowiednik three.js BufferGeometry: trójkąty siatki.
    /// Normalne wierzchołków są analityczne, dlatego podajemy je bezpośrednio, zamiast – jak Unity –
    /// wyprowadzać je ze ścian.
    /// </summary>
    public class Geo
    {
        /// <summary>
        /// Index k in Vertices, Normals and Uvs describes the same vertex, so the three lists must
        /// stay the same length; Add keeps them in step, and appending to only one list breaks
        /// every later index.
        /// </summary>
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        public readonly List<int> Indices = new List<int>();
        public List<Vector3> V => Vertices; public List<Vector3> N => Normals; public List<Vector2> UV => Uvs; public List<int> I => Indices;

        /// <summary>
        /// The returned value is the new vertex's position in the lists, which is the number that
        /// goes into Indices.
        /// </summary>
        public int Add(Vector3 v, Vector3 n, Vector2 uv) { Vertices.Add(v); Normals.Add(n); Uvs.Add(uv); return Vertices.Count - 1; }

        // ---------------- Kapsuła: CapsuleGeometry(r, length, capSeg, radSeg) ----------------
        public static Geo Capsule(float r, float length, int capSeg = 4, int radSeg = 8)
        {
            // The profile runs from the bottom pole to the top pole as radius px, height py and
            // normal (nx, ny); with capSeg 4 it has 10 points, and the shape's full height is
            // length + 2r.
            List<float> px = new List<float>(), py = new List<float>(), nx = new List<float>(), ny = new List<float>();
            for (int i = 0; i <= capSeg; i++)
            {
                // Bottom cap: th runs from -π/2 to 0 around the centre -length/2, so the first
                // point is the pole (0, -length/2 - r) and the last lies at radius r.
                float th = -Mathf.PI / 2 + Mathf.PI / 2 * i / capSeg;
                px.Add(r * Mathf.Cos(th)); py.Add(-length / 2 + r * Mathf.Sin(th));
                nx.Add(Mathf.Cos(th));     ny.Add(Mathf.Sin(th));
            }
            // Top cap, from 0 to π/2 around +length/2; the straight side is just the triangle band
            // between the two radius-r points, so it needs no extra vertices.
            for (int i = 0; i <= capSeg; i++)
            {
                float th = Mathf.PI / 2 * i / capSeg;
                px.Add(r * Mathf.Cos(th)); py.Add(length / 2 + r * Mathf.Sin(th));
                nx.Add(Mathf.Cos(th));     ny.Add(Mathf.Sin(th));
            }
            return Lathe(px, py, nx, ny, radSeg);
        }

        // ---------------- Lathe – obrót profilu wokół osi Y ----------------
        static Geo Lathe(List<float> px, List<float> py, List<float> nx, List<float> ny, int segments)
        {
            Geo g = new Geo();
            int n = px.Count;
            // There are segments + 1 copies of the profile; the last one, at phi = 2π, repeats the
            // first with u = 1 so the texture seam has its own vertices.
            for (int s = 0; s <= segments; s++)
            {
                float phi = 2 * Mathf.PI * s / segments, sn = Mathf.Sin(phi), cs = Mathf.Cos(phi);
                // Vertex index is i + s·n; the v coordinate divides by n - 1, so the profile needs
                // at least two points.
                for (int i = 0; i < n; i++)
                    g.Add(new Vector3(px[i] * sn, py[i], px[i] * cs),
                          new Vector3(nx[i] * sn, ny[i], nx[i] * cs),
                          new Vector2((float)s / segments, (float)i / (n - 1)));
            }
            for (int s = 0; s < segments; s++)
                for (int i = 0; i < n - 1; i++)
                {
                    // a is profile point i in column s and b is the same point in column s+1; with
                    // n = 10, s = 0, i = 0 the triangles are (0,10,1) and (11,1,10).
                    int a = i + s * n, b = a + n;
                    g.Indices.AddRange(new int[] { a, b, a + 1, b + 1, a + 1, b });
                }
            return g;
        }

        // ---------------- CylinderGeometry(rTop, rBottom, h, radSeg), jeden segment wysokości ----------------
        public static Geo Cylinder(float rTop, float rBottom, float h, int radSeg = 8, bool openEnded = false)
        {
            Geo g = new Geo();
            // Y part of the side normal before normalizing: a cone that is wider at the bottom
            // gets normals tilted up; h must be nonzero.
            float slant = (rBottom - rTop) / h;
            for (int iy = 0; iy <= 1; iy++)
            {
                // Row 0 is the top (y = h/2, radius rTop, v = 1) and row 1 the bottom (y = -h/2,
                // radius rBottom).
                float r = iy * (rBottom - rTop) + rTop;
                for (int x = 0; x <= radSeg; x++)
                {
                    float th = 2 * Mathf.PI * x / radSeg, sn = Mathf.Sin(th), cs = Mathf.Cos(th);
                    g.Add(new Vector3(r * sn, -iy * h + h / 2, r * cs),
                          new Vector3(sn, slant, cs).normalized,
                          new Vector2((float)x / radSeg, 1 - iy));
                }
            }
            for (int x = 0; x < radSeg; x++)
            {
                // Row 0 holds indices 0..radSeg and row 1 starts at radSeg+1; with radSeg 8 and x
                // = 0 this gives a=0, b=9, c=10, d=1.
                int a = x, b = radSeg + 1 + x, c = radSeg + 2 + x, d = x + 1;
                g.Indices.AddRange(new int[] { a, b, d, b, c, d });
            }
            // Caps get their own rim vertices with straight up or down normals, so the slanted
            // side normals do not shade across the edge.
            if (!openEnded)
                foreach (bool top in new bool[] { true, false })
                {
                    float r = top ? rTop : rBottom, s = top ? 1f : -1f;
                    // The centre is added before the rim, so start is c + 1; every cap vertex gets
                    // UV (0.5, 0.5), so caps show one texel.
                    int c = g.Add(new Vector3(0, h / 2 * s, 0), new Vector3(0, s, 0), new Vector2(0.5f, 0.5f));
                    int start = g.Vertices.Count;
                    for (int x = 0; x <= radSeg; x++)
                    {
                        float th = 2 * Mathf.PI * x / radSeg;
                        g.Add(new Vector3(r * Mathf.Sin(th), h / 2 * s, r * Mathf.Cos(th)), new Vector3(0, s, 0), new Vector2(0.5f, 0.5f));
                    }
                    for (int x = 0; x < radSeg; x++)
                        g.Indices.AddRange(new int[] { start + x, start + x + 1, c });
                }
            return g;
        }

        // ---------------- SphereGeometry ----------------
        public static Geo Sphere(float r, int wSeg = 16, int hSeg = 12,
                                 float phiStart = 0, float phiLength = 2 * Mathf.PI,
                                 float thetaStart = 0, float thetaLength = Mathf.PI)
        {
            Geo g = new Geo();
            // Capped at π, it tells whether the last row really ends at the bottom pole.
            float thetaEnd = Mathf.Min(thetaStart + thetaLength, Mathf.PI);
            int[,] idx = new int[hSeg + 1, wSeg + 1];
            for (int iy = 0; iy <= hSeg; iy++)
            {
                float v = (float)iy / hSeg;
                for (int ix = 0; ix <= wSeg; ix++)
                {
                    float u = (float)ix / wSeg;
                    float phi = phiStart + u * phiLength, th = thetaStart + v * thetaLength;
                    // theta = 0 is the +Y pole; phi turns around Y. The normal is the direction
                    // from the centre, so r = 0 gives zero normals.
                    Vector3 p = new Vector3(-r * Mathf.Cos(phi) * Mathf.Sin(th), r * Mathf.Cos(th), r * Mathf.Sin(phi) * Mathf.Sin(th));
                    idx[iy, ix] = g.Add(p, p.normalized, new Vector2(u, 1 - v));
                }
            }
            for (int iy = 0; iy < hSeg; iy++)
                for (int ix = 0; ix < wSeg; ix++)
                {
                    int a = idx[iy, ix + 1], b = idx[iy, ix], c = idx[iy + 1, ix], d = idx[iy + 1, ix + 1];
                    // At a pole row, a and b (or c and d) are the same point, so that triangle
                    // would have no area and is left out unless the range stops short of the pole.
                    if (iy != 0 || thetaStart > 0) g.Indices.AddRange(new int[] { a, b, d });
                    if (iy != hSeg - 1 || thetaEnd < Mathf.PI) g.Indices.AddRange(new int[] { b, c, d });
                }
            return g;
        }

        // ---------------- TorusGeometry(R, tube, radSeg, tubSeg) ----------------
        public static Geo Torus(float R, float tube, int radSeg = 12, int tubSeg = 48)
        {
            Geo g = new Geo();
            for (int j = 0; j <= radSeg; j++)
                for (int i = 0; i <= tubSeg; i++)
                {
                    // u goes around the main ring in the XY plane (around Z), v around the tube.
                    float u = (float)i / tubSeg * Mathf.PI * 2, v = (float)j / radSeg * Mathf.PI * 2;
                    Vector3 p = new Vector3((R + tube * Mathf.Cos(v)) * Mathf.Cos(u),
                                            (R + tube * Mathf.Cos(v)) * Mathf.Sin(u),
                                            tube * Mathf.Sin(v));
                    // Centre of the tube's circle at angle u; the normal points from it to the
                    // surface point.
                    Vector3 c = new Vector3(R * Mathf.Cos(u), R * Mathf.Sin(u), 0);
                    g.Add(p, (p - c).normalized, new Vector2((float)i / tubSeg, (float)j / radSeg));
                }
            for (int j = 1; j <= radSeg; j++)
                for (int i = 1; i <= tubSeg; i++)
                {
                    // Rows are tubSeg + 1 wide: a and d lie in ring j, b and c in ring j - 1.
                    int a = (tubSeg + 1) * j + i - 1, b = (tubSeg + 1) * (j - 1) + i - 1,
                        c = (tubSeg + 1) * (j - 1) + i, d = (tubSeg + 1) * j + i;
                    g.Indices.AddRange(new int[] { a, b, d, b, c, d });
                }
            return g;
        }

        // ---------------- PlaneGeometry(w, h) ----------------
        public static Geo Plane(float w, float h)
        {
            Geo g = new Geo();
            Vector3 n = new Vector3(0, 0, 1);
            // Faces +Z and is centred on the origin: vertices 0 to 3 are top-left, top-right,
            // bottom-left and bottom-right.
            g.Add(new Vector3(-w / 2, h / 2, 0), n, new Vector2(0, 1));
            g.Add(new Vector3(w / 2, h / 2, 0), n, new Vector2(1, 1));
            g.Add(new Vector3(-w / 2, -h / 2, 0), n, new Vector2(0, 0));
            g.Add(new Vector3(w / 2, -h / 2, 0), n, new Vector2(1, 0));
            g.Indices.AddRange(new int[] { 0, 2, 1, 2, 3, 1 });
            return g;
        }

        // ---------------- RingGeometry(inner, outer, radSeg = 40) ----------------
        public static Geo Ring(float inner, float outer, int seg = 40)
        {
            Geo g = new Geo();
            Vector3 n = new Vector3(0, 0, 1);
            for (int i = 0; i <= seg; i++)
            {
                float a = 2 * Mathf.PI * i / seg, cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                // Inner and outer points alternate: even indices are inner (v = 0), odd ones are
                // outer (v = 1); the seg + 1 pairs repeat the start at the seam.
                g.Add(new Vector3(inner * cs, inner * sn, 0), n, new Vector2((float)i / seg, 0));
                g.Add(new Vector3(outer * cs, outer * sn, 0), n, new Vector2((float)i / seg, 1));
            }
            for (int i = 0; i < seg; i++)
            {
                int k = 2 * i, kk = 2 * i + 1, k2 = 2 * i + 2, kk2 = 2 * i + 3;
                g.Indices.AddRange(new int[] { k, kk, k2, kk, kk2, k2 });
            }
            return g;
        }

        public Geo Translate(float x, float y, float z)
        {
            Vector3 d = new Vector3(x, y, z);
            // Normals stay as they are, because moving a shape does not change any direction.
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = Vertices[i] + d;
            return this;
        }

        /// <summary>Obrót geometrii: wierzchołków i normalnych.</summary>
        public Geo RotateX(float a) { return Rotate(Js.XYZ(a, 0, 0)); }

        /// <summary>
        /// Angles are in radians, because AA converts them to degrees.
        /// </summary>
        public Geo RotateY(float a) { return Rotate(Js.XYZ(0, a, 0)); }
        public Geo RotateZ(float a) { return Rotate(Js.XYZ(0, 0, a)); }

        Geo Rotate(Quaternion q)
        {
            for (int i = 0; i < Vertices.Count; i++) { Vertices[i] = q * Vertices[i]; Normals[i] = q * Normals[i]; }
            return this;
        }

        public Geo Scale(float x, float y, float z)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                Vertices[i] = Vector3.Scale(Vertices[i], new Vector3(x, y, z));
                // A normal is divided by the scale factors and then normalized again; scaling
                // (2,1,1) turns the normal (1,1,0)/√2 into the direction of (0.5,1,0), leaning
                // toward the axis that was not stretched; a factor of 0 divides by zero.
                Normals[i] = new Vector3(Normals[i].x / x, Normals[i].y / y, Normals[i].z / z).normalized;
            }
            return this;
        }

        public static Geo Merge(params Geo[] parts)
        {
            Geo g = new Geo();
            foreach (Geo p in parts)
            {
                // Each part's indices are shifted by the number of vertices already gathered, so
                // two planes become 0..3 and 4..7; the parts themselves are not changed.
                int off = g.Vertices.Count;
                g.Vertices.AddRange(p.Vertices); g.Normals.AddRange(p.Normals); g.Uvs.AddRange(p.Uvs);
                foreach (int i in p.Indices) g.Indices.Add(i + off);
            }
            return g;
        }

        /// <summary>Budowa Unity mesh. Trójkąty, których skrętność nie zgadza się z normalnymi,
        /// są odwracane.</summary>
        public Mesh ToMesh(string name = "geometria")
        {
            Mesh m = new Mesh { name = name };
            // 16-bit indices reach only 65535, so large meshes switch to 32-bit.
            if (Vertices.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(Vertices);
            m.SetNormals(Normals);
            m.SetUVs(0, Uvs);
            // The flips go into a copy, so Indices keeps its original order.
            int[] tri = Indices.ToArray();
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                // If the face normal (b-a)×(c-a) points away from the summed vertex normals,
                // swapping b and c makes the side the normals point to the front face under
                // Unity's clockwise rule; triangles with zero area are left as they are.
                if (Vector3.Dot(Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]), Normals[a] + Normals[b] + Normals[c]) < 0)
                { tri[i + 1] = c; tri[i + 2] = b; }
            }
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}
