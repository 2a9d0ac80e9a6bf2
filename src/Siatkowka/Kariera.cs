/*
 * Keeps one player's volleyball career: the created character's body, role and ten stats, level
 * progress, and the current club's league season, all stored as one JSON string in PlayerPrefs.
 * ToPlayer turns the character into a Player, and TeamWithMe uses it to stand in for a member of a
 * club squad. A season starts with JoinClub or NextSeason, which build a fresh table. Each round
 * then uses Fixture, SimulateMine or a played match, and FinishRound, until SeasonOver. EndSeason
 * then grants XP, a national call-up and transfer offers. Most methods that change progress call
 * Save straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Siatkowka
{
public class Kariera
{
    /// <summary>
    /// Player id the career player gets inside rosters, lineups and the libero slot, so they can be
    /// told apart from generated players.
    /// </summary>
    public const string ID = "KARIERA";
    /// <summary>
    /// PlayerPrefs key holding the whole serialized career; Exists, Save, Load and Delete all use
    /// it.
    /// </summary>
    private const string KEY = "kariera";

    public string first = "", last = "";
    public string nation = "POL";
    public string role = "OH";
    public int height = 196;
    /// <summary>
    /// Arm span as a percentage of height; Wingspan turns it into centimetres, e.g. 196 * 103 / 100
    /// = 201.88, rounded to 202.
    /// </summary>
    public int wingspanPct = 103;
    /// <summary>
    /// 50 is neutral: ResetStats shifts stats by (build - 50) / 10, and Weight grows with build.
    /// </summary>
    public int build = 50;
    public int look = 0;
    public int number = 7;
    public int age = 18;
    public Stats stats = new Stats();

    /// <summary>
    /// xp counts only progress inside the current level; points are development points that Upgrade
    /// spends.
    /// </summary>
    public int level = 1, xp = 0, points = 0;
    public int matches = 0, wins = 0, seasons = 0;
    /// <summary>
    /// These counters are only saved and loaded in this class.
    /// </summary>
    public int pts = 0, aces = 0, blocks = 0, attacks = 0, digs = 0;

    public string club = "";
    /// <summary>
    /// round is a 0-based index passed to Liga.Round together with season.
    /// </summary>
    public int season = 1, round = 0;
    public bool calledUp = false;
    /// <summary>
    /// One Wiersz row per club of the nation's league, rebuilt at the start of each season.
    /// </summary>
    public List<Wiersz> table = new List<Wiersz>();
    public List<string> offers = new List<string>();
    public List<string> lastResults = new List<string>();
    /// <summary>
    /// Finishing place of each completed season, appended by EndSeason.
    /// </summary>
    public List<int> places = new List<int>();

    public static readonly string[] ROLES = {"OH", "OPP", "MB", "S", "L"};
    /// <summary>
    /// The order matters: ResetStats pairs entry i of its role offset array with STAT_KEYS[i], and
    /// Save writes stats by these keys.
    /// </summary>
    public static readonly (string, string)[] STAT_KEYS = {
        ("atk","Atak"),("blk","Blok"),("rec","Przyjęcie"),("srv","Zagrywka"),("set","Rozegranie"),
        ("jmp","Wyskok"),("spd","Szybkość"),("pow","Moc uderzenia"),("rea","Refleks"),("sta","Kondycja")};

    public static (int, int) HeightRange(string role)
    {
        // Height bounds per role; OH and any unlisted role fall to the default.
        switch (role)
        {
            case "S": return (178, 200);
            case "MB": return (192, 215);
            case "L": return (170, 195);
            case "OPP": return (188, 210);
            default: return (184, 206);
        }
    }

    public string Name { get { return (first + " " + last).Trim(); } }
    /// <summary>
    /// Level 1 needs 100 XP, and each later level needs 25 more, so level 4 needs 175.
    /// </summary>
    public int XpNext { get { return 100 + (level - 1) * 25; } }

    /// <summary>
    /// Get and Set map short keys to Stats fields; any unrecognised key reads or writes sta.
    /// </summary>
    public static int Get(Stats s, string k) { switch (k) { case "atk": return s.atk; case "blk": return s.blk; case "rec": return s.rec; case "srv": return s.srv; case "set": return s.set; case "jmp": return s.jmp; case "spd": return s.spd; case "pow": return s.pow; case "rea": return s.rea; default: return s.sta; } }
    private static void Set(Stats s, string k, int v) { switch (k) { case "atk": s.atk = v; break; case "blk": s.blk = v; break; case "rec": s.rec = v; break; case "srv": s.srv = v; break; case "set": s.set = v; break; case "jmp": s.jmp = v; break; case "spd": s.spd = v; break; case "pow": s.pow = v; break; case "rea": s.rea = v; break; default: s.sta = v; break; } }

    /// <summary>
    /// Overwrites all ten stats with starting values taken from role and build.
    /// </summary>
    public void ResetStats()
    {
        int[] d;
        switch (role)
        {
            case "S": d = new[] { -14, -6, 0, 0, 12, -4, 4, -8, 4, 4 }; break;
            case "MB": d = new[] { 2, 10, -14, -4, -16, 4, -4, 4, -2, -2 }; break;
            case "OPP": d = new[] { 10, 2, -10, 6, -14, 4, -1, 10, -2, 0 }; break;
            case "L": d = new[] { -32, -34, 14, -20, 0, -16, 8, -30, 12, 6 }; break;
            default: d = new[] { 4, -2, 6, 2, -12, 2, 2, 2, 2, 2 }; break;
        }
        // Base 58 plus half the role offset, clamped to 35..75. A libero's attack of -32 gives 42.
        // Integer division makes an offset of -1 give 58.
        int Add(int prof) { return Mathf.Clamp(58 + prof / 2, 35, 75); }
        for (int i = 0; i < STAT_KEYS.Length; i++) Set(stats, STAT_KEYS[i].Item1, Add(d[i]));
        // Division truncates toward zero: build 59 gives 0, 80 gives 3 and 20 gives -3. Heavier
        // builds lose speed and jump and gain power and stamina, and this pass clamps to 35..80.
        int f = (build - 50) / 10;
        stats.spd = Mathf.Clamp(stats.spd - f, 35, 80);
        stats.jmp = Mathf.Clamp(stats.jmp - f / 2, 35, 80);
        stats.pow = Mathf.Clamp(stats.pow + f, 35, 80);
        stats.sta = Mathf.Clamp(stats.sta + f / 2, 35, 80);
    }

    /// <summary>
    /// Body-mass factor 20.5 + build * 0.05 times height in metres squared. Build 50 at 196 cm
    /// gives 23 * 3.8416 = 88.36, which rounds to 88.
    /// </summary>
    public int Weight { get { return Mathf.RoundToInt((20.5f + build * 0.05f) * (height / 100f) * (height / 100f)); } }
    public int Wingspan { get { return Mathf.RoundToInt(height * wingspanPct / 100f); } }
    /// <summary>
    /// Recomputed on every read by building a fresh Player.
    /// </summary>
    public int Overall { get { return Teams.Overall(ToPlayer()); } }

    public Player ToPlayer()
    {
        // When both names are empty the player is shown as "Zawodnik".
        return new Player { id = ID, name = Name.Length > 0 ? Name : "Zawodnik", role = role, number = number, height = height,
            weight = Weight, wingspan = Wingspan, age = age, stats = stats, look = look };
    }

    /// <summary>
    /// A stat below 70 costs 1 point, from 70 to 84 it costs 2, and from 85 it costs 3.
    /// </summary>
    public static int Cost(int v) { if (v >= 85) return 3; if (v >= 70) return 2; return 1; }

    public bool Upgrade(string k)
    {
        int v = Get(stats, k), c = Cost(v);
        // Fails without spending anything when the stat is already 99 or points are short.
        if (v >= 99 || points < c) return false;
        points -= c;
        Set(stats, k, v + 1);
        Save();
        return true;
    }

    public List<string> AddXp(int amount)
    {
        var log = new List<string>();
        xp += amount;
        // The loop handles several level-ups from one grant, and the requirement rises after each.
        // For example, at level 1 with 0 XP, adding 250 leaves 150 at level 2, then 25 at level 3,
        // and logs two lines.
        while (xp >= XpNext)
        {
            xp -= XpNext;
            level += 1;
            points += 5;
            log.Add("Poziom " + level + "! +5 punktów rozwoju");
        }
        Save();
        return log;
    }

    /// <summary>
    /// Returns a copy of baseDef with the career player swapped in, plus the starting lineup and
    /// libero id to use.
    /// </summary>
    public (TeamDef team, List<string> starters, string libero) TeamWithMe(TeamDef baseDef)
    {
        Player me = ToPlayer();
        List<string> lineup = Teams.AutoLineup(baseDef);
        string lib = Teams.AutoLibero(baseDef);
        var players = baseDef.players.ToList();
        string outId;
        // A libero replaces the automatic libero, and the lineup stays as it is.
        if (role == "L") { outId = lib; lib = ID; }
        else
        {
            // The first starter with the same role is replaced; if there is none, the second
            // lineup entry is.
            outId = lineup.FirstOrDefault(id => baseDef.players.First(p => p.id == id).role == role) ?? lineup[1];
            lineup = lineup.Select(id => id == outId ? ID : id).ToList();
        }
        int outIdx = players.FindIndex(p => p.id == outId);
        // Teammates other than the replaced one who wear the career player's number move to the
        // lowest free number from 1 to 25. The check reads the list as it is being updated, so two
        // such teammates get different numbers.
        foreach (Player p in players.Where(p => p.number == number && p.id != outId).ToList())
        {
            // A new Player is built instead of changing p, so the entries taken from baseDef are
            // left as they were.
            var np = new Player { id = p.id, name = p.name, role = p.role, height = p.height, weight = p.weight,
                wingspan = p.wingspan, age = p.age, stats = p.stats, look = p.look,
                number = Enumerable.Range(1, 25).First(n => n != number && players.All(x => x.number != n)) };
            players[players.IndexOf(p)] = np;
        }
        // If the outgoing id is not in the squad, the career player is appended instead.
        if (outIdx >= 0) players[outIdx] = me; else players.Add(me);

        var def = new TeamDef { code = baseDef.code, name = baseDef.name, rank = baseDef.rank, points = baseDef.points,
            shirt = baseDef.shirt, trim = baseDef.trim, shorts = baseDef.shorts, number = baseDef.number, shoe = baseDef.shoe,
            players = players };
        return (def, lineup, lib);
    }

    public List<TeamDef> Clubs { get { return Liga.Clubs(nation); } }
    public TeamDef Club { get { return Clubs.FirstOrDefault(c => c.code == club); } }
    public int ClubIndex { get { return Clubs.FindIndex(c => c.code == club); } }
    /// <summary>
    /// True once round reaches Liga.ROUNDS.
    /// </summary>
    public bool SeasonOver { get { return round >= Liga.ROUNDS; } }

    public List<string> StartOffers()
    {
        // Starting offers are every club after the first five, in Clubs order.
        return Clubs.Skip(5).Select(c => c.code).ToList();
    }

    public void JoinClub(string code) { club = code; offers.Clear(); NewSeason(); }

    private void NewSeason()
    {
        round = 0;
        // Every club starts the season with a zeroed row.
        table = Clubs.Select(c => new Wiersz { code = c.code }).ToList();
        lastResults.Clear();
        Save();
    }

    public List<Wiersz> Sorted
    {
        // Ranks by points, then wins, then the row's Ratio.
        get { return table.OrderByDescending(w => w.pts).ThenByDescending(w => w.w).ThenByDescending(w => w.Ratio).ToList(); }
    }

    /// <summary>
    /// Place is 1-based, and 0 when the club has no row.
    /// </summary>
    public int Place { get { return Sorted.FindIndex(w => w.code == club) + 1; } }

    public (TeamDef home, TeamDef away, bool) Fixture()
    {
        int me = ClubIndex;
        // Pair items are indices into Clubs; the third result is true when the career club plays
        // at home.
        var pair = Liga.Round(round, season).First(p => p.Item1 == me || p.Item2 == me);
        TeamDef home = Clubs[pair.Item1], away = Clubs[pair.Item2];
        return (home, away, pair.Item1 == me);
    }

    /// <summary>
    /// Records one match between clubs a and b by sets won. Winning is decided only by sa &gt; sb,
    /// so equal sets count as a win for b.
    /// </summary>
    private void Apply(string a, string b, int sa, int sb)
    {
        var (pa, pb) = Liga.Points(sa, sb);
        Wiersz ra = table.First(w => w.code == a), rb = table.First(w => w.code == b);
        ra.m++; rb.m++;
        ra.sw += sa; ra.sl += sb; rb.sw += sb; rb.sl += sa;
        ra.pts += pa; rb.pts += pb;
        if (sa > sb) { ra.w++; rb.l++; } else { rb.w++; ra.l++; }
    }

    public void FinishRound(int mySets, int oppSets)
    {
        var clubs = Clubs;
        // The seed depends only on season, round and the first two characters of nation, so the
        // other matches of a round come out the same for the same state.
        var rng = new System.Random(season * 1000 + round * 17 + nation[0] * 31 + nation[1]);
        lastResults.Clear();
        foreach (var p in Liga.Round(round, season))
        {
            string a = clubs[p.Item1].code, b = clubs[p.Item2].code;
            int sa, sb;
            // The career club's score is turned to match the home and away order of the pair.
            if (a == club) { sa = mySets; sb = oppSets; }
            else if (b == club) { sa = oppSets; sb = mySets; }
            else { var r = Liga.Simulate(Liga.Strength(clubs[p.Item1], null), Liga.Strength(clubs[p.Item2], null), rng); sa = r.Item1; sb = r.Item2; }
            Apply(a, b, sa, sb);
            lastResults.Add(clubs[p.Item1].name + " – " + clubs[p.Item2].name + "  " + sa + ":" + sb);
        }
        // The round advances only after every pair has been applied.
        round++;
        Save();
    }

    public (int mine, int opp) SimulateMine()
    {
        var (home, away, me) = Fixture();
        var opp = me ? away : home;
        // Seeded from the clock, so repeated calls can give different results, unlike FinishRound.
        var rng = new System.Random(Environment.TickCount);
        // Passing this makes the career club's strength take the career player into account.
        return Liga.Simulate(Liga.Strength(Club, this), Liga.Strength(opp, null), rng);
    }

    public (int, int, bool, List<string>) EndSeason()
    {
        int place = Place;
        places.Add(place);
        // 1st place gives 120 XP and 8th gives 15.
        int xp = (9 - place) * 15;
        var log = AddXp(xp);
        age += 1;
        seasons += 1;
        TeamDef nat = Teams.ByCode(nation);
        List<string> ids = Teams.AutoLineup(nat);
        // Core is the national team's starters in the same role, or the automatic libero when the
        // career player is a libero.
        var core = nat.players.Where(p => (role == "L" ? p.id == Teams.AutoLibero(nat) : ids.Contains(p.id)) && p.role == role).ToList();
        // The bar is the weakest core player's overall minus 4, or 75 when there is no core.
        int floor = core.Count > 0 ? core.Min(Teams.Overall) - 4 : 75;
        // A call-up can happen only once per career.
        bool called = !calledUp && Overall >= floor;
        if (called) calledUp = true;
        // Up to two offers come from clubs listed before the current one whose strength is at most
        // 3 above the player's Overall.
        offers = Clubs.Select((c, i) => new { c, i })
            .Where(x => x.i < ClubIndex && Overall >= Liga.Strength(x.c, null) - 3f)
            .Take(2).Select(x => x.c.code).ToList();
        // Season advances here, but the table is rebuilt only by NextSeason.
        season += 1;
        Save();
        return (place, xp, called, log);
    }

    public void NextSeason(string moveTo)
    {
        if (!string.IsNullOrEmpty(moveTo)) club = moveTo;
        offers.Clear();
        NewSeason();
    }

    public bool Exists { get { return PlayerPrefs.HasKey(KEY); } }

    public void Save()
    {
        // Numbers are written as doubles because Load reads them back as doubles. Table rows are
        // positional lists (code, m, w, l, sw, sl, pts) that Load reads by the same indices.
        var d = new Dictionary<string, object>
        {
            { "first", first }, { "last", last }, { "nation", nation }, { "role", role },
            { "height", (double)height }, { "wingspanPct", (double)wingspanPct }, { "build", (double)build },
            { "look", (double)look }, { "number", (double)number }, { "age", (double)age },
            { "level", (double)level }, { "xp", (double)xp }, { "points", (double)points },
            { "matches", (double)matches }, { "wins", (double)wins }, { "seasons", (double)seasons },
            { "pts", (double)pts }, { "aces", (double)aces }, { "blocks", (double)blocks },
            { "attacks", (double)attacks }, { "digs", (double)digs },
            { "stats", STAT_KEYS.ToDictionary(k => k.Item1, k => (object)(double)Get(stats, k.Item1)) },
            { "club", club }, { "season", (double)season }, { "round", (double)round }, { "calledUp", calledUp },
            { "offers", offers.Cast<object>().ToList() },
            { "lastResults", lastResults.Cast<object>().ToList() },
            { "places", places.Select(p => (object)(double)p).ToList() },
            { "table", table.Select(w => (object)new List<object> { w.code, (double)w.m, (double)w.w, (double)w.l, (double)w.sw, (double)w.sl, (double)w.pts }).ToList() },
        };
        PlayerPrefs.SetString(KEY, Json.Write(d));
        PlayerPrefs.Save();
    }

    public static Kariera Load()
    {
        string s = PlayerPrefs.GetString(KEY, "");
        var k = new Kariera();
        // With no saved data, a default character with role-based stats is returned.
        if (string.IsNullOrEmpty(s)) { k.ResetStats(); return k; }
        var o = Json.Parse(s) as Dictionary<string, object>;
        if (o == null) { k.ResetStats(); return k; }
        k.first = Json.Str(o, "first") ?? ""; k.last = Json.Str(o, "last") ?? "";
        k.nation = Json.Str(o, "nation") ?? "POL"; k.role = Json.Str(o, "role") ?? "OH";
        // Reads an integer field, or the given default when the key is missing.
        Func<string, int, int> I = (n, d) => Json.Has(o, n) ? (int)Json.Num(o, n) : d;
        k.height = I("height", 196); k.wingspanPct = I("wingspanPct", 103); k.build = I("build", 50);
        k.look = I("look", 0); k.number = I("number", 7); k.age = I("age", 18);
        k.level = I("level", 1); k.xp = I("xp", 0); k.points = I("points", 0);
        k.matches = I("matches", 0); k.wins = I("wins", 0); k.seasons = I("seasons", 0);
        k.pts = I("pts", 0); k.aces = I("aces", 0); k.blocks = I("blocks", 0);
        k.attacks = I("attacks", 0); k.digs = I("digs", 0);
        // Stats are rebuilt from the loaded role and build first, so any stat missing from the
        // save keeps its role default.
        k.ResetStats();
        var sd = Json.Obj(o, "stats");
        if (sd != null) foreach (var st in STAT_KEYS) if (Json.Has(sd, st.Item1)) Set(k.stats, st.Item1, (int)Json.Num(sd, st.Item1));
        k.club = Json.Str(o, "club") ?? "";
        k.season = I("season", 1); k.round = I("round", 0);
        k.calledUp = Json.Bool(o, "calledUp");
        // Non-string entries become null.
        k.offers = (Json.Arr(o, "offers") ?? new List<object>()).Select(x => x as string).ToList();
        k.lastResults = (Json.Arr(o, "lastResults") ?? new List<object>()).Select(x => x as string).ToList();
        k.places = (Json.Arr(o, "places") ?? new List<object>()).Select(x => (int)(double)x).ToList();
        k.table = (Json.Arr(o, "table") ?? new List<object>()).OfType<List<object>>()
            .Select(a => new Wiersz { code = a[0] as string, m = (int)(double)a[1], w = (int)(double)a[2], l = (int)(double)a[3], sw = (int)(double)a[4], sl = (int)(double)a[5], pts = (int)(double)a[6] }).ToList();
        return k;
    }

    /// <summary>
    /// After this, Exists is false and Load returns a fresh default career.
    /// </summary>
    public void Delete() { PlayerPrefs.DeleteKey(KEY); PlayerPrefs.Save(); }
}
}
