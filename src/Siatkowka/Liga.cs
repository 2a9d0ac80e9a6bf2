using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Siatkowka {

/* Liga klubowa.

   Osiem klubów, każdy z własnym składem. SILA KLUBU = średnia Overall wyjściowej szóstki
   – nie jednego pajaca ani całej listy. Nie ma osobnej liczby "sily", bo zrobiloby sie to
   kolejny recznie wymyslony plik.

   Wynik meczu nierozgrywanego: prawdopodobienstwo, ze jeden klub wygra set, to logistyczna funkcja
   roznicy sil, potem seria do trzech wygranych setow (best of 5). */
public static class Liga {
    /// <summary>
    /// Eight clubs play 7 rounds each half-season, so two halves give 14.
    /// </summary>
    public const int CLUBS = 8, ROUNDS = 14; // 8 klubów – algorytm okrężny daje n-1 kolejek na rundę, więc 14 na dwie rundy

    static readonly Dictionary<string, string[]> CLUB_NAMES = new() {
        ["POL"] = new[] { "Orzeł Gdańsk", "Stal Rzeszów", "Skrzydła Bełchatów", "Azoty Kędzierzyn", "Warta Zawiercie", "Lublinianka Lublin", "Indyki Olsztyn", "Czarni Radom" },
        ["ITA"] = new[] { "Aquile Trento", "Grifoni Perugia", "Leoni Modena", "Delfini Civitanova", "Lupi Piacenza", "Corsari Monza", "Scaligeri Verona", "Santi Padova" },
        ["USA"] = new[] { "Long Beach Waves", "Hawaii Breakers", "Chicago Wind", "Texas Stars", "Denver Peaks", "Boston Harbor", "Seattle Rain", "Miami Heatwave" },
        ["JPN"] = new[] { "Osaka Thunder", "Tokyo Falcons", "Nagoya Wolves", "Hiroshima Arrows", "Sakai Blazers", "Sendai Phoenix", "Kyoto Lanterns", "Fukuoka Waves" },
        ["BRA"] = new[] { "Cruzeiro Raposas", "Minas Leões", "Taubaté Furacão", "Paulista Tigres", "Campinas Águias", "Rio Tubarões", "Curitiba Pinhões", "Joinville Raio" },
        ["SLO"] = new[] { "Ljubljana Zmaji", "Maribor Orli", "Kamnik Medvedi", "Kanal Volkovi", "Celje Kometi", "Koper Galebi", "Kranj Risi", "Novo Mesto Sokoli" },
        ["FRA"] = new[] { "Tours Volley", "Montpellier Lions", "Chaumont Aigles", "Paris Tigres", "Toulouse Loups", "Nice Requins", "Cannes Dauphins", "Poitiers Faucons" },
        ["BUL"] = new[] { "Sofia Lavove", "Plovdiv Orli", "Varna Moryatsi", "Burgas Chayki", "Ruse Dunav", "Pernik Minyori", "Pleven Sokoli", "Stara Zagora Tigri" },
        ["FIN"] = new[] { "Helsinki Jää", "Tampere Karhut", "Turku Kotkat", "Oulu Revontulet", "Kuopio Sudet", "Vaasa Myrsky", "Lahti Ilves", "Pori Sammot" },
        ["GER"] = new[] { "Berlin Bären", "Friedrichshafen Adler", "Lüneburg Wölfe", "Düren Füchse", "Giesen Falken", "Haching Löwen", "Herrsching Eisbären", "Frankfurt Sterne" },    };

    static readonly string[][] KITS = {
        new[]{"#c8102e","#ffffff","#1b1b1b","#ffffff","#ffffff"},
        new[]{"#1f4fbf","#ffd23f","#1f4fbf","#ffd23f","#ffffff"},
        new[]{"#ffd23f","#1b1b1b","#1b1b1b","#1b1b1b","#1b1b1b"},
        new[]{"#0e7a3a","#ffffff","#ffffff","#ffffff","#ffffff"},
        new[]{"#6b2bbf","#f2f2f4","#f2f2f4","#f2f2f4","#ffffff"},
        new[]{"#ff7a1a","#1c2f6b","#1c2f6b","#1c2f6b","#1b1b1b"},
        new[]{"#1b1b1b","#e8e8e8","#1b1b1b","#e8e8e8","#ffffff"},
        new[]{"#7fd3f2","#1c2f6b","#1c2f6b","#1c2f6b","#ffffff"},
    };

    static readonly Dictionary<string, List<TeamDef>> cache = new();

    public static List<TeamDef> Clubs(string nation) {
        if (cache.TryGetValue(nation, out var have)) return have;
        int home = Teams.DB.FindIndex(t => t.code == nation);
        var names = CLUB_NAMES.TryGetValue(nation, out var nm) ? nm : CLUB_NAMES["POL"];
        var surn = Teams.NamesOf(nation);
        var list = new List<TeamDef>();
        var used = new HashSet<string>();
        for (int i = 0; i < CLUBS; i++) {
            // The code is the first 3 letters of the first word, uppercased: "Orzeł Gdańsk" gives
            // "ORZ". On a clash the third letter becomes 'A' plus the number of codes already
            // used.
            var word = new string(names[i].Split(' ')[0].Where(char.IsLetter).Take(3).ToArray()).ToUpperInvariant();
            while (used.Contains(word)) word = word.Substring(0, 2) + (char)('A' + used.Count);
            used.Add(word);
            // Strength falls by 1.9 per club: 73 for the first club, 59.7 for the eighth.
            double strength = 73 - i * 1.9; // słabszy od kadry, ale nie kompletne pudło
            var kit = KITS[(i + home) % KITS.Length];
            // Seeds depend only on the nation index and the club index, so a nation always gets
            // the same rosters.
            list.Add(new TeamDef {
                code = word, name = names[i], rank = i + 1, points = 0,
                shirt = kit[0], trim = kit[1], shorts = kit[2], number = kit[3], shoe = kit[4],
                players = Teams.Roster(word, surn.Item1, surn.Item2, strength,
                    (uint)(50021 * (home + 1) + 131 * (i + 1)), (uint)(70001 * (home + 1) + 977 * (i + 1)))
            });
        }
        // Clubs are cached per nation. Every caller shares the same list and TeamDef objects.
        cache[nation] = list;
        return list;
    }

    // Sila dowolnego klubu (Kariera kladzie nasz klub z dopietym graczem).
    public static float Strength(TeamDef t, Kariera k = null) {
        var team = t;
        if (k != null && k.club == t.code) team = k.TeamWithMe(t).Item1;
        var ids = Teams.AutoLineup(team);
        if (k != null && k.club == t.code) ids = k.TeamWithMe(t).Item2;
        // Throws if a lineup id is not in the roster.
        return (float)ids.Select(id => team.players.First(p => p.id == id)).ToList().Average(p => Teams.Overall(p));
    }

    // Mecze kolejki r – okrężna metoda na 8 klubach. Klub 0 stoi w miejscu, reszta się obraca. numer rundy < 7
    // daje jeden układ, ≥7 odwraca, żeby wyjazdy trafiły i do pierwszej, i do drugiej połowy sezonu.
    public static List<(int, int)> Round(int r, int season) {
        int n = CLUBS;
        // rot repeats every 7 rounds. The season shift changes which rotation opens each season.
        int rot = r % (n - 1);
        var teams = Enumerable.Range(0, n).ToList();
        int shift = season % (n - 1);
        var rotated = new List<int> { teams[0] };
        for (int t = 0; t < n - 1; t++) rotated.Add(teams[1 + (t + rot + shift) % (n - 1)]);
        var matches = new List<(int, int)>();
        for (int i = 0; i < n / 2; i++) {
            int h = rotated[i], a = rotated[n - 1 - i];
            // Alternating the home side by pairing and rotation spreads home games. Rounds 7–13
            // invert it, so each pairing is played once at each club.
            bool swap = ((rot + i) % 2 == 1);
            if (r >= n - 1) swap = !swap; // odwrotny rewanz
            matches.Add(swap ? (a, h) : (h, a));
        }
        return matches;
    }

    // Seria best-of-five: każdy set to niezależny rzut z prawdopodobieństwem wynikającym z przewagi sił.
    public static (int, int) Simulate(float sa, float sb, System.Random rnd) {
        // Logistic in the strength gap, scale 3.5. A gap of 3.5 gives 0.731, then the squeeze
        // makes it 0.5 + 0.231·0.85 ≈ 0.696.
        float pt = 1f / (1f + Mathf.Exp(-(sa - sb) / 3.5f));
        pt = 0.5f + (pt - 0.5f) * 0.85f; // zostawia trochę losowości nawet przy dużej przewadze
        int wa = 0, wb = 0;
        // Stops at the first side with 3 sets, so results are 3:0, 3:1 or 3:2, or the reverse.
        while (wa < 3 && wb < 3) { if (rnd.NextDouble() < pt) wa++; else wb++; }
        return (wa, wb);
    }

    /// <summary>
    /// League points for a set score of a:b. 3:0, 3:1, 2:0 and a one-set 1:0 give 3–0, a win in the
    /// deciding set (3:2, 2:1) gives 2–1, and losses mirror it: 2:3 gives 1–2, 0:3 gives 0–3.
    /// </summary>
    public static (int, int) Points(int a, int b) {
        if (a > b) return b > 0 && a - b == 1 ? (2, 1) : (3, 0);
        if (a > 0 && b - a == 1) return (1, 2);
        return (0, 3);
    }
}
}
