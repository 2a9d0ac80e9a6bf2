/*
 * Builds one volleyball player from a Resources prefab and drives its look and pose. Create
 * instantiates the prefab. The constructor gives each renderer a new material instance chosen by
 * its lowercased name, puts every transform on layer 8, and records the prefab scale and the
 * rotation linking the skeleton's axes to the transform. SetLook then uses a seeded generator to
 * pick skin, hair, brows, face shapes and stubble, and finds the expression shapes SetMina needs.
 * Place and PlaceMocap position the model, and SetNumber paints shirt numbers into a texture.
 * SetCloth and SetPot feed shader values to the stored materials, and Freeze bakes the current
 * pose into static meshes.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Siatkowka
{
    /// <summary>
    /// Instancja modelu zawodnika: materiały, szkielet, strój i proporcje.
    /// </summary>
    public class Postac
    {
        public readonly GameObject Go;
        public readonly Szkielet S;
        readonly Transform model;
        /// <summary>
        /// Set once in the constructor; Place multiplies a look rotation by this so the skeleton's
        /// Forward and Up, not the transform's axes, follow the requested direction.
        /// </summary>
        Quaternion modelBasis;
        public const int LAYER = 8;
        /// <summary>
        /// face and minaIdx stay null until SetLook finds a skinned body mesh and calls FindMina,
        /// so SetMina does nothing before that.
        /// </summary>
        SkinnedMeshRenderer face;
        int[] minaIdx;
        /// <summary>
        /// Per-player instances made in the constructor; SetCloth and SetPot write to them directly
        /// instead of searching the renderers.
        /// </summary>
        Material skinMat, shirtMat0, shortsMat0;
        /// <summary>
        /// Static, so the diagnostic line in the constructor is written only for the first player
        /// built.
        /// </summary>
        static bool logged;
        static Font font;
        /// <summary>
        /// Filled by SetNumber from the shirt renderer and used there to receive the number texture
        /// and colour.
        /// </summary>
        Material shirtMat;
        /// <summary>
        /// Number atlas, loaded on the first SetNumber call and then shared by all players.
        /// </summary>
        static Texture2D digits;
        static bool numLog;

        static Material Template(string name)
        {
            // Returns the shared asset, so every caller wraps it in new Material to keep
            // per-player changes off the asset itself.
            var m = Resources.Load<Material>("Zawodnicy/Materialy/" + name);
            if (m == null) Debug.LogWarning("[Siatkówka] brak materiału " + name);
            return m;
        }
        /// <summary>
        /// Gives null when the texture is missing; SetLook checks for this before assigning, the
        /// constructor does not.
        /// </summary>
        static Texture2D Tex(string name) => Resources.Load<Texture2D>("Zawodnicy/Tekstury/" + name);

        public static Postac Create(string modelName, Barwy kit, Transform parent = null)
        {
            var prefab = Resources.Load<GameObject>("Zawodnicy/" + modelName);
            // A missing prefab logs an error and yields null rather than a player.
            if (prefab == null) { Debug.LogError("[Siatkówka] brak modelu Zawodnicy/" + modelName); return null; }
            var go = UnityEngine.Object.Instantiate(prefab, parent);
            // Drops the "(Clone)" suffix, because SetLook and SetHeight test Go.name for the "BRA"
            // prefix.
            go.name = modelName;
            return new Postac(go, modelName, kit);
        }

        float baseScale = 1;
        Postac(GameObject go, string modelName, Barwy kit)
        {
            Go = go; model = go.transform;
            // The true argument includes inactive children, so hair variants that are switched on
            // later are on the layer too.
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LAYER;
            // The "BRA" prefix picks the dark skin, short01 hair and shoes06; every other model
            // name gets the light variants.
            bool african = modelName.StartsWith("BRA");

            // materiały: skóra, włosy, głowa, stroje, inne
            var skin = new Material(Template("SkoraPBR") ?? Template("Skora"));
            skin.SetTexture("_PoryTex", Detale.Pory); skin.SetFloat("_PoryScale", 64); skin.SetFloat("_PoryStr", 0.35f);
            skinMat = skin;
            skin.mainTexture = Tex(african ? "young_darkskinned_male_diffuse"
                                   : "young_lightskinned_male_diffuse");
            var hair = new Material(Template("Fryzura") ?? Template("Wlosy")); hair.SetFloat("_Glossiness", 0.3f); hair.SetFloat("_Cutoff", 0.5f);
            hair.mainTexture = Tex(modelName.StartsWith("BRA") ? "short01_diffuse" : "short02_diffuse");
            // Turns off every hair variant except the default one. For a BRA model a renderer
            // named "x.short01" stays active and "x.short02" or "x.afro01" is hidden.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // zostaje tylko domyślny wariant fryzury
                var nm = r.name.ToLowerInvariant();
                if (nm.Contains("short0") || nm.Contains("afro"))
                    r.gameObject.SetActive(nm.EndsWith(modelName.StartsWith("BRA") ? ".short01" : ".short02"));
            }
            var brow = new Material(Template("Wlosy"));
            brow.mainTexture = Tex("eyebrow001");
            var lash = new Material(Template("Wlosy")); lash.mainTexture = Tex("eyelashes01");
            var eye = new Material(Template("Oko") ?? Template("Skora")); eye.mainTexture = Tex("brown_eye");
            var shoes = new Material(Template("Buty") ?? Template("Skora"));
            shoes.SetTexture("_SiatkaTex", Detale.Siatka);
            shoes.mainTexture = Tex(african ? "shoes06_diffuse" : "shoes05_diffuse");
            var shirt = new Material(Template("Stroj")); shirt.SetColor("_Color", Js.Hex(kit.Shirt)); shirt.SetColor("_TrimColor", Js.Hex(kit.Trim));
            shirt.SetTexture("_SiatkaTex", Detale.Siatka); shirt.SetFloat("_Wzor", 1); shirt.SetColor("_AltColor", Js.Hex(kit.Trim));
            shirt.SetFloat("_MaxUp", 0.015f); shirt.SetFloat("_Odstep", 0.012f); shirt.SetTexture("_FaldyTex", Detale.Faldy);
            shirtMat0 = shirt;
            var shorts = new Material(Template("Stroj")); shorts.SetColor("_Color", Js.Hex(kit.Shorts)); shorts.SetColor("_TrimColor", Js.Hex(kit.Shorts));
            shorts.SetTexture("_SiatkaTex", Detale.Siatka); shorts.SetTexture("_FaldyTex", Detale.Faldy);
            shorts.SetFloat("_SiatkaScale", 140); shorts.SetFloat("_Glossiness", 0.38f);
            shorts.SetFloat("_MaxUp", 0.04f); shorts.SetFloat("_Odstep", 0.003f);
            shorts.SetFloat("_LuzOd", 0.45f); shorts.SetFloat("_Wzor", 1); shorts.SetColor("_AltColor", Js.Hex(kit.Shirt));
            shorts.SetFloat("_PasyDo", 1.1f); shorts.SetFloat("_PasyR", 0.2f);
            shortsMat0 = shorts;
            // Knee pads ("nakolann") get this fixed dark kit; collar and cuffs get the team trim
            // colour, socks are white with trim.
            var dark = Kit("#1d1f24", "#5b616b", 50, 0.18f, 6);
            var trim = Kit(kit.Trim, kit.Trim, 260, 0.3f, 6);
            var sock = Kit("#ffffff", kit.Trim, 200, 0.25f, 40);
            // Untextured material for the number meshes; SetNumber later hides those meshes and
            // paints the digits into the shirt instead.
            var num = Plain(kit.Number, 0.55f);

            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var n = r.name.ToLowerInvariant();
                // The first matching test wins, so order matters: ".body" is checked before
                // everything else, and hair before shirt or shorts.
                var m = n.EndsWith(".body") ? skin : n.Contains("high-poly") ? eye : n.Contains("eyebrow") ? brow
                      : n.Contains("eyelash") ? lash : n.Contains("shoes") ? shoes
                      : (n.Contains("short0") || n.Contains("afro")) ? hair : n.Contains("koszulka") ? shirt
                      : n.Contains("spodenki") ? shorts : n.Contains("nakolann") ? dark
                      : (n.Contains("kolnierz") || n.Contains("mankiet")) ? trim : n.Contains("skarpety") ? sock
                      : n.Contains("numer") ? num : null;
                // Renderers that match no name keep the prefab's own materials.
                if (m == null) continue;
                var mats = r.sharedMaterials;
                // Every submesh slot gets the same material, however many the renderer has.
                for (int i = 0; i < mats.Length; i++) mats[i] = m;
                r.sharedMaterials = mats;
                // Bounds are recomputed each frame even when the renderer is off screen, so
                // animated limbs reaching outside the bind-pose bounds are not culled.
                if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
                r.shadowCastingMode = (n.Contains("eyelash") || n.Contains("eyebrow"))
                    ? ShadowCastingMode.Off : ShadowCastingMode.On;
            }

            // Taken before any SetHeight call, so heights scale relative to the prefab's own
            // scale.
            baseScale = model.localScale.x;
            S = new Szkielet(model);
            if (!logged)
            {
                logged = true;
                Debug.Log("[Siatkówka] model " + modelName + ": Up=" + S.Up.ToString("F2") + " Forward=" + S.Forward.ToString("F2")
                    + " Left=" + S.Left.ToString("F2") + " skala=" + model.localScale.x + " animator=" + (go.GetComponent<Animator>()?.avatar != null));
            }
            // Inverse of the rotation that points Z at the skeleton's world Forward and Y at its
            // Up, times the current rotation. Place later computes LookRotation(d, up) * this,
            // which sends the skeleton's Forward to d.
            modelBasis = Quaternion.Inverse(Quaternion.LookRotation(model.rotation * S.Forward, model.rotation * S.Up))
                         * model.rotation;
        }

        /// <summary>
        /// SetLook draws from the first four entries only; afro01 is reached only through the
        /// separate chance for BRA models, but all five are matched when toggling renderers.
        /// </summary>
        static readonly string[] HAIR = { "short01", "short02", "short03", "short04", "afro01" };
        static readonly string[] BROWS = { "eyebrow001", "eyebrow003", "eyebrow006", "eyebrow009" };

        public string Hair { get; private set; }
        public void SetLook(int seed, string nation)
        {
            // The same seed always gives the same look, as long as the draws below keep their
            // order.
            var rnd = new System.Random(seed * 7919 + 17);
            bool african = Go.name.StartsWith("BRA");
            // One random draw happens here only for models that are neither BRA nor JPN, which
            // shifts every later draw for those players.
            string skin = african ? "young_darkskinned_male_diffuse"
                : nation == "JPN" ? "young_lightskinned_male_diffuse3"
                : rnd.NextDouble() < 0.5 ? "young_lightskinned_male_diffuse" : "young_lightskinned_male_diffuse2";
            // The afro draw happens only for BRA models: a 35% chance, otherwise one of short01 to
            // short04.
            string hair = african && rnd.NextDouble() < 0.35 ? "afro01" : HAIR[rnd.Next(4)];
            Hair = hair;
            string brow = BROWS[rnd.Next(BROWS.Length)];
            foreach (var r in Go.GetComponentsInChildren<Renderer>(true))
            {
                var n = r.name.ToLowerInvariant();
                if (n.EndsWith(".body"))
                {
                    var t = Tex(skin);
                    // These are the player's own material instances from the constructor, so other
                    // players keep their textures.
                    if (t != null) foreach (var m in r.sharedMaterials) m.mainTexture = t;
                    // SetFace resets all blend shapes to zero, including the expression shapes
                    // FindMina then locates.
                    if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null) { SetFace(smr, rnd); FindMina(smr); }
                    // Zarost: brak albo od cienia do średniej brody.
                    var x = rnd.NextDouble();
                    foreach (var m in r.sharedMaterials)
                        if (m.HasProperty("_Zarost"))
                            m.SetFloat("_Zarost", x < 0.45 ? 0f : (float)(0.35 + (x - 0.45) / 0.55 * 0.6));
                }
                else if (System.Linq.Enumerable.Any(HAIR, h => n.EndsWith("." + h)))
                {
                    // All hair renderers share one hair material, and only the chosen variant
                    // stays active, so retexturing it affects just the visible hair.
                    bool on = n.EndsWith("." + hair);
                    r.gameObject.SetActive(on);
                    if (on)
                    {
                        var t = Tex(hair == "afro01" ? "afro_diffuse" : hair + "_diffuse");
                        if (t != null) foreach (var m in r.sharedMaterials) m.mainTexture = t;
                    }
                }
                else if (n.Contains("eyebrow"))
                {
                    // Applies the eyebrow texture drawn earlier to the brow material on each
                    // eyebrow renderer.
                    var t = Tex(brow);
                    if (t != null) foreach (var m in r.sharedMaterials) m.mainTexture = t;
                }
            }
        }

        /// <summary>
        /// The order here is the order of the weights SetMina expects.
        /// </summary>
        public static readonly string[] MINY = { "krzyk", "usmiech", "wysilek", "smutek" };
        void FindMina(SkinnedMeshRenderer smr)
        {
            var m = smr.sharedMesh;
            face = smr;
            minaIdx = new int[MINY.Length];
            for (int k = 0; k < MINY.Length; k++)
            {
                // -1 marks an expression with no blend shape ending in "mina_" plus its name;
                // SetMina skips it.
                minaIdx[k] = -1;
                for (int i = 0; i < m.blendShapeCount; i++)
                    if (m.GetBlendShapeName(i).EndsWith("mina_" + MINY[k]))
                    { minaIdx[k] = i; break; }
            }
        }
        // Wagi 0..1, blendshape'y w skali 0..100.
        public void SetMina(float[] w)
        {
            // Does nothing until SetLook has found a face mesh.
            if (face == null || minaIdx == null) return;
            // Extra weights are ignored and missing ones leave their shapes unchanged. For example
            // w = {1, 0.5} sets krzyk to 100 and usmiech to 50.
            for (int k = 0; k < minaIdx.Length && k < w.Length; k++)
                if (minaIdx[k] >= 0) face.SetBlendShapeWeight(minaIdx[k], Mathf.Clamp01(w[k]) * 100f);
        }

        public void SetCloth(Vector3 lag, float wave, float phase)
        {
            // lag goes into the xyz of _Luz; wave and phase go into x and y of _Fala. Only the
            // shirt and shorts materials receive them.
            var l = new Vector4(lag.x, lag.y, lag.z, 0);
            var f = new Vector4(wave, phase, 0, 0);
            foreach (var m in new[] { shirtMat0, shortsMat0 })
                if (m != null) { m.SetVector("_Luz", l); m.SetVector("_Fala", f); }
        }

        /// <summary>
        /// Bone names with a radius that is multiplied by the model's vertical scale to approximate
        /// each body part's lowest surface.
        /// </summary>
        static readonly (string bone, float r)[] SOLID = {
            ("Hips", 0.13f), ("Spine1", 0.13f), ("Spine2", 0.13f), ("Head", 0.11f),
            ("LeftShoulder", 0.08f), ("RightShoulder", 0.08f), ("LeftForeArm", 0.05f), ("RightForeArm", 0.05f),
            ("LeftHand", 0.03f), ("RightHand", 0.03f), ("LeftLeg", 0.06f), ("RightLeg", 0.06f),
        };
        // Podnosi model tak, żeby żadna z kości nie zeszła pod podłogę.
        public void KeepAboveFloor(float floorY = 0)
        {
            // If none of the bones exist, low stays at MaxValue and the model is not moved.
            float low = float.MaxValue;
            foreach (var (n, r) in SOLID)
            {
                var b = S.Bone(n);
                // Bone height minus scaled radius. Head at y = 0.05, radius 0.11, scale 1 gives
                // -0.06, so a floor at 0 lifts the model by 0.06.
                if (b != null) low = Mathf.Min(low, b.position.y - r * model.lossyScale.y);
            }
            // Only raises the model; it never lowers one that floats above the floor.
            if (low < floorY) model.position += Vector3.up * (floorY - low);
        }

        public void Freeze()
        {
            // Without the true argument inactive objects are already skipped; the check below also
            // skips disabled renderers.
            foreach (var smr in Go.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!smr.enabled || !smr.gameObject.activeInHierarchy) continue;
                var m = new Mesh { name = smr.name + " (poza)" };
                // Captures the current animated pose as a plain mesh.
                smr.BakeMesh(m);
                var go = new GameObject(smr.name + " (poza)") { layer = LAYER };
                // Parented with identity local placement so the baked mesh sits where the skinned
                // one was drawn.
                go.transform.SetParent(smr.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = smr.sharedMaterials;
                mr.shadowCastingMode = smr.shadowCastingMode;
                // The skinned renderer and then the Animator are switched off, so only the baked
                // copy shows and the pose no longer changes.
                smr.enabled = false;
            }
            var anim = Go.GetComponent<Animator>();
            if (anim != null) anim.enabled = false;
        }

        public Vector3 BoneJs(string name, Vector3 localOffset = default)
        {
            var p = S.Bone(name).TransformPoint(localOffset);
            // Returns the world point with z negated, the same flip used between the JS frame and
            // Unity space.
            return new Vector3(p.x, p.y, -p.z);
        }

        /// <summary>
        /// Each group holds opposite variants; SetFace applies at most one shape from a group.
        /// </summary>
        static readonly string[][] FACE_GROUPS = {
            new[] { "nos_szeroki", "nos_waski" }, new[] { "nos_dlugi", "nos_krotki" },
            new[] { "nos_zadarty", "nos_opadly" }, new[] { "nos_garb" }, new[] { "nos_duzy" },
            new[] { "broda_szeroka", "broda_waska" }, new[] { "broda_wysunieta", "broda_cofnieta" },
            new[] { "broda_dluga" }, new[] { "szczeka_mocna" }, new[] { "usta_szerokie", "usta_waskie" },
            new[] { "warga_pelna" }, new[] { "kosci_policzkowe", "policzki_zapadle" },
            new[] { "uszy_duze" }, new[] { "uszy_odstajace" },
            new[] { "twarz_szczupla", "twarz_pelna" }, new[] { "twarz_kwadratowa" },
        };
        static void SetFace(SkinnedMeshRenderer smr, System.Random rnd)
        {
            var m = smr.sharedMesh;
            // Resets every blend shape on the mesh, not only the face ones, before new ones are
            // chosen.
            for (int i = 0; i < m.blendShapeCount; i++) smr.SetBlendShapeWeight(i, 0);
            foreach (var g in FACE_GROUPS)
            {
                // Each group is skipped with probability 0.45.
                if (rnd.NextDouble() < 0.45) continue;
                var pick = g[rnd.Next(g.Length)];
                // Tries the exact name "twarz_" plus the pick, then any shape whose name ends with
                // it.
                int idx = m.GetBlendShapeIndex("twarz_" + pick);
                // When nothing matches, FirstOrDefault gives 0, which is why the name is checked
                // again below.
                if (idx < 0) idx = System.Linq.Enumerable.Range(0, m.blendShapeCount)
                    .FirstOrDefault(i => m.GetBlendShapeName(i).EndsWith("twarz_" + pick));
                // Chosen shapes get a weight between 20 and 80 on the 0..100 scale.
                if (idx >= 0 && m.GetBlendShapeName(idx).EndsWith(pick))
                    smr.SetBlendShapeWeight(idx, (float)(20 + rnd.NextDouble() * 60));
            }
        }

        /// <summary>Wzrost w metrach.</summary>
        public void SetHeight(float meters)
        {
            // Each model's height at its prefab scale. A non-BRA model at 1.97 m keeps baseScale;
            // at 2.07 m it scales by about 1.051.
            float natural = Go.name.StartsWith("BRA") ? 2.01f : 1.97f;
            model.localScale = Vector3.one * (meters / natural) * baseScale;
        }

        /// <summary>Maluje numer w teksturze koszulki (UV2), w miejscu siatek numeru.</summary>
        public void SetNumber(int number, string colorHex)
        {
            SkinnedMeshRenderer shirtSmr = null;
            var backs = new System.Collections.Generic.List<(Renderer r, bool back)>();
            foreach (var r in Go.GetComponentsInChildren<Renderer>(true))
            {
                var n = r.name.ToLowerInvariant();
                // If several shirt renderers exist, the last skinned one found is used.
                if (n.Contains("koszulka") && r is SkinnedMeshRenderer s) { shirtSmr = s; shirtMat = s.sharedMaterial; }
                if (n.Contains("numer"))
                {
                    // Names containing "plecy" mark the back number plate; all other number meshes
                    // count as front plates.
                    backs.Add((r, n.Contains("plecy")));
                    r.enabled = false;     // numer malujemy w teksturze koszulki
                }
            }
            if (shirtSmr == null || shirtMat == null) return;

            // Without the atlas, alpha becomes 255 and each digit cell is painted as a solid
            // block.
            if (digits == null) digits = Resources.Load<Texture2D>("Cyfry");
            // This constant hides the field S, which is why the skeleton is reached through this.S
            // below.
            const int S = 512;          // rozmiar tekstury numeru
            const float GLYPH = 128;    // szerokość cyfry w atlasie
            var pix = new Color32[S * S];
            var bm = shirtSmr.sharedMesh; var v = bm.vertices;
            // Uses uv2 only when it has one entry per vertex; otherwise falls back to the main
            // UVs.
            var uv2 = bm.uv2 != null && bm.uv2.Length == bm.vertexCount ? bm.uv2 : bm.uv;
            var shirtTf = shirtSmr.transform;

            // Osie postaci w przestrzeni świata.
            var f = model.rotation * this.S.Forward; var u = model.rotation * this.S.Up;
            var le = model.rotation * this.S.Left;
            var num = number.ToString();
            foreach (var (r, back) in backs)
            {   // center = środek siatki numeru
                // The plate mesh comes from a skinned renderer or from a MeshFilter; plates with
                // neither are skipped.
                var m0 = (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh;
                if (m0 == null) continue;
                var tt = r.transform;
                // Plate vertices are transformed without skinning; their mean gives the plate
                // centre in world space.
                var nv = m0.vertices.Select(w => tt.TransformPoint(w)).ToArray();
                var center = nv.Aggregate(Vector3.zero, (s, w) => s + w) / nv.Length;
                // For the back plate the side axis and forward test are flipped, so digits read
                // left to right when seen from behind.
                var side = back ? -le : le; float faceSign = back ? -1 : 1;
                // Normal equations for a least-squares fit of shirt u and v as affine functions of
                // the plate coordinates (a, b).
                var A = new double[3, 3]; var rx = new double[3]; var ru = new double[3];
                int used = 0;
                for (int i = 0; i < v.Length; i++)
                {
                    var d = shirtTf.TransformPoint(v[i]) - center;
                    // Drops shirt vertices more than 3 cm behind the plate along the facing
                    // direction, such as the opposite side of the torso.
                    if (Vector3.Dot(d, f) * faceSign < -0.03f) continue;
                    float a = Vector3.Dot(d, side), b = Vector3.Dot(d, u);
                    // Only vertices within 20 cm of the centre on both plate axes take part in the
                    // fit.
                    if (Mathf.Abs(a) > 0.2f || Mathf.Abs(b) > 0.2f) continue;
                    var p = new[] { (double)a, b, 1 };
                    for (int j = 0; j < 3; j++)
                    {
                        // Builds A = Σ p·pᵀ and the right-hand sides Σ p·u and Σ p·v.
                        for (int k = 0; k < 3; k++) A[j, k] += p[j] * p[k];
                        rx[j] += p[j] * uv2[i].x; ru[j] += p[j] * uv2[i].y;
                    }
                    used++;
                }
                if (!numLog) Debug.Log("[Siatkówka] numer " + (back ? "plecy" : "przód") + ": wierzchołki " + used
                    + ", płytka " + nv.Length + ", środek " + center.ToString("F2") + ", uv "
                    + (used > 0 ? "ok" : "-"));
                // Fewer than six vertices are treated as too few for a usable fit.
                if (used < 6) continue;
                // Gives cx = (∂u/∂a, ∂u/∂b, u at the centre) and cu the same for v.
                var cx = Solve3(A, rx); var cu = Solve3(A, ru);
                // Determinant of the 2×2 linear part; near zero the UV mapping cannot be inverted
                // to plate coordinates.
                double det = cx[0] * cu[1] - cx[1] * cu[0];
                if (Math.Abs(det) < 1e-9) continue;
                // Prostokąt z cyframi rzutowany w UV koszulki.
                float wRect = back ? 0.25f : 0.16f; float hRect = wRect * 0.5f; float gap = wRect * 0.05f;
                float totalW = num.Length * hRect + (num.Length - 1) * gap;
                float uMin = 1, uMax = 0, vMin = 1, vMax = 0;
                // The number rectangle's corners in plate coordinates, centred on the plate.
                var ext = new[] { new Vector2(-totalW / 2, -wRect / 2), new Vector2(totalW / 2, -wRect / 2),
                                  new Vector2(-totalW / 2, wRect / 2), new Vector2(totalW / 2, wRect / 2) };
                foreach (var c in ext)
                {   // rzuty rogów na przestrzeń UV płytki: bbox wyznacza obszar rasteryzacji
                    float uu = (float)(cx[0] * c.x + cx[1] * c.y + cx[2]), vv = (float)(cu[0] * c.x + cu[1] * c.y + cu[2]);
                    uMin = Mathf.Min(uMin, uu); uMax = Mathf.Max(uMax, uu); vMin = Mathf.Min(vMin, vv); vMax = Mathf.Max(vMax, vv);
                }
                // Bounding box of the corners in texels, with a one-texel margin, clamped to the
                // texture.
                int x0 = Mathf.Clamp(Mathf.FloorToInt(uMin * S) - 1, 0, S - 1), x1 = Mathf.Clamp(Mathf.CeilToInt(uMax * S) + 1, 0, S - 1);
                int y0 = Mathf.Clamp(Mathf.FloorToInt(vMin * S) - 1, 0, S - 1), y1 = Mathf.Clamp(Mathf.CeilToInt(vMax * S) + 1, 0, S - 1);
                for (int py = y0; py <= y1; py++)
                for (int px = x0; px <= x1; px++)
                {
                    // Texel centre in UV, minus the fitted UV at the plate centre.
                    double su = (px + 0.5) / S - cx[2], sv = (py + 0.5) / S - cu[2];
                    // Cramer's rule inverts the fitted 2×2 map, turning the texel back into plate
                    // coordinates.
                    float plateX = (float)((su * cu[1] - sv * cx[1]) / det), plateY = (float)((cx[0] * sv - cu[0] * su) / det);
                    float x = plateX + totalW / 2, y = plateY;
                    if (x < 0 || x > totalW || Mathf.Abs(y) > wRect / 2) continue;
                    // ci is the digit index and cp the offset inside its cell; points in the gaps
                    // are skipped.
                    int ci = Mathf.FloorToInt(x / (hRect + gap)); float cp = x - ci * (hRect + gap);
                    if (ci >= num.Length || cp > hRect) continue;
                    // The atlas holds digits 0 to 9 in 128-pixel cells across 1280; sampling spans
                    // 126 pixels around each cell centre.
                    float u0 = ((num[ci] - '0') * GLYPH + GLYPH * 0.5f + (cp / hRect - 0.5f) * 126) / 1280f;
                    // Maps the number's height onto atlas v from 0.02 to 0.98.
                    float v0 = 0.5f + y / wRect * 0.96f;
                    byte a = (byte)(digits != null ? digits.GetPixelBilinear(u0, v0).a * 255 : 255);
                    int idx = py * S + px;
                    // Keeps the larger alpha, so overlapping plates never erase each other.
                    if (a > pix[idx].a) pix[idx] = new Color32(255, 255, 255, a);
                }
            }

            var tex = new Texture2D(S, S, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            // Builds the mipmaps and drops the CPU copy, so the texture can no longer be read
            // back.
            tex.SetPixels32(pix); tex.Apply(true, true);
            if (!numLog) { numLog = true; Debug.Log("[Siatkówka] numer: pikseli " + pix.Count(q => q.a > 0)
                + ", płytek " + backs.Count + ", koszulka uv " + uv2.Length + "/" + v.Length); }
            // The shader receives a white alpha mask plus a separate colour for the digits.
            shirtMat.SetTexture("_NumTex", tex);
            shirtMat.SetColor("_NumColor", Js.Hex(colorHex));
        }

        static double[] Solve3(double[,] A, double[] b)
        {
            // Gauss-Jordan elimination with partial pivoting, done on copies so the caller's
            // arrays stay unchanged.
            var m = (double[,])A.Clone(); var r = (double[])b.Clone();
            for (int i = 0; i < 3; i++)
            {
                int p = i; for (int k = i + 1; k < 3; k++) if (Math.Abs(m[k, i]) > Math.Abs(m[p, i])) p = k;
                for (int j = 0; j < 3; j++) { var t = m[i, j]; m[i, j] = m[p, j]; m[p, j] = t; }
                var tb = r[i]; r[i] = r[p]; r[p] = tb;
                for (int k = 0; k < 3; k++)
                {
                    // A zero pivot skips elimination; the final division then yields infinity or
                    // NaN.
                    if (k == i || m[i, i] == 0) continue;
                    double f = m[k, i] / m[i, i];
                    for (int j = 0; j < 3; j++) m[k, j] -= f * m[i, j];
                    r[k] -= f * r[i];
                }
            }
            // After elimination the matrix is diagonal, so each unknown is its right-hand side
            // over the diagonal entry.
            return new[] { r[0] / m[0, 0], r[1] / m[1, 1], r[2] / m[2, 2] };
        }

        // Materiał stroju: kolor, lamówka, splot i fałdy.
        static Material Kit(string color, string trim, float weave, float gloss, float folds = 6)
        {
            // Every call makes a new instance, so each kit part can be set separately.
            var m = new Material(Template("Stroj"));
            m.SetColor("_Color", Js.Hex(color)); m.SetColor("_TrimColor", Js.Hex(trim));
            m.SetTexture("_SiatkaTex", Detale.Siatka); m.SetTexture("_FaldyTex", Detale.Faldy);
            m.SetFloat("_SiatkaScale", weave); m.SetFloat("_FaldyScale", folds); m.SetFloat("_Glossiness", gloss);
            return m;
        }
        /// <summary>
        /// Untextured Skora material tinted with one colour.
        /// </summary>
        static Material Plain(string hex, float gloss) { var m = new Material(Template("Skora")){ mainTexture = null, color = Js.Hex(hex) }; m.SetFloat("_Glossiness", gloss); return m; }

        /// <summary>Ustawia postać: pozycja w układzie JS, obrót yaw, stopy na wysokości feetY.</summary>
        public void Place(Vector3 jsPos, float yaw, float feetY)
        {
            // Yaw 0 faces +z in the JS frame; yaw π/2 faces +x.
            var d = new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw));
            model.rotation = Quaternion.LookRotation(Js.ToUnity(d), Vector3.up) * modelBasis;
            var pos = Js.ToUnity(new Vector3(jsPos.x, 0, jsPos.z));
            // Rotation and ground-level position are set first so the foot height below is read in
            // the final orientation; the model is then shifted by feetY minus that height.
            model.position = pos;
            float foot = S.FootLow() * model.lossyScale.y;       // najniższy punkt stóp
            model.position = pos + Vector3.up * (feetY - foot);
        }

        public void PlaceMocap(Vector3 jsPos, float yaw, float feetY)
        {
            Place(jsPos, yaw, feetY);
            // Multiplied on the right, so the extra Ruchy.YawFix degrees turn around the
            // skeleton's own Up axis.
            model.rotation = model.rotation * Quaternion.AngleAxis(Ruchy.YawFix, S.Up);
            // Lifts against a floor at y = 0, whatever feetY was.
            KeepAboveFloor(0);
        }

        public void SetPot(float p)   // pot: 0 suchy, 1 przemoczony
        {
            // Each of the three materials is written only if it exists.
            if (skinMat != null) skinMat.SetFloat("_Pot", p);
            if (shirtMat0 != null) shirtMat0.SetFloat("_Pot", p);
            if (shortsMat0 != null) shortsMat0.SetFloat("_Pot", p);
        }
    }
}
