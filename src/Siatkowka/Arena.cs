/*
 * Builds a complete indoor volleyball hall from one Def preset and then animates parts of it. The
 * constructor creates lights, fog, the textured court, the net, officials, benches, LED boards,
 * stands and the crowd, galleries, walls, roof and a four-sided jumbotron. The crowd goes into one
 * vertex-coloured mesh held by the nested Tlum builder. Its shirts ranges let Recolor repaint fans
 * in team colours later. After construction the owner calls Update(dt) every frame, NetHit and
 * Cheer on game events, and SetJumbotron (which calls SetTeams) when teams or score change.
 * Lights, figures and the text root are created outside root, so Dispose destroys them separately.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Siatkowka
{
/// <summary>
/// Hala sportowa – całość (boisko, siatka, trybuny z "falą", telebim, reflektory)
/// budowana proceduralnie.
/// </summary>
public class Arena
{
    public class Def
    {
        /// <summary>
        /// free and court are the two fill colours of CourtTexture: outside and inside the 18 × 9 m
        /// field. led0 and led1 are the ends of every LED gradient. id's hash seeds the crowd
        /// layout.
        /// </summary>
        public string id, name, city, capacity, free, court, led0, led1;
        /// <summary>
        /// Integer colour literals for the hall floor, walls, stand steps, sky (also the fog
        /// colour) and the main light.
        /// </summary>
        public int hallFloor, walls, stands, sky, light;
        /// <summary>
        /// lightI is halved for the directional main light. hemi multiplies all three ambient
        /// colours. crowd is compared with one uniform random draw per seat, so 0.88 fills about
        /// 88% of seats with fans.
        /// </summary>
        public float lightI, hemi, crowd;
        /// <summary>
        /// Row counts for each long side stand (36 m) and each end stand (22 m); they also set the
        /// gallery distances GL and GE.
        /// </summary>
        public int rowsLong, rowsEnd;
        /// <summary>
        /// (text, colour) captions; AddBoard shows caption i % length, so a 30 m board shows all
        /// three and a 17 m board the first two.
        /// </summary>
        public (string a, string b)[] ledText;
    }

    public static readonly Def[] ARENAS = new Def[]
    {
        new Def { id = "baltycka", name = "Arena Bałtycka", city = "Gdynia", capacity = "11 000",
          free = "#2a9e9b", court = "#e0873a",
          hallFloor = 0x23807e, walls = 0x3a4658, stands = 0x252c38, sky = 0x121821,
          light = 0xfff3e2, lightI = 2.1f, hemi = 0.95f, rowsLong = 13, rowsEnd = 10, crowd = 0.88f,
          led0 = "#0b1c3a", led1 = "#132c5c",
          ledText = new[] { ("ARENA BAŁTYCKA", "#ffd23f"), ("SIATKÓWKA 3D", "#ffffff"), ("FIZYKA PIŁKI", "#7fd3ff") } },
        new Def { id = "kopula", name = "Hala Kopuła", city = "Katowice", capacity = "9 500",
          free = "#1d3557", court = "#3a7bd5",
          hallFloor = 0x152238, walls = 0x1b1f2a, stands = 0x1a1d26, sky = 0x07090e,
          light = 0xe8f0ff, lightI = 2.4f, hemi = 0.6f, rowsLong = 15, rowsEnd = 12, crowd = 0.95f,
          led0 = "#1a0b2e", led1 = "#3a1466",
          ledText = new[] { ("HALA KOPUŁA", "#c08bff"), ("SIATKÓWKA 3D", "#ffffff"), ("NOC SIATKÓWKI", "#ff7ad9") } },
        new Def { id = "palac", name = "Pałac Sportu", city = "Wrocław", capacity = "6 000",
          free = "#3c8d5a", court = "#c75b3a",
          hallFloor = 0x2f6b46, walls = 0x6b5a48, stands = 0x4a3b2e, sky = 0x2a2018,
          light = 0xffe6c4, lightI = 1.9f, hemi = 1.1f, rowsLong = 9, rowsEnd = 7, crowd = 0.75f,
          led0 = "#2b1d0e", led1 = "#4a3016",
          ledText = new[] { ("PAŁAC SPORTU", "#ffcf6b"), ("SIATKÓWKA 3D", "#ffffff"), ("TRADYCJA OD 1960", "#9be08a") } },
    };

    public readonly Def def;
    readonly Transform root;
    /// <summary>
    /// Every Light built by the constructor is collected here because none is parented to root;
    /// Dispose destroys them from this list.
    /// </summary>
    readonly List<Light> lights = new List<Light>();
    /// <summary>
    /// Materials whose texture offset Update scrolls: the gallery LED ring and each board's screen.
    /// </summary>
    readonly List<Material> ledMats = new List<Material>();
    /// <summary>
    /// Text meshes and flag quads of one jumbotron side; the constructor makes four, one per face,
    /// and SetJumbotron writes the same values to all of them.
    /// </summary>
    class JumboFace { public TextMesh codeL, codeR, scoreL, scoreR, sets; public Renderer flagL, flagR; }
    readonly List<JumboFace> jumbo = new List<JumboFace>();
    static Font font;

    // ---- siatka: falujący płat + uderzenia
    readonly List<Mesh> netMeshes = new List<Mesh>();
    /// <summary>
    /// Rest-pose vertex arrays, one per entry of netMeshes at the same index; UpdateNet always
    /// starts from these, so deformation never accumulates across frames.
    /// </summary>
    readonly List<Vector3[]> netBase = new List<Vector3[]>();
    /// <summary>
    /// netAt is the impact point, netPush the clamped amplitude, and netT the seconds since the
    /// hit; a negative netT means the net is at rest.
    /// </summary>
    Vector3 netAt; float netPush, netT = -1f;
    /// <summary>
    /// Net vertices span local y from -0.5 to 0.5 around this height, so UpdateNet adds NET_Y to
    /// get height above the floor.
    /// </summary>
    const float NET_Y = COURT.netTop - COURT.netHeight / 2;   // środek płata siatki (górna taśma na 2,43 m)

    /// <summary>
    /// Cache keyed by team code; a failed load stores null too, so a missing flag is looked up only
    /// once.
    /// </summary>
    static readonly Dictionary<string, Texture2D> flags = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Created on first use by Text or FlagQuad and kept outside root, so Dispose destroys it
    /// separately.
    /// </summary>
    Transform textRoot;

    // ---- wygląd kibiców
    static readonly string[] SHIRTS = { "#f2f2f4", "#d4213d", "#ffd23f", "#1a7f3c", "#1f4fbf", "#2b2b2b", "#e86f2d", "#8a8f99", "#d4213d", "#ffd23f", "#3b4a6b", "#6b2d4a" };
    static readonly string[] SKINS = { "#f1c6a5", "#d9a07a", "#a8714a", "#6d4429", "#e8b996" };
    static readonly string[] HAIRS = { "#1c1410", "#3b2416", "#6b4a2b", "#a5814f", "#d8c08a", "#8a8a8a", "#120d0b" };
    static readonly string[] TROUSERS = { "#1d2433", "#2a2a2e", "#3d4a63", "#4a3b2e", "#5b6170" };

    /// <summary>
    /// Kept after construction so Recolor can rewrite shirt vertex colours through tlum.shirts and
    /// tlum.C.
    /// </summary>
    Tlum tlum;
    Mesh crowdMesh;
    /// <summary>
    /// Set from Application.isMobilePlatform before Officials and the stands run. It drops line
    /// judges and coaches, halves the bench, coarsens fan heads and skips some arms.
    /// </summary>
    bool lite;
    float hallEnd;
    Renderer wallFlagL, wallFlagR;
    /// <summary>
    /// Bench centres sit at x = ±BENCH_X; a side swap moves bench figures by a multiple of this
    /// value.
    /// </summary>
    const float BENCH_X = 5.0f;
    const float BENCH_Z = 8.4f;
    /// <summary>
    /// Every figure made through Person, for Dispose; bench figures are removed from it when the
    /// bench is rebuilt.
    /// </summary>
    readonly List<Postac> people = new List<Postac>();
    /// <summary>
    /// Bench figures per team index (0 or 1), including the coach when not lite.
    /// </summary>
    readonly List<Postac>[] benchPeople = { new List<Postac>(), new List<Postac>() };
    /// <summary>
    /// Side value each team's bench was last placed for; SetTeams compares it with the current side
    /// to detect a swap.
    /// </summary>
    readonly float[] benchSide = new float[2];
    /// <summary>
    /// Concatenated codes and shirt colours of both teams; the bench is rebuilt only when this
    /// string changes.
    /// </summary>
    string teamsKey;
    /// <summary>
    /// cheer counts down in seconds in Update; cheerSide is passed on unchanged as a shader global.
    /// </summary>
    float cheer, cheerSide;
    ReflectionProbe probe;
    Postac sedzia;
    Light camLight, rimLight;
    Camera cam;
    /// <summary>
    /// Counts Update calls until the reflection probe is rendered on the third one.
    /// </summary>
    int probeFrames;

    /// <summary>
    /// Loads a material template from Resources; most callers wrap it in new Material so their
    /// edits do not touch the shared asset.
    /// </summary>
    static Material Tpl(string n) { return Resources.Load<Material>("Zawodnicy/Materialy/" + n); }

    /// <summary>Płat siatki: siatka (nx+1)×(ny+1) wierzchołków w płaszczyźnie XY.</summary>
    static Geo NetGrid(float w, float h, int nx, int ny)
    {
        // Vertices are stored row by row, so vertex (i, j) has index j·(nx+1)+i; with nx = 48 and
        // ny = 8 that is 49 × 9 = 441 vertices.
        var g = new Geo();
        var norm = new Vector3(0, 0, 1);
        for (int j = 0; j <= ny; j++)
            for (int i = 0; i <= nx; i++)
            {
                // UVs run 0..1 across the whole sheet, so the material's texture scale alone sets
                // the mesh size.
                float u = i / (float)nx, v = j / (float)ny;
                g.Add(new Vector3(-w / 2 + w * u, -h / 2 + h * v, 0), norm, new Vector2(u, v));
            }
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                // a and b are neighbours on row j and c and d the same columns on row j+1. Each
                // cell becomes triangles a,b,c and c,b,d: 384 cells and 768 triangles for 48 × 8.
                int a = j * (nx + 1) + i, b = a + 1, c = a + nx + 1, d = c + 1;
                g.I.AddRange(new[] { a, b, c, c, b, d });
            }
        return g;
    }

    /// <summary>Zderzenie piłki z siatką – płat ugina się lokalnie wokół punktu uderzenia,
    /// a ugięcie gaśnie z falą wtórną.</summary>
    public void NetHit(Vector3 at, float push)
    {
        // Clamping keeps the sideways offset within ±0.35. Resetting netT to 0 restarts the
        // motion, so a new hit replaces one in progress.
        netAt = at; netPush = Mathf.Clamp(push, -0.35f, 0.35f); netT = 0f;
    }

    void UpdateNet(float dt)
    {
        // Nothing to do while idle, so the vertex arrays are not touched between hits.
        if (netT < 0f) return;
        netT += dt;
        // gwałtowne ugięcie na zderzeniu, potem tłumienie z falą wtórną
        float shove = Mathf.SmoothStep(0f, 1f, netT / 0.07f)
                    * Mathf.Exp(-netT * 3.2f) * Mathf.Cos(Mathf.Max(0f, netT - 0.07f) * 9.0f);
        // shove ramps from 0 to 1 over the first 0.07 s and decays as exp(-3.2 t). After 0.07 s it
        // also swings at 9 rad/s: at t = 0.07 it is about 0.80, near 0 at t ≈ 0.245, then
        // negative. Past 1.4 s the loop copies the rest positions unchanged, so the net settles
        // exactly, and netT is reset to -1.
        bool done = netT > 1.4f;
        for (int mi = 0; mi < netMeshes.Count; mi++)
        {
            var b0 = netBase[mi];
            // A fresh array per mesh keeps netBase unchanged.
            var v = new Vector3[b0.Length];
            for (int k = 0; k < b0.Length; k++)
            {
                var p = b0[k];
                if (!done)
                {
                    // The base vertices are already rotated into the YZ plane, so z runs along the
                    // net. netAt is read in that same frame for z and height.
                    float h = p.y + NET_Y;             // wysokość nad podłogą
                    float d = p.z - netAt.z;           // wzdłuż siatki
                    float e = h - netAt.y;             // pionowo od punktu uderzenia
                    // p.y runs from -0.5 to 0.5, so bulge is 0 at the top and bottom edges and 1
                    // in the middle.
                    float bulge = Mathf.Sin(Mathf.Clamp01((p.y + 0.5f) / 1f) * Mathf.PI);
                    // tłumienie przy końcach siatki
                    float rim = Mathf.Clamp01((4.8f - Mathf.Abs(p.z)) / 0.6f);
                    // rim is 1 for |z| ≤ 4.2 and falls to 0 at 4.8, the sheet's half length. The
                    // Gaussian uses 1.62 = 2·0.9² and 0.405 = 2·0.45², so the dent widths are 0.9
                    // m along and 0.45 m vertically; 0.9 m along it scales by exp(-0.5) ≈ 0.61.
                    // Adding to p.x moves both sheets the same way.
                    p.x += netPush * shove * bulge * rim * Mathf.Exp(-(d * d) / 1.62f - (e * e) / 0.405f);
                }
                v[k] = p;
            }
            netMeshes[mi].vertices = v;
            // Bounds must follow the moved vertices or the sheet could be culled while bulging.
            netMeshes[mi].RecalculateBounds();
        }
        if (done) netT = -1f;
    }

    /// <summary>
    /// Builds everything once, in an order some steps rely on. def is assigned before AddBoard
    /// reads it. lite is set before Officials and the stands. topY is raised by every Trybuna call
    /// before the gallery height is derived from it. The parameter cam is used at once, and the
    /// field is stored later for Update.
    /// </summary>
    public Arena(Def d, Camera cam)
    {
        this.def = d;
        if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        root = new GameObject("Hala " + d.name).transform;
        root.SetParent(Js.Root, false);

        // ---- niebo / mgła / oświetlenie
        cam.clearFlags = CameraClearFlags.SolidColor;
        // Background and fog share the sky colour, so geometry fading out beyond 50–95 units
        // blends into the cleared background.
        cam.backgroundColor = Js.Hex(d.sky);
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogColor = Js.Hex(d.sky);
        RenderSettings.fogStartDistance = 50f;
        RenderSettings.fogEndDistance = 95f;
        // All three ambient colours scale with hemi; at hemi = 0.95 the sky term is 0.456 of its
        // base colour.
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = Js.Hex(0xe6eeff) * (0.48f * d.hemi);
        RenderSettings.ambientEquatorColor = Color.Lerp(Js.Hex(0xe6eeff), Js.Hex(0x3b2c22), 0.5f) * (0.38f * d.hemi);
        RenderSettings.ambientGroundColor = Js.Hex(0x3b2c22) * (0.28f * d.hemi);

        var sun = new GameObject("Słońce hali").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.color = Js.Hex(d.light);
        // Half of lightI: 2.1 gives 1.05.
        sun.intensity = d.lightI * 0.5f;
        sun.shadows = LightShadows.Soft;
        sun.shadowStrength = 0.8f;
        sun.shadowBias = 0.03f;
        sun.shadowNormalBias = 0.25f;
        sun.transform.rotation = Quaternion.LookRotation(Js.ToUnity(new Vector3(6, -22, -8)));
        lights.Add(sun);
        var fill = new GameObject("Doświetlenie").AddComponent<Light>();
        fill.type = LightType.Directional;
        fill.color = Js.Hex(0xbcd2ff);
        fill.intensity = 0.3f;
        fill.shadows = LightShadows.None;
        fill.transform.rotation = Quaternion.LookRotation(Js.ToUnity(new Vector3(-10, -14, 12)));
        lights.Add(fill);

        // światło "od kamery" – kierunek ustawiany co klatkę w Update
        camLight = new GameObject("Światło od kamery").AddComponent<Light>();
        // Has no fixed direction; Update aims it along the camera's forward, tilted down.
        camLight.type = LightType.Directional;
        camLight.color = Js.Hex(0xfff1e0);
        camLight.intensity = 0.32f;
        camLight.shadows = LightShadows.None;
        lights.Add(camLight);

        // kontur od tyłu kamery (tylko warstwa 8)
        rimLight = new GameObject("Światło konturowe").AddComponent<Light>();
        rimLight.type = LightType.Directional;
        rimLight.color = Js.Hex(0xdfe8ff);
        rimLight.intensity = 0.6f;
        rimLight.shadows = LightShadows.None;
        // Nothing built here changes layer, so this light reaches only renderers placed on layer 8
        // elsewhere.
        rimLight.cullingMask = 1 << 8;
        lights.Add(rimLight);

        // Update needs the camera every frame to re-aim camLight and rimLight.
        this.cam = cam;
        // The hall floor sits 1 cm below the court plane at y = 0 so the two never z-fight.
        Quad("Podłoga hali", new Vector3(0, -0.01f, 0), 90, 70, Js.Mat(Js.Hex(d.hallFloor), 0.45f));

        // ---- boisko: teksturowana nawierzchnia (strefa wolna / pole gry) z liniami
        var courtMat = Js.Mat(Color.white, 0.24f);
        courtMat.mainTexture = CourtTexture(d);
        // UVs are rebuilt from positions so x in [-12, 12] and z in [-7.5, 7.5] map to 0..1,
        // matching CourtTexture's 24 × 15 m at 64 px/m. For example x = -9 gives u = 0.125, pixel
        // 192 = X(-9).
        var pg = Geo.Plane(24, 15).RotateX(-Mathf.PI / 2);
        for (int i = 0; i < pg.UV.Count; i++)
            pg.UV[i] = new Vector2((pg.V[i].x + 12) / 24f, (pg.V[i].z + 7.5f) / 15f);
        Js.Mesh(pg.ToMesh("boisko"), courtMat, root, 0, 0, 0, false, "Boisko").GetComponent<MeshRenderer>().receiveShadows = true;

        // ---- lampy nad polem
        var lampMat = new Material(Tpl("Smuga")) { color = new Color(0.34f, 0.33f, 0.31f, 1) };
        // Ten ceiling panels: x = -10, -5, 0, 5, 10 at z = ±4.5, 13.5 m up.
        var lampM = Geo.Plane(3.2f, 1.1f).RotateX(Mathf.PI / 2).ToMesh("lampa");
        for (int ix = -2; ix <= 2; ix++)
            foreach (float zz in new float[] { -4.5f, 4.5f })
                Js.Mesh(lampM, lampMat, root, ix * 5, 13.5f, zz, false, "Lampa");

        // ---- sonda odbić hali (renderowana raz, po kilku klatkach)
        var probeGo = new GameObject("Odbicia hali");
        probeGo.transform.SetParent(root, false);
        probeGo.transform.localPosition = new Vector3(0, 4, 0);
        probe = probeGo.AddComponent<ReflectionProbe>();
        probe.mode = ReflectionProbeMode.Realtime;
        // Rendered only by script, in one go. Update calls RenderProbe once on its third call; the
        // box covers 70 × 30 × 60 around (0, 4, 0) with box projection.
        probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
        probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing;
        probe.resolution = 128;
        probe.size = new Vector3(70, 30, 60);
        probe.boxProjection = true;
        probe.intensity = 0.85f;

        // siatka z ciemnych oczek
        const float NL = 9.6f;
        // NetTile's alpha is 0 or 255, so the 0.35 cutoff keeps the cords and cuts out the holes.
        var netMat = new Material(Tpl("Wlosy"));
        netMat.mainTexture = NetTile();
        // 96 tiles over the 9.6 m width and 10 over the 1 m height give square 10 cm cells.
        netMat.mainTextureScale = new Vector2(96, 10); // ~10 cm oczko
        netMat.SetFloat("_Cutoff", 0.35f);
        // Two copies of the sheet, turned ±90° and facing opposite ways. MarkDynamic suits the
        // per-hit vertex writes. Mesh.vertices returns a new array, so the stored base is not
        // changed by later assignments.
        foreach (float yaw in new[] { Mathf.PI / 2, -Mathf.PI / 2 })
        {
            var g = NetGrid(NL, 1.0f, 48, 8).RotateY(yaw).ToMesh("siatka"); g.MarkDynamic();
            Js.Mesh(g, netMat, root, 0, NET_Y, 0, true, "Siatka");
            netMeshes.Add(g); netBase.Add(g.vertices);
        }
        // taśmy (górna i dolna), taśmy boczne z antenkami, słupki z linkami
        var tapeMat = Js.Mat(Js.Hex(0xf5f5f5), 0.6f);
        // The top tape spans 2.36–2.43 m and the bottom tape 1.43–1.48 m, framing the sheet at
        // NET_Y ± 0.5.
        Box("Taśma górna", new Vector3(0, 2.395f, 0), new Vector3(0.015f, 0.07f, NL), tapeMat);
        Box("Taśma dolna", new Vector3(0, 1.455f, 0), new Vector3(0.012f, 0.05f, NL), tapeMat);
        var tapeStripe = Js.Mat(Color.white, 0.5f);
        tapeStripe.mainTexture = Stripes();
        foreach (float dz in new[] { -COURT.antennaZ, COURT.antennaZ })
        {
            // Per side: a 1 m side tape at each antenna line, and a 1.8 m antenna centred at 2.33
            // m, so it spans 1.43–3.23 m.
            Box("Taśma boczna", new Vector3(0, NET_Y, dz), new Vector3(0.02f, 1f, 0.05f), tapeMat);
            // biało-czerwone antenki nad taśmami bocznymi
            Js.Mesh(Geo.Cylinder(0.01f, 0.01f, 1.8f, 8, false).ToMesh("antenka"),
                tapeStripe, root, 0, 2.33f, dz, true, "Antenka");
        }
        var postMat = Js.Mat(Js.Hex(0xb8bec8), 0.35f);
        var capMat = Js.Mat(Js.Hex(0x1c3f7a), 0.8f);
        foreach (float dz in new[] { -COURT.postZ, COURT.postZ })
        {
            // Per side: a 2.6 m post standing on the floor, a 1.9 m pad, and a cable. The cable is
            // centred halfway between the net end at NL/2 and the post, with length postZ − NL/2,
            // so it exactly fills that gap on the side given by dz.
            Js.Mesh(Geo.Cylinder(0.05f, 0.05f, 2.6f, 12, false).ToMesh("słupek"), postMat, root, 0, 1.3f, dz, true, "Słupek");
            Js.Mesh(Geo.Cylinder(.16f, .16f, 1.9f, 16, false).ToMesh("osłona"), capMat, root, 0, 0.95f, dz, true, "Osłona");
            // linka od końca siatki do słupka
            Box("Linka", new Vector3(0, 2.41f, Cfg.Sign(dz) * (NL / 2 + (COURT.postZ - NL / 2) / 2)), new Vector3(0.008f, 0.008f, COURT.postZ - NL / 2), postMat);
        }

        // Shared by the referee stand, the scorer's table and every LED board frame.
        var chairMat = Js.Mat(Js.Hex(0x2b2f38), 0.7f);
        // podest sędziego przy siatce
        Box("Stanowisko sędziego", new Vector3(0, .62f, -6.25f), new Vector3(.7f, 1.25f, .7f), chairMat);

        // ---- sędzia główny na podeście, twarzą do pola
        sedzia = Postac.Create("POL_16", new Barwy { Shirt = "#16181d", Trim = "#2b2f38", Shorts = "#16181d", Number = "#16181d", Shoe = "#16181d" }, null);
        // Create can return null; the hall is then built without a referee.
        if (sedzia != null)
        {
            // Renderers whose name contains "nakolann" are hidden, as Person also does for other
            // figures.
            sedzia.SetHeight(1.84f); sedzia.SetLook(4242, "POL");
            foreach (var r in sedzia.Go.GetComponentsInChildren<Renderer>(true))
                if (r.name.ToLowerInvariant().Contains("nakolann")) r.enabled = false;
            sedzia.S.Apply(Pozy.IDLE, false, 0.15f, 0, "relaks");
            // The last argument equals the 1.25 m height of the referee stand box.
            sedzia.Place(new Vector3(0, 0, -6.25f), 0, 1.25f);
        }

        // ---- ławki rezerwowych po obu stronach stolika sekretarza
        var benchMat = Js.Mat(Js.Hex(0x3a4250), 0.7f);
        var benchTop = Js.Mat(Js.Hex(0x1d2430), 0.5f);
        // Each bench has three legs at offsets -1.95, 0 and 1.95, a 4.2 m seat at BENCH_Z and a
        // backrest behind it.
        foreach (float bs in new[] { -BENCH_X, BENCH_X })
        {
            foreach (float o in new[] { -1.95f, 0f, 1.95f })
                Box("Ławka – noga", new Vector3(bs + o, .21f, 8.5f), new Vector3(.08f, .42f, .4f), benchMat);
            Box("Ławka – siedzisko", new Vector3(bs, .44f, BENCH_Z), new Vector3(4.2f, .05f, .52f), benchTop);
            Box("Ławka – oparcie", new Vector3(bs, .75f, 8.67f), new Vector3(4.2f, .6f, .06f), benchTop);
        }
        {
            // The scorer's table sits between the benches; its screen faces the court at z = 8.09
            // and uses the arena's LED colours.
            Box("Stolik sekretarza", new Vector3(0, .38f, 8.45f), new Vector3(2.6f, .76f, .7f), chairMat);
            Box("Stolik – blat", new Vector3(0, .77f, 8.45f), new Vector3(2.7f, .03f, .8f), Js.Mat(Js.Hex(0xd8dce4), 0.4f));
            // ekran z przodu stolika
            Box("Stolik – ekran", new Vector3(0, .38f, 8.09f), new Vector3(2.5f, .6f, .02f),
                new Material(Tpl("Swiecacy")) { mainTexture = Gradient(d.led0, d.led1) }, false);
        }
        // Must be set before Officials and Trybuna, which read it.
        lite = Application.isMobilePlatform;    // mniej szczegółów na telefonie
        Officials();
        // Two 30 m boards along the sides at z = ±8.9 and two 17 m boards behind the end lines at
        // x = ±13.5, each turned by ry.
        AddBoard(30, 0, 8.9f, Mathf.PI, chairMat);        // za ławkami
        AddBoard(30, 0, -8.9f, 0, chairMat);              // za stanowiskiem sędziego
        AddBoard(17, -13.5f, 0, Mathf.PI / 2, chairMat);  // za liniami końcowymi
        AddBoard(17, 13.5f, 0, -Mathf.PI / 2, chairMat);

        // ---- trybuny z tłumem (geometria kibiców + "fala")
        var standMat = Js.Mat(Js.Hex(d.stands), 0.85f);
        var stairMat = Js.Mat(Color.Lerp(Js.Hex(d.stands), Color.white, 0.18f), 0.8f);
        // Seeded from the id's hash, so each arena's crowd layout depends only on that hash and
        // d.crowd.
        var rnd = new System.Random(d.id.GetHashCode());
        var fans = new Tlum();
        // Seat colours alternate by row: a blend of led1 and free, and a 25% darker version of it.
        var seatA = Color.Lerp(Js.Hex(d.led1), Js.Hex(d.free), 0.5f);
        var seatB = Color.Lerp(seatA, Color.black, 0.25f);
        // Raised to the highest step top of any stand; the gallery height is derived from it.
        float topY = 0;
        void Trybuna(int rows, float len, float startDist, bool alongZ, float sign)
        {
            // Yaw turns seats and fans toward the court; SEG is the aisle spacing, 9 m on long
            // sides and 7 m on ends.
            float yaw = alongZ ? (sign > 0 ? Mathf.PI : 0) : (sign > 0 ? -Mathf.PI / 2 : Mathf.PI / 2);
            float SEG = alongZ ? 9f : 7f;
            for (int g = 0; g < rows; g++)
            {
                // Row g is 0.85 m deeper and 0.45 m higher than the row before. With 13 rows the
                // last row is at 10.2 + 12·0.85 = 20.4 m, 5.9 m up.
                float dist = startDist + g * 0.85f, sh = 0.50f + g * 0.45f;
                topY = Mathf.Max(topY, sh);
                // Each step is a 0.45 m slab ending at its top surface sh, not a block down to the
                // floor.
                if (alongZ) Box("Stopień", new Vector3(0, sh - 0.45f / 2, sign * dist), new Vector3(len, 0.45f, 0.85f), standMat);
                else Box("Stopień", new Vector3(sign * dist, sh - 0.45f / 2, 0), new Vector3(0.85f, 0.45f, len), standMat);
                // Seats every 0.56 m; for len = 36 they run from -17.6 while below 17.7.
                for (float along = -len / 2 + .4f; along < len / 2 - .3f; along += .56f)
                {
                    // Repeat(along + SEG/2, SEG) − SEG/2 is the signed distance to the nearest
                    // multiple of SEG. Seats closer than 0.5 m to an aisle are skipped: with SEG =
                    // 9 and along = 8.8 it is -0.2, so that seat is left out.
                    if (Mathf.Abs(Mathf.Repeat(along + SEG / 2, SEG) - SEG / 2) < .5f) continue;
                    var at = alongZ ? new Vector3(along, sh, sign * dist) : new Vector3(sign * dist, sh, along);
                    // Every seat gets a chair. A fan is added with probability d.crowd and
                    // jittered up to ±0.04 m along the row.
                    fans.Seat(at, yaw, (g % 2 == 0) ? seatA : seatB);
                    if (rnd.NextDouble() <= d.crowd) { float k = (float)(rnd.NextDouble() - .5) * 0.08f; at += alongZ ? new Vector3(k, 0, 0) : new Vector3(0, 0, k); fans.Fan(at, yaw, rnd, lite); }
                }
            }
            // schody łączące rzędy
            for (float x = -len / 2; x <= len / 2; x += SEG)
            {
                // Aisles sit at rounded multiples of SEG, matching the seat gaps. Those within 0.6
                // m of an end are dropped: len 36 keeps -9, 0 and 9, and len 22 keeps -7, 0 and 7.
                float secX = Mathf.Round(x / SEG) * SEG;
                if (Mathf.Abs(secX) > len / 2 - .6f) continue;
                for (int g = 0; g < rows; g++)
                {
                    float dist = startDist + g * .85f, sh = .5f + g * .45f;
                    var at = alongZ ? new Vector3(secX, sh + .005f, sign * dist) : new Vector3(sign * dist, sh + .005f, secX);
                    // Stair strips lie 5 mm above each step top to avoid z-fighting.
                    Box("Schody", at, alongZ ? new Vector3(1, .02f, .85f) : new Vector3(.85f, .02f, 1), stairMat, false);
                }
            }
        }
        // trybuny: za liniami bocznymi i końcowymi
        Trybuna(d.rowsLong, 36, 10.2f, true, 1); Trybuna(d.rowsLong, 36, 10.2f, true, -1);
        // Side stands start 10.2 m from the centre line and end stands 15.5 m.
        Trybuna(d.rowsEnd, 22, 15.5f, false, 1); Trybuna(d.rowsEnd, 22, 15.5f, false, -1);
        tlum = fans;
        // All stands become one mesh. _Doping starts at 0, and Update keeps setting it afterwards.
        crowdMesh = fans.ToMesh(); Shader.SetGlobalFloat("_Doping", 0);
        Js.Mesh(crowdMesh, Tpl("KolorWierzcholka"), root, 0, 0, 0, false, "Publiczność");

        // dalej: galeria, pierścień LED, ściany hali, konstrukcja dachu i reflektory
        float galleryY = topY + 1.6f;
        var walkMat = Js.Mat(Js.Hex(0x0c0f15), 0.6f);
        // pierścień LED na galerii nad trybunami
        var ledRing = new Material(Tpl("Swiecacy")) { mainTexture = Gradient(d.led1, d.led0) };
        // The ring repeats its gradient six times and scrolls, since it is in ledMats.
        ledRing.mainTextureScale = new Vector2(6, 1);
        ledMats.Add(ledRing);
        // GL and GE lie 0.3 m beyond the last row's centre: with 13 long rows GL = 10.2 + 11.05 +
        // 0.3 = 21.55.
        float GL = 10.2f + d.rowsLong * .85f + .3f, GE = 15.5f + d.rowsEnd * .85f + .3f;
        foreach (float sg in new[] { -1f, 1f })
        {
            // For each sign there is a walkway along x at z = ±GL and one along z at x = ±GE. LED
            // strips sit 0.21 m inward, turned to face the court.
            Box("Galeria", new Vector3(0, galleryY, sg * GL), new Vector3(2 * GE + 1, 1.2f, 0.4f), walkMat, false);
            Js.Mesh(Geo.Plane(2 * GE + 1, .7f).RotateY(sg > 0 ? Mathf.PI : 0).ToMesh("pierścień LED"), ledRing, root, 0, galleryY, sg * (GL - .21f), false, "Pierścień LED");
            Box("Galeria", new Vector3(sg * GE, galleryY, 0), new Vector3(.4f, 1.2f, 2 * GL), walkMat, false);
            Js.Mesh(Geo.Plane(2 * GL, .7f).RotateY(sg > 0 ? -Mathf.PI / 2 : Mathf.PI / 2).ToMesh("pierścień LED"), ledRing, root, sg * (GE - .21f), galleryY, 0, false, "Pierścień LED");
        }
        hallEnd = GE;
        // ściany hali z teksturą pilastrów i okien
        var wallMat = Js.Mat(Color.white, 1f);
        wallMat.mainTexture = WallTexture(Js.Hex(d.walls));
        // Separate copies set one 128-px wall tile per 4 m: 20 repeats on the 80 m walls, 15.5 on
        // the 62 m walls.
        var wallM = new Material(wallMat) { mainTextureScale = new Vector2(80 / 4f, 1) };
        var sideM = new Material(wallMat) { mainTextureScale = new Vector2(62 / 4f, 1) };
        // The walls are 26 m tall and centred at 12.5 m, so they span -0.5 to 25.5 m and meet the
        // ceiling at 25.5 m.
        Inward("Ściana", new Vector3(0, 12.5f, 31), new Vector3(0, Mathf.PI, 0), 80, 26, wallM);
        Inward("Ściana", new Vector3(0, 12.5f, -31), new Vector3(0, 0, 0), 80, 26, wallM);
        Inward("Ściana", new Vector3(40, 12.5f, 0), new Vector3(0, -Mathf.PI / 2, 0), 62, 26, sideM);
        Inward("Ściana", new Vector3(-40, 12.5f, 0), new Vector3(0, Mathf.PI / 2, 0), 62, 26, sideM);
        var ceil = Js.Mat(Color.Lerp(Js.Hex(d.walls), Color.black, 0.55f), 1f);
        Inward("Sufit", new Vector3(0, 25.5f, 0), new Vector3(Mathf.PI / 2, 0, 0), 80, 62, ceil);
        // dźwigary dachu i rząd reflektorów
        var truss = Js.Mat(Js.Hex(0x5c6470), 0.45f);
        // Thirteen trusses from x = -36 to 36, each with a top chord, a bottom chord and 13
        // verticals every 4.5 m.
        for (float x = -36; x <= 36; x += 6)
        {
            Box("Dźwigar", new Vector3(x, 24.6f, 0), new Vector3(0.35f, 0.5f, 62), truss, false);
            Box("Dźwigar – pas dolny", new Vector3(x, 23.2f, 0), new Vector3(0.18f, 0.18f, 58), truss, false);
            for (float s = -27; s <= 27; s += 4.5f)
                Box("Dźwigar – krzyżulec", new Vector3(x, 23.9f, s), new Vector3(0.1f, 1.5f, 0.1f), truss, false);
        }
        // Five purlins at z = -24, -12, 0, 12 and 24.
        for (float z = -24; z <= 24; z += 12)
            Box("Płatew", new Vector3(0, 24.2f, z), new Vector3(78, .25f, .25f), truss, false);
        var highMat = new Material(Tpl("Swiecacy")) { color = Js.Hex(0xfff6e0) };
        var rail = Js.Mat(Js.Hex(0x1b1f27), 0.5f);
        foreach (float z in new[] { -9f, 9f })
        {
            // A 34 m ramp at each of z = ±9. Its reflectors run from -15.5 in steps of 1.55 up to
            // 15.5, giving 21 per ramp.
            Box("Rampa świateł", new Vector3(0, 18.3f, z), new Vector3(38 - 4, 0.35f, 0.5f), rail, false);
            for (float l = -18 + 2.5f; l <= 15.6f; l += 1.55f)
                Box("Reflektor", new Vector3(l, 18.08f, z), new Vector3(0.6f, .1f, .45f), highMat, false);
        }
        // Twelve lamps: x = -15 to 15 in steps of 6, at z = ±3.
        for (int x = -15; x <= 15; x += 6)
            for (int z = -3; z <= 3; z += 6)
                Box("Lampa", new Vector3(x, 18, z), new Vector3(1.6f, .15f, 1.6f), highMat, false);

        // ---- flagi drużyn na ścianach bocznych i telebim nad boiskiem
        const float JUMBO_Y = 13f;
        // The wall flags hang at least 4.5 m above the gallery and never below the jumbotron
        // height.
        float BOARD_H = Mathf.Max(galleryY + 4.5f, JUMBO_Y);
        wallFlagL = FlagQuad(new Vector3(-39.9f, BOARD_H, 0), new Vector3(-1, 0, 0), 9f, 6f);
        wallFlagR = FlagQuad(new Vector3(39.9f, BOARD_H, 0), new Vector3(1, 0, 0), 9f, 6f);
        // Hidden until Recolor finds a flag texture for the team on that side.
        wallFlagL.enabled = wallFlagR.enabled = false;
        Box("Telebim", new Vector3(0, JUMBO_Y, 0), new Vector3(5.2f, 2.6f, 5.2f), Js.Mat(Js.Hex(0x0c0f15), 0.5f), false);
        {
            // Faces at 0°, 90°, 180° and 270°; n is each face's outward normal and right runs
            // across it.
            for (int f = 0; f < 4; f++)
            {
                float face = f * Mathf.PI / 2;
                var n = new Vector3(Mathf.Sin(face), 0, Mathf.Cos(face));
                var right = new Vector3(-n.z, 0, n.x);
                var jf = new JumboFace
                {
                    codeL = Text("Telebim – drużyna", Xy(150, 62), -n, "", 0.045f, Color.white, FontStyle.Bold),
                    codeR = Text("Telebim – drużyna", Xy(422, 62), -n, "", 0.045f, Color.white, FontStyle.Bold),
                    scoreL = Text("Telebim – wynik", Xy(120, 165), -n, "", .11f, Color.white, FontStyle.Bold),
                    scoreR = Text("Telebim – wynik", Xy(392, 165), -n, "", .11f, Color.white, FontStyle.Bold),
                    sets = Text("Telebim – sety", Xy(256, 165), -n, "", .034f, Js.Hex(0xffd23f), FontStyle.Bold),
                    // flagi drużyn obok kodów (lewa = pierwsza drużyna)
                    flagL = FlagQuad(Xy(78, 62), -n, 0.5484375f, 0.40625f),
                    flagR = FlagQuad(Xy(350, 62), -n, 0.5484375f, 0.40625f)
                };
                // Xy maps a pixel of a 512 × 256 layout to 5.2/512 m per px around (256, 128),
                // 2.61 m out so it clears the 2.6 m half-width. (150, 62) lands 1.077 m left and
                // 0.670 m up. The flag sizes are 54 × 40 px in those units.
                jumbo.Add(jf);

                // punkt ściany telebimu w układzie 512×256 px
                Vector3 Xy(float cx, float cy) { return new Vector3(0, JUMBO_Y, 0) + n * 2.61f + right * ((cx - 256) * (5.2f / 512f)) + Vector3.up * ((128 - cy) * (5.2f / 512f)); }
            }
        }
    }

    /// <summary>
    /// Creates a quad under textRoot with its collider removed, placed by world position and
    /// rotation. Each flag gets its own material copy so the left and right textures can differ.
    /// </summary>
    Renderer FlagQuad(Vector3 jsPos, Vector3 view, float w, float h)
    {
        if (textRoot == null) textRoot = new GameObject("Hala – napisy").transform;
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Object.Destroy(go.GetComponent<Collider>());
        go.name = "Telebim – flaga";
        go.transform.SetParent(textRoot, false);
        go.transform.position = Js.ToUnity(jsPos);
        go.transform.rotation = Quaternion.LookRotation(Js.ToUnity(view), Vector3.up);
        go.transform.localScale = new Vector3(w, h, 1);
        var r = go.GetComponent<Renderer>();
        r.sharedMaterial = new Material(Tpl("Swiecacy"));
        r.shadowCastingMode = ShadowCastingMode.Off;
        return r;
    }

    /// <summary>
    /// Returns the cached texture or loads it once; the result may be null, and callers hide their
    /// renderer then.
    /// </summary>
    public static Texture2D Flag(string code)
    {
        if (!flags.TryGetValue(code, out var t))
            flags[code] = t = Resources.Load<Texture2D>("Flagi/" + code);
        return t;
    }

    /// <summary>
    /// Places a text object under textRoot in world space, facing view; size goes to characterSize.
    /// </summary>
    TextMesh Text(string name, Vector3 jsPos, Vector3 view, string text, float size, Color color, FontStyle style = FontStyle.Normal)
    {
        if (textRoot == null) textRoot = new GameObject("Hala – napisy").transform;
        var go = new GameObject(name);
        go.transform.SetParent(textRoot, false);
        go.transform.position = Js.ToUnity(jsPos);
        go.transform.rotation = Quaternion.LookRotation(Js.ToUnity(view), Vector3.up);
        var tm = Czcionka.Add(go, text, 64, style, color);
        tm.characterSize = size;
        return tm;
    }

    /// <summary>
    /// Returns null when the model cannot be created, so callers use ?. or a null check. Figures
    /// whose kit number colour equals the shirt colour get their number renderers hidden. Every
    /// figure made here is added to people for Dispose.
    /// </summary>
    Postac Person(string model, Barwy kit, int seed, string nation, float height, float[] pose, Vector3 pos, float yaw)
    {
        var p = Postac.Create(model, kit, null);
        if (p == null) return null;
        p.SetHeight(height); p.SetLook(seed, nation);
        bool noNumber = kit.Number == kit.Shirt;   // numer w kolorze koszulki – ukryty
        foreach (var r in p.Go.GetComponentsInChildren<Renderer>(true))
        {
            string n = r.name.ToLowerInvariant();
            if (n.Contains("nakolann") || noNumber && n.Contains("numer")) r.enabled = false;
        }
        p.S.Apply(pose, false, 0.1f, 0, "relaks");
        p.Place(pos, yaw, 0);
        people.Add(p);
        return p;
    }

    /// <summary>Sekretarz przy stoliku i sędziowie liniowi z chorągiewkami w narożnikach.</summary>
    void Officials()
    {
        // Number equals Shirt, so Person hides the numbers on all officials.
        var kit = new Barwy { Shirt = "#16181d", Trim = "#2b2f38", Shorts = "#16181d", Number = "#16181d", Shoe = "#16181d" };
        // The scorer stands behind the table at z = 6.2, turned by π; lite builds stop after this
        // figure.
        Person("BRA_9", kit, 977, "BRA", 1.8f, Pozy.IDLE, new Vector3(0, 0, 6.2f), Mathf.PI)?.Freeze();
        if (lite) return;
        var pose = Pozy.New(Pozy.IDLE);
        // Two channels of a copy of the idle pose are changed for the line judges.
        pose[9] = 0.35f; pose[11] = 0.6f;
        // Line judges at opposite corners. Both seeds are odd, so both use POL_16.
        foreach (var (x, z, seed) in new[] { (-10.6f, -5.9f, 311), (10.6f, 5.9f, 733) })
        {
            // atan2(-x, -z) turns each judge toward the court centre: at (-10.6, -5.9) the yaw is
            // about 1.06 rad.
            float yaw = Mathf.Atan2(-x, -z);
            var p = Person(seed % 2 == 0 ? "BRA_9" : "POL_16", kit, seed, "POL", 1.78f, pose, new Vector3(x, 0, z), yaw);
            if (p == null) continue;
            // Without a RightHand bone the judge gets no flag.
            var hand = p.S.Bone("RightHand");
            if (hand != null)
            {
                var flag = new GameObject("Chorągiewka").transform;
                flag.SetParent(hand, false);
                // Dividing by the hand's lossy scale keeps the flag's size in world units.
                flag.localScale = Vector3.one / hand.lossyScale.x;
                var stick = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Object.Destroy(stick.GetComponent<Collider>());
                stick.transform.SetParent(flag, false);
                stick.transform.localPosition = new Vector3(0, 0.05f, 0);
                stick.transform.localScale = new Vector3(0.015f, 0.25f, 0.015f);
                stick.GetComponent<Renderer>().sharedMaterial = Js.Mat(Js.Hex(0x222222), 0.5f);
                var cloth = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(cloth.GetComponent<Collider>());
                cloth.transform.SetParent(flag, false);
                cloth.transform.localPosition = new Vector3(0, 0.2f, 0.12f);
                cloth.transform.localScale = new Vector3(0.005f, 0.18f, 0.24f);
                // A 2 × 2 point-filtered texture filled with two colours on opposite diagonals.
                var tex = new Texture2D(2, 2) { filterMode = FilterMode.Point };
                tex.SetPixels32(new[] { new Color32(220, 30, 40, 255), new Color32(255, 210, 40, 255), new Color32(255, 210, 40, 255), new Color32(220, 30, 40, 255) });
                tex.Apply();
                cloth.GetComponent<Renderer>().sharedMaterial = new Material(Js.Mat(Color.white, 0.6f)) { mainTexture = tex };
                // World rotation set after parenting, from the judge's yaw at build time.
                flag.rotation = Quaternion.LookRotation(Js.ToUnity(new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw))), Vector3.down);
            }
            p.Freeze();
        }
    }

    /// <summary>Ławki obu drużyn: rezerwowi w barwach zespołu i trener; przy zmianie stron przesuwani.</summary>
    public void SetTeams(List<TeamState> teams)
    {
        // Expects at least two teams. The key changes when a code or shirt colour changes, and
        // only then is the bench rebuilt.
        string key = teams[0].cfg.code + teams[0].cfg.shirt + teams[1].cfg.code + teams[1].cfg.shirt;
        if (key != teamsKey)
        {
            teamsKey = key;
            // Old bench figures are destroyed and removed from people so Dispose does not touch
            // them again.
            foreach (var list in benchPeople)
            {
                foreach (var p in list)
                {
                    people.Remove(p);
                    Object.Destroy(p.Go);
                }
                list.Clear();
            }
            for (int t = 0; t < 2; t++)
            {
                var team = teams[t];
                var kit = new Barwy { Shirt = team.cfg.shirt, Trim = team.cfg.trim, Shorts = team.cfg.shorts, Number = team.cfg.number, Shoe = team.cfg.shoe };
                // The bench is placed on the team's side; benchSide records it so a later swap is
                // a pure shift.
                float bx = team.side * BENCH_X;
                benchSide[t] = team.side;
                // poza siedząca
                var sit = Pozy.New(Pozy.IDLE);
                sit[12] = sit[15] = 1.5f;
                sit[14] = sit[17] = 1.45f;
                sit[13] = sit[16] = 0.08f;
                sit[2] = 0.12f;
                sit[6] = sit[9] = 0.55f;
                sit[8] = sit[11] = 0.7f;
                sit[7] = sit[10] = 0.12f;
                int count = lite ? 2 : 4;
                for (int o = 0; o < count; o++)
                {
                    // Real bench players are used when team.bench has enough entries; otherwise
                    // the numbers and heights are made up.
                    Player pl = team.bench != null && o < team.bench.Count ? team.bench[o] : null;
                    // For team 0, slot 1, no player: 17 + 0 + 13 + 1 = 31, and Person gets 31·31 =
                    // 961.
                    int seed = 17 + t * 101 + o * 13 + (pl != null ? pl.number : o);
                    // BRA teams use BRA_9 unless seed % 3 == 0; other teams only when seed % 9 ==
                    // 0.
                    bool bra = team.cfg.code == "BRA" ? seed % 3 != 0 : seed % 9 == 0;
                    // Height comes from the player's height in cm, with 195 giving 1.95. Seats at
                    // bx − 1.5 + o, so x = 3.5, 4.5, 5.5 and 6.5 for bx = 5.
                    var p = Person(bra ? "BRA_9" : "POL_16", kit, seed * 31, team.cfg.code, (pl != null ? pl.height : 195) / 100f, sit,
                        new Vector3(bx - 1.5f + o * 1f, 0, BENCH_Z + .16f), Mathf.PI);
                    if (p == null) continue;
                    p.SetNumber(pl != null ? pl.number : 12 + o, team.cfg.number);
                    var hips = p.S.Bone("Hips");
                    if (hips != null)
                    {
                        var hp = hips.position;
                        // Shifts the whole figure so its Hips bone ends at height 0.575 and the
                        // given depth.
                        p.Go.transform.position += new Vector3(0, 0.575f - hp.y, -8.42f - hp.z);
                    }
                    p.Freeze();
                    benchPeople[t].Add(p);
                }
                if (!lite)
                {
                    var coachKit = new Barwy { Shirt = "#20242c", Trim = team.cfg.trim, Shorts = "#20242c", Number = "#20242c", Shoe = "#20242c" };
                    var coach = Person("POL_16", coachKit, 555 + t * 7, team.cfg.code, 1.82f, Pozy.IDLE,
                        new Vector3(bx + 2.6f * -team.side, 0, BENCH_Z - .9f), Mathf.PI);
                    if (coach != null)
                    {
                        foreach (var r in coach.Go.GetComponentsInChildren<Renderer>(true))
                            if (r.name.ToLowerInvariant().Contains("numer")) r.enabled = false;
                        coach.Freeze();
                        benchPeople[t].Add(coach);
                    }
                }
            }
            Recolor(teams);
        }
        // On a side change the bench moves by (new − old)·BENCH_X: from -1 to 1 that is 10 m.
        // Right after a rebuild benchSide already matches, so nothing moves.
        for (int t = 0; t < 2; t++)
        {
            if (benchSide[t] != teams[t].side)
            {
                float dx = (teams[t].side - benchSide[t]) * BENCH_X;
                foreach (var p in benchPeople[t])
                    p.Go.transform.position += new Vector3(dx, 0, 0);
                benchSide[t] = teams[t].side;
                Recolor(teams);
            }
        }
    }

    /// <summary>Koszulki kibiców w barwach drużyny po swojej stronie i flagi na ścianach.</summary>
    void Recolor(List<TeamState> teams)
    {
        // Does nothing until the crowd exists.
        if (tlum == null || crowdMesh == null) return;
        // cols is the builder's own list, so repainted colours persist into later calls.
        var cols = tlum.C;
        foreach (var s in tlum.shirts)
        {
            var c = s.color;
            if (s.team)
            {
                // A team fan follows teams[0] when the seat's x has the same sign as
                // teams[0].side, otherwise teams[1]. Non-team fans keep their random shirt, and
                // scarves take the trim colour.
                var t = s.x * teams[0].side > 0 ? teams[0] : teams[1];
                c = Js.Hex(s.trim ? t.cfg.trim : t.cfg.shirt);
            }
            // Ranges are half-open, [from, to).
            for (int k = s.from; k < s.to; k++) cols[k] = c;
        }
        crowdMesh.SetColors(cols);
        for (int t = 0; t < 2; t++)
        {
            var team = teams[t];
            var tex = Flag(team.cfg.code);
            // The team on the negative side gets the left wall flag; a missing flag texture hides
            // it.
            var r = team.side < 0 ? wallFlagL : wallFlagR;
            if (r == null) continue;
            r.enabled = tex != null;
            r.sharedMaterial.mainTexture = tex;
        }
    }

    /// <summary>
    /// A cube under root with its collider removed, sized by scale. shadow = false stops it casting
    /// shadows.
    /// </summary>
    void Box(string name, Vector3 center, Vector3 size, Material m, bool shadow = true)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(root, false);
        go.transform.localPosition = center;
        go.transform.localScale = size;
        var r = go.GetComponent<Renderer>();
        r.sharedMaterial = m;
        if (!shadow) r.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>
    /// A horizontal w × h plane at center.
    /// </summary>
    void Quad(string name, Vector3 center, float w, float h, Material m)
    {
        Js.Mesh(Geo.Plane(w, h).RotateX(-Mathf.PI / 2).ToMesh(name), m, root, center.x, center.y, center.z, false, name);
    }

    /// <summary>
    /// Applies the X then the Y rotation, each only if non-zero; rot.z is ignored.
    /// </summary>
    void Inward(string name, Vector3 center, Vector3 rot, float w, float h, Material m)
    {
        var g = Geo.Plane(w, h);
        if (rot.x != 0) g.RotateX(rot.x);
        if (rot.y != 0) g.RotateY(rot.y);
        Js.Mesh(g.ToMesh(name), m, root, center.x, center.y, center.z, false, name);
    }

    /// <summary>Banda LED z przesuwającym się gradientem i napisami hali.</summary>
    void AddBoard(float len, float x, float z, float ry, Material frame)
    {
        // The board pivot sits at 0.45 m, half of the 0.9 m frame height, turned by ry.
        var t = new GameObject("Banda LED").transform;
        t.SetParent(root, false);
        t.localPosition = new Vector3(x, 0.45f, z);
        t.localRotation = Js.XYZ(0, ry, 0);
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.Destroy(box.GetComponent<Collider>());
        box.transform.SetParent(t, false);
        box.transform.localScale = new Vector3(len, 0.9f, 0.12f);
        box.GetComponent<Renderer>().sharedMaterial = frame;
        var led = new Material(Tpl("Swiecacy"));
        led.mainTexture = Gradient(def.led0, def.led1);
        // Each board gets its own LED material; the gradient repeats once per 16 m and scrolls in
        // Update.
        led.mainTextureScale = new Vector2(len / 16f, 1);
        ledMats.Add(led);
        // The screen sits 0.062 in front of the frame centre, just past its 0.06 half depth.
        Js.Mesh(Geo.Plane(len, 0.86f).ToMesh("ekran"), led, t, 0, 0, 0.062f, false, "Ekran LED");
        // Caption count is len/9 rounded, at least 1: 30 m gives 3 and 17 m gives 2.
        int count = Mathf.Max(1, Mathf.RoundToInt(len / 9f));
        var q = Js.XYZ(0, ry, 0);
        var fwd = q * Vector3.forward;
        for (int i = 0; i < count; i++)
        {
            var (txt, col) = def.ledText[i % def.ledText.Length];
            // Captions are centred in equal slots: len 30 with 3 gives -10, 0 and 10, 0.066 in
            // front of the screen.
            var off = new Vector3(-len / 2 + (i + 0.5f) * len / count, 0, 0.066f);
            Text("Napis LED", new Vector3(x, 0.45f, z) + q * off, -fwd, txt, 0.05f, Js.Hex(col), FontStyle.Bold);
        }
    }

    public void SetJumbotron(List<TeamState> teams, int[] score, int[] sets)
    {
        // Calling SetTeams first keeps benches, crowd colours and wall flags in step; it rebuilds
        // nothing when the teams are unchanged.
        SetTeams(teams);
        foreach (var jf in jumbo)
        {
            // score and sets must have at least two entries; every face shows the same values.
            jf.codeL.text = teams[0].cfg.code;
            jf.codeR.text = teams[1].cfg.code;
            jf.scoreL.text = score[0].ToString();
            jf.scoreR.text = score[1].ToString();
            jf.sets.text = "SETY " + sets[0] + " : " + sets[1];
            var fl = Flag(teams[0].cfg.code);
            var fr = Flag(teams[1].cfg.code);
            jf.flagL.enabled = fl != null;
            jf.flagR.enabled = fr != null;
            jf.flagL.sharedMaterial.mainTexture = fl;
            jf.flagR.sharedMaterial.mainTexture = fr;
        }
    }

    /// <summary>Doping publiczności po stronie drużyny, ~2,2 s.</summary>
    public void Cheer(float side)
    {
        // Restarts the timer. Update clamps it, so the shader sees 1 for 1.2 s and then a linear
        // fade to 0 over the last second.
        cheer = 2.2f;
        cheerSide = side;
    }

    public void Update(float dt)
    {
        foreach (var m in ledMats)
            m.mainTextureOffset = new Vector2((m.mainTextureOffset.x + dt * 0.04f) % 1f, 0);
        if (cheer > 0) cheer -= dt;
        // cheer may drop slightly below 0; Clamp01 hides that.
        Shader.SetGlobalFloat("_Doping", Mathf.Clamp01(cheer));
        Shader.SetGlobalFloat("_DopingStrona", cheerSide);
        UpdateNet(dt);
        if (camLight != null && cam != null)
            camLight.transform.rotation = Quaternion.LookRotation(cam.transform.forward + Vector3.down * 0.35f);
        if (rimLight != null && cam != null)
        {
            var back = -cam.transform.forward;
            back.y = 0;
            // Comes from behind the camera, flattened horizontally and tilted down by 0.25.
            rimLight.transform.rotation = Quaternion.LookRotation(back.normalized + Vector3.down * 0.25f);
        }
        if (probe != null && probeFrames < 3)
        {
            probeFrames++;
            // Renders once, on the third Update call, and never again.
            if (probeFrames == 3) probe.RenderProbe();
        }
    }

    public void Dispose()
    {
        // Destroying root removes every box and mesh built under it. Figures, texts and lights
        // live elsewhere, so they are destroyed one by one.
        Object.Destroy(root.gameObject);
        if (sedzia != null) Object.Destroy(sedzia.Go);
        foreach (var p in people)
            if (p != null) Object.Destroy(p.Go);
        if (textRoot != null) Object.Destroy(textRoot.gameObject);
        foreach (var l in lights)
            if (l != null) Object.Destroy(l.gameObject);
    }

    // ---- tekstura boiska: 64 px na metr, pole 24 × 15 m
    static Texture2D CourtTexture(Def d)
    {
        // Metres to pixels at 64 px/m from the texture's corner: X(-9) = 192 and Z(-4.5) = 192.
        int X(float x) { return Mathf.RoundToInt((x + 12) * 64); }
        int Z(float z) { return Mathf.RoundToInt((z + 7.5f) * 64); }
        int w = 1536, h = 960;
        var px = new Color32[w * h];
        // Fills a rectangle clipped to the texture. alpha below 1 blends with the existing pixel
        // instead of overwriting it.
        void Rect(int x0, int y0, int rw, int rh, Color32 c, float alpha = 1f)
        {
            for (int y = Mathf.Max(0, y0); y < Mathf.Min(h, y0 + rh); y++)
                for (int x = Mathf.Max(0, x0); x < Mathf.Min(w, x0 + rw); x++)
                {
                    int i = y * w + x;
                    px[i] = alpha >= 1 ? c : Color32.Lerp(px[i], c, alpha);
                }
        }
        Color32 free = Js.Hex(d.free);
        Color32 court = Js.Hex(d.court);
        Color32 line = Js.Hex("#f7f7f2");
        for (int i = 0; i < px.Length; i++) px[i] = free;
        // The court proper is 1152 × 576 px, which is 18 × 9 m.
        Rect(X(-9), Z(-4.5f), 1152, 576, court);
        // delikatne smugi na nawierzchni
        var rnd = new System.Random(3);
        for (int j = 0; j < 900; j++)
        {
            bool light = rnd.NextDouble() < 0.5;
            Rect((int)(rnd.NextDouble() * w), (int)(rnd.NextDouble() * h), 30 + (int)(rnd.NextDouble() * 120), 1 + (int)(rnd.NextDouble() * 3),
                light ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255), 0.01f + (float)rnd.NextDouble() * 0.025f);
        }
        // linie: boczne, końcowe, środkowa i linie ataku
        int lw = Mathf.RoundToInt(3.2f);
        Rect(X(-9), Z(-4.5f), 1152, lw, line);
        Rect(X(-9), Z(4.5f) - lw, 1152, lw, line);
        Rect(X(-9), Z(-4.5f), lw, 576, line);
        Rect(X(9) - lw, Z(-4.5f), lw, 576, line);
        // The centre and attack lines are centred on x = 0 and x = ±3 with lw/2 = 1 px.
        Rect(X(0) - lw / 2, Z(-4.5f), lw, 576, line);
        Rect(X(-3) - lw / 2, Z(-4.5f), lw, 576, line);
        Rect(X(3) - lw / 2, Z(-4.5f), lw, 576, line);
        // przerywane przedłużenia linii ataku poza boiskiem
        foreach (float ax in new[] { -3f, 3f })
            foreach (float sz in new[] { -1f, 1f })
                for (int r = 0; r < 5; r++)
                {
                    // Five dashes per side, every 0.35 m from 4.7 m. On the negative side each
                    // starts 0.15 m lower so it ends at s: r = 0 spans about -4.85 to -4.7.
                    float s = sz * (4.7f + r * 0.35f);
                    Rect(X(ax) - lw / 2, Z(sz > 0 ? s : s - 0.15f), lw, Mathf.RoundToInt(9.6f), line);
                }
        // znaczniki strefy zagrywki za liniami końcowymi
        foreach (float ex in new[] { -9f, 9f })
            foreach (float ez in new[] { -4.5f, 4.5f })
                Rect(ex > 0 ? X(ex + 0.2f) : X(ex - 0.35f), Z(ez) - lw / 2, Mathf.RoundToInt(9.6f), lw, line);
        // Mipmaps and anisotropy 8 help the low-angle view; Clamp keeps the edges from bleeding.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { anisoLevel = 8, wrapMode = TextureWrapMode.Clamp };
        t.SetPixels32(px);
        t.Apply(true);
        return t;
    }

    // ---- ściana: cokół, pilastry i pas okien
    static Texture2D WallTexture(Color baseC)
    {
        // v is the height fraction. Below 0.22 is the darker plinth, and columns 0–1 and 126–127
        // darken the tile edges. 0.8–0.88 is the window band, with a 3 px bar every 32 px. Thin
        // dark lines mark 0.22 and 0.8.
        var px = new Color32[128 * 256];
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 128; x++)
            {
                float v = y / 256f;
                var c = baseC * (0.92f + 0.08f * Mathf.Sin(x * 0.05f));
                if (v < 0.22f) c = baseC * 0.6f;
                if (x < 2 || x > 125) c *= 0.55f;
                if (v > 0.8f && v < 0.88f)
                    c = x % 32 < 3 ? baseC * 0.4f : Color.Lerp(baseC, new Color(0.55f, 0.65f, 0.8f), 0.45f);
                if (Mathf.Abs(v - 0.22f) < 0.004f || Mathf.Abs(v - 0.8f) < 0.004f) c = baseC * 0.45f;
                c.a = 1f;
                px[y * 128 + x] = c;
            }
        var t = new Texture2D(128, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
        t.SetPixels32(px);
        t.Apply(true);
        return t;
    }

    // ---- oczko siatki: ciemne sznurki, przezroczysty środek
    static Texture2D NetTile()
    {
        // Cords are 3 px on the left and bottom edges only; repeating the tile closes them into a
        // grid. The rest has alpha 0 for the cutoff.
        var t = new Texture2D(32, 32, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
        var px = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                bool cord = x < 3 || y < 3;
                px[y * 32 + x] = cord ? new Color32(17, 17, 17, 255) : new Color32(17, 17, 17, 0);
            }
        t.SetPixels32(px);
        t.Apply(true);
        return t;
    }

    // ---- biało-czerwone pasy antenki
    static Texture2D Stripes()
    {
        // Integer division splits 64 rows into 18 alternating bands of about 3.6 px: rows 0–3 use
        // the hex colour and rows 4–7 are white. Point filtering keeps the edges hard.
        var t = new Texture2D(8, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
        var px = new Color32[8 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 8; x++)
                px[y * 8 + x] = y * 18 / 64 % 2 == 1 ? new Color32(255, 255, 255, 255) : (Color32)Js.Hex("#d21f2f");
        t.SetPixels32(px);
        t.Apply();
        return t;
    }

    static Texture2D Gradient(string hexA, string hexB)
    {
        var t = new Texture2D(128, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat };
        var ca = Js.Hex(hexA);
        var cb = Js.Hex(hexB);
        for (int x = 0; x < 128; x++)
        {
            // k rises from 0 at both ends to about 1 in the middle, so the strip goes A → B → A
            // and repeats without a seam.
            float k = 1f - Mathf.Abs(x / 127f * 2f - 1f);
            for (int y = 0; y < 4; y++)
                t.SetPixel(x, y, Color.Lerp(ca, cb, k));
        }
        t.Apply();
        return t;
    }

    /// <summary>Publiczność i krzesełka zebrane w jedną siatkę z kolorami wierzchołków.</summary>
    class Tlum
    {
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<Color> C = new List<Color>();
        public readonly List<Vector2> U1 = new List<Vector2>();
        public readonly List<Vector2> U2 = new List<Vector2>();
        public readonly List<int> I = new List<int>();
        /// <summary>
        /// Shirt-coloured vertex ranges for Recolor, each with the seat's x, whether it follows
        /// team colours, its own colour and whether it is a scarf.
        /// </summary>
        public readonly List<(int from, int to, float x, bool team, Color color, bool trim)> shirts = new List<(int, int, float, bool, Color, bool)>();
        /// <summary>
        /// No bottom face: crowd boxes are never seen from below.
        /// </summary>
        static readonly Vector3[] FACES = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left, Vector3.up };

        /// <summary>
        /// Values stamped on every vertex Box or Head adds, set by Seat and Fan beforehand.
        /// </summary>
        Vector2 cur1, cur2;
        Color cur;

        /// <summary>
        /// Each face gets four corners from the face normal f and two in-face axes. They are offset
        /// by c, scaled by s, then turned by yaw. The fixed index order can wind either way; ToMesh
        /// flips triangles that disagree with the normal.
        /// </summary>
        public void Box(Vector3 at, float yaw, Vector3 c, Vector3 s, bool top = true)
        {
            var q = Js.XYZ(0, yaw, 0);
            foreach (var f in FACES)
            {
                if (!top && f == Vector3.up) continue;
                // For the top face f is parallel to Vector3.up, so right is used to keep the cross
                // product non-zero.
                var up = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                var side = Vector3.Cross(up, f);
                int i0 = V.Count;
                for (int k = 0; k < 4; k++)
                {
                    float a = (k & 1) == 0 ? -0.5f : 0.5f;
                    float b = (k & 2) == 0 ? -0.5f : 0.5f;
                    var p = f * 0.5f + side * a + up * b;
                    V.Add(at + q * (c + Vector3.Scale(p, s)));
                    N.Add(q * f);
                    C.Add(cur);
                    U1.Add(cur1);
                    U2.Add(cur2);
                }
                I.AddRange(new[] { i0, i0 + 1, i0 + 2, i0 + 2, i0 + 1, i0 + 3 });
            }
        }

        void Head(Vector3 at, float yaw, Vector3 c, float rad, Color skin, Color hair, bool lite)
        {
            // lite uses 5 × 4 sphere segments instead of 7 × 5.
            int segW = lite ? 5 : 7;
            int segH = lite ? 4 : 5;
            var g = Geo.Sphere(rad, segW, segH, 0, Mathf.PI * 2, 0, Mathf.PI);
            var q = Js.XYZ(0, yaw, 0);
            int i0 = V.Count;
            for (int k = 0; k < g.V.Count; k++)
            {
                var p = g.V[k];
                // Hair covers vertices above a quarter of the radius, plus the back of the head
                // down to -0.4 radius. Hair vertices are pushed out by 6% so they sit over the
                // skin.
                bool isHair = p.y > rad * 0.25f || p.z < -rad * 0.3f && p.y > -rad * 0.4f;
                V.Add(at + q * (c + p * (isHair ? 1.06f : 1f)));
                N.Add(q * g.N[k]);
                C.Add(isHair ? hair : skin);
                U1.Add(cur1);
                U2.Add(cur2);
            }
            // Sphere indices are shifted by the vertex count before this head.
            foreach (int i in g.I) I.Add(i + i0);
        }

        public void Seat(Vector3 at, float yaw, Color c)
        {
            cur = c;
            // U1.x = -100 marks chair vertices; fans get a phase in [0, 2π) there instead. U1.y
            // carries the seat's x.
            cur1 = new Vector2(-100f, at.x);
            cur2 = Vector2.zero;
            Box(at, yaw, new Vector3(0, 0.36f, -0.05f), new Vector3(0.44f, 0.06f, 0.4f));
            Box(at, yaw, new Vector3(0, 0.55f, -0.27f), new Vector3(0.44f, 0.36f, 0.05f));
        }

        /// <summary>
        /// Random draws happen in a fixed order; changing it changes every fan in every arena.
        /// </summary>
        public void Fan(Vector3 at, float yaw, System.Random rnd, bool lite)
        {
            var skin = Js.Hex(SKINS[rnd.Next(SKINS.Length)]);
            var hair = Js.Hex(HAIRS[rnd.Next(HAIRS.Length)]);
            var shirt = Js.Hex(SHIRTS[rnd.Next(SHIRTS.Length)]);
            var trousers = Js.Hex(TROUSERS[rnd.Next(TROUSERS.Length)]);
            // About 10% stand, 60% get arms, 22% wear a scarf and 50% follow team colours.
            bool standing = rnd.NextDouble() < 0.1;
            bool arms = rnd.NextDouble() < 0.6;
            bool scarf = rnd.NextDouble() < 0.22;
            bool team = rnd.NextDouble() < 0.5;
            float s = 0.92f + (float)rnd.NextDouble() * 0.16f;
            float lean = (float)(rnd.NextDouble() - 0.5) * 0.06f;
            // Standing fans get a hip height of 0.85·s; seated fans sit at 0.42 above the step.
            float hip = standing ? 0.85f * s : 0.42f;
            float armTop = at.y + hip + 0.5f * s;
            cur1 = new Vector2((float)rnd.NextDouble() * Mathf.PI * 2, at.x);
            cur2 = Vector2.zero;
            cur = trousers;
            if (standing)
                Box(at, yaw, new Vector3(0, 0.42f * s, 0.12f), new Vector3(0.32f, 0.85f * s, 0.18f));
            else
            {
                Box(at, yaw, new Vector3(0, 0.46f, 0.12f), new Vector3(0.34f, 0.14f, 0.44f));
                Box(at, yaw, new Vector3(0, 0.2f, 0.32f), new Vector3(0.3f, 0.4f, 0.12f), false);
            }
            cur = shirt;
            // from..to covers the torso and arms, the shirt-coloured part Recolor repaints.
            int from = V.Count;
            Box(at, yaw, new Vector3(lean, hip + 0.27f * s, -0.04f), new Vector3(0.36f, 0.54f * s, 0.23f));
            // Arms are skipped only when lite and arms is false.
            if (!lite || arms)
            {
                // Only the arm vertices carry cur2 = (arms flag, arm top height); everything else
                // gets zero.
                cur2 = new Vector2(arms ? 1 : 0, armTop);
                Box(at, yaw, new Vector3(lean - 0.235f, hip + 0.27f * s, 0), new Vector3(0.085f, 0.5f * s, 0.1f));
                Box(at, yaw, new Vector3(lean + 0.235f, hip + 0.27f * s, 0), new Vector3(0.085f, 0.5f * s, 0.1f));
                cur2 = Vector2.zero;
            }
            int to = V.Count;
            if (scarf)
            {
                cur = shirt;
                Box(at, yaw, new Vector3(lean, hip + 0.5f * s, 0), new Vector3(0.42f, 0.09f, 0.27f));
            }
            shirts.Add((from, to, at.x, team, shirt, false));
            // A scarf always follows team colours and takes the trim colour.
            if (scarf) shirts.Add((to, V.Count, at.x, true, shirt, true));
            Head(at, yaw, new Vector3(lean, hip + 0.54f * s + 0.13f * s, -0.03f), 0.115f * s, skin, hair, lite);
        }

        public Mesh ToMesh()
        {
            var m = new Mesh { name = "publiczność" };
            // 16-bit indices stop at 65535, so larger crowds switch to 32-bit indices.
            if (V.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(V);
            m.SetNormals(N);
            m.SetColors(C);
            m.SetUVs(1, U1);
            m.SetUVs(2, U2);
            // Each triangle whose face normal points against its first vertex's normal has its
            // last two indices swapped, so every box face winds the same way.
            var tri = I.ToArray();
            // trójkąty zwrócone zgodnie z normalną
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), N[a]) < 0)
                {
                    tri[i + 1] = c;
                    tri[i + 2] = b;
                }
            }
            m.SetTriangles(tri, 0);
            // Bounds cover the whole crowd, so the mesh is culled as one piece.
            m.RecalculateBounds();
            return m;
        }
    }
}
}
