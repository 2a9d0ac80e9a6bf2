/*
 * Generates a fixed national team database of ten nations, each with a 16-player roster. Names,
 * shirt numbers, skills, physical stats, height, wingspan, weight and age all come from seeded
 * pseudo-random streams, so every run yields the same players. DB builds the list lazily on first
 * access by passing each nation and its index to Build, which derives the skill base from rank and
 * both seeds from the index. Overall collapses a player's skills into one role-weighted rating,
 * which AutoLineup and AutoLibero use to pick starters. Reordering NATIONS, ROSTER_ROLES or the
 * random draws changes every generated player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Siatkowka
{
    // Kadry: 16 zawodników na drużynę — S·S, OH·OH·OH·OH·OH, MB·MB·MB·MB, OPP·OPP·OPP, L·L.
    // Statystyki (atk/blk/rec/srv/set/jmp/spd/pow/rea/sta) 35–97 wokół średniej zależnej od rankingu,
    // wzrost wg roli, waga z BMI. Generowane deterministycznie z ziarna.
    public static class Teams
    {
        /// <summary>
        /// Returns a closure over its own state: each call adds a fixed increment, mixes the bits
        /// and divides by 2^32, giving a value in [0, 1). The same seed always replays the same
        /// sequence.
        /// </summary>
        private static Func<double> Rng(uint seed)
        {
            uint s = seed;
            return () => {
                s += 0x6d2b79f5u;
                uint a = s;
                a = (a ^ (a >> 15)) * (a | 1);
                a ^= a + (a ^ (a >> 7)) * (a | 61);
                return (a ^ (a >> 14)) / 4294967296.0;
            };
        }

        /// <summary>
        /// Clamps x into [a, b]; every caller here keeps stats within 35–97.
        /// </summary>
        private static int Clampi(int x, int a, int b) { return Math.Max(a, Math.Min(b, x)); }

        // profile klasowe ról: [atk, blk, rec, srv, set, jmp] względem średniej drużyny + zakres wzrostu (cm)
        private class Profile
        {
            /// <summary>
            /// Offsets added to the team's skill base for each skill, as used by Stat in Roster.
            /// </summary>
            public int atk, blk, rec, srv, set, jmp;
            public int h0, h1; // [lo, hi] wzrost (cm)
        }

        /// <summary>
        /// Keys must cover every role in ROSTER_ROLES, since Roster looks up both this table and
        /// ROLE_PHYS by role.
        /// </summary>
        private static readonly Dictionary<string, Profile> ROLE_PROFILE = new Dictionary<string, Profile>
        {
            ["S"]   = new Profile { atk = -14, blk = -6,  rec = 0,   srv = 0,   set = 12,  jmp = -4,  h0 = 186, h1 = 196 },
            ["OH"]  = new Profile { atk = 4,   blk = -2,  rec = 6,   srv = 2,   set = -12, jmp = 2,   h0 = 192, h1 = 202 },
            ["MB"]  = new Profile { atk = 2,   blk = 10,  rec = -14, srv = -4,  set = -16, jmp = 4,   h0 = 200, h1 = 211 },
            ["OPP"] = new Profile { atk = 10,  blk = 2,   rec = -10, srv = 6,   set = -14, jmp = 4,   h0 = 196, h1 = 207 },
            ["L"]   = new Profile { atk = -32, blk = -34, rec = 14,  srv = -20, set = 0,   jmp = -16, h0 = 178, h1 = 190 }
        };

        // fizyka ról: [spd, pow, rea, sta] względem średniej umiejętności zawodnika
        private static readonly Dictionary<string, int[]> ROLE_PHYS = new Dictionary<string, int[]>
        {
            ["S"]   = new[] { 4, -8, 4, 4 },
            ["OH"]  = new[] { 2, 2, 2, 2 },
            ["MB"]  = new[] { -4, 4, -2, -2 },
            ["OPP"] = new[] { -1, 10, -2, 0 },
            ["L"]   = new[] { 8, -30, 12, 6 }
        };

        /// <summary>
        /// Colours are hex strings copied unchanged into TeamDef by Build.
        /// </summary>
        private class Nation { public string code, name, shirt, trim, shorts, number, shoe; public int rank; public float points; public string[] first, last; }

        /// <summary>
        /// Roles must stay grouped together, because Roster takes a player's depth in the role from
        /// the first index of that role.
        /// </summary>
        private static readonly string[] ROSTER_ROLES = { "S", "S",
            "OH", "OH", "OH", "OH", "OH", "MB", "MB", "MB", "MB", "OPP", "OPP", "OPP", "L", "L" };

        public static readonly Dictionary<string, string> ROLE_NAMES =
            new Dictionary<string, string> { ["S"]="Rozgrywający", ["OH"]="Przyjmujący", ["MB"]="Środkowy", ["OPP"]="Atakujący", ["L"]="Libero" };

        /// <summary>
        /// Built on the first read of DB and reused afterwards.
        /// </summary>
        private static List<TeamDef> db;
        /// <summary>
        /// The index i in NATIONS feeds the seeds, so team order is part of each roster's identity.
        /// </summary>
        public static List<TeamDef> DB { get { return db ?? (db = NATIONS.Select((n, i) => Build(n, i)).ToList()); } }

        private static TeamDef Build(Nation n, int ti)
        {
            // The skill base falls 1.5 per rank place, so rank 1 gives 84.0 and rank 10 gives
            // 70.5. For index 0 the seeds are 1086 and 8232.
            List<Player> players = Roster(n.code, n.first, n.last, 84.0 - (n.rank - 1) * 1.5,
                (uint)(1009 * (ti + 1) + 77), (uint)(7919 * (ti + 1) + 313));
            return new TeamDef
            {
                code = n.code, name = n.name, rank = n.rank, points = n.points,
                shirt = n.shirt, trim = n.trim, shorts = n.shorts, number = n.number, shoe = n.shoe,
                players = players
            };
        }

        public static List<Player> Roster(string code, string[] first, string[] lastNames, double baseS, uint seedR, uint seedP)
        {
            // This stream drives names, numbers, skills and height. The physical pass uses a
            // separate stream, so its draws never shift these.
            Func<double> r = Rng(seedR);

            var lastPool = lastNames.ToList();
            var used = new HashSet<int>();
            var roster = new List<Player>();
            for (int slot = 0; slot < ROSTER_ROLES.Length; slot++)
            {
                string role = ROSTER_ROLES[slot];
                // Surnames are drawn without replacement, and the pool refills only once it is
                // empty, so a surname repeats only after all of them have been used.
                int li = (int)(r() * lastPool.Count);
                string last = lastPool[li];
                lastPool.RemoveAt(li);
                if (lastPool.Count == 0) lastPool = lastNames.ToList();
                string fn = first[(int)(r() * first.Length)];
                int num;
                // Draws from 1–25 again until it hits an unused number; 16 players always fit.
                do { num = 1 + (int)(r() * 25); } while (used.Contains(num));
                used.Add(num);

                Profile pr = ROLE_PROFILE[role];
                // Position within the role group: for example, slot 6 is the fifth OH, and the
                // first OH is at slot 2, so its depth is 4.
                int depth = slot - Array.IndexOf(ROSTER_ROLES, role);
                // pierwszy w roli najmocniejszy, drugi OH/MB niewiele słabszy, dalej rezerwowi
                int tier = depth == 0 ? 4 : depth == 1 && (role == "OH" || role == "MB") ? 3 : -2 - depth;

                // Each skill is base + role offset + tier + jitter within ±4, rounded away from
                // zero and clamped. Tier is +4 for the first in a role, +3 for the second OH or
                // MB, else −2 − depth, so a second S or L gets −3 and the fifth OH −6. Example:
                // the first OH's attack for rank 1 is 84 + 4 + 4 = 92, so it lands in 88–96.
                int Stat(int add) =>
                    Clampi((int)Math.Round(baseS + add + tier + (r() - 0.5) * 8, MidpointRounding.AwayFromZero), 35, 97);

                // The six skills are drawn in this fixed order; physical stats are filled in by
                // the second pass.
                var stats = new Stats
                {
                    atk = Stat(pr.atk), blk = Stat(pr.blk), rec = Stat(pr.rec),
                    srv = Stat(pr.srv), set = Stat(pr.set), jmp = Stat(pr.jmp)
                };
                // Height is spread evenly over the role range, e.g. an MB gets 200–211 cm.
                int height = (int)Math.Round(pr.h0 + r() * (pr.h1 - pr.h0), MidpointRounding.AwayFromZero);

                // The id joins code and slot, e.g. POL-0, so ids are distinct as long as nation
                // codes are.
                roster.Add(new Player
                {
                    id = code + "-" + slot, name = fn + " " + last, number = num, role = role,
                    height = height, stats = stats
                });
            }

            Func<double> rp = Rng(seedP);

            foreach (var p in roster)
            {
                int[] phys = ROLE_PHYS[p.role];
                // The physical base is the mean of the six skills plus 2, using default rounding,
                // which sends halves to even.
                int baseP = (int)Math.Round((p.stats.atk + p.stats.blk + p.stats.rec + p.stats.srv + p.stats.set + p.stats.jmp) / 6.0 + 2.0);

                // Jitter here is within ±7 around base plus role offset, and the result is clamped
                // to 35–97.
                int Phys(int add) =>
                    Clampi((int)Math.Round(baseP + add + (rp() - 0.5) * 14, MidpointRounding.AwayFromZero), 35, 97);

                p.stats.spd = Phys(phys[0]);
                p.stats.pow = Phys(phys[1]);
                p.stats.rea = Phys(phys[2]);
                p.stats.sta = Phys(phys[3]);

                // Wingspan is height times a factor between 1.00 and 1.06.
                p.wingspan = (int)Math.Round(p.height * (1.0 + rp() * 0.06));
                // waga z BMI, silniejsi zawodnicy ciężsi
                double bmi = 22.5 + (p.stats.pow - 70) * 0.05 + (rp() - 0.5) * 2.2;
                // Example: height 200 with pow 80 and no jitter gives BMI 23 and a weight of 92
                // kg.
                p.weight = (int)Math.Round(bmi * (p.height / 100.0) * (p.height / 100.0));
                // Age falls between 20 and 33.
                p.age = 20 + (int)(rp() * 14);
            }

            return roster;
        }

        public static (string[] first, string[] last) NamesOf(string code)
        {
            // First throws InvalidOperationException when no nation has this code.
            Nation n = NATIONS.First(x => x.code == code);
            return (n.first, n.last);
        }

        /// <summary>
        /// Each role's weights sum to 1, so the rating is a weighted mean within the 35–97 stat
        /// range; the default branch covers L.
        /// </summary>
        public static int Overall(Player p)
        {
            Stats s = p.stats;
            switch (p.role)
            {
                case "S":   return (int)Math.Round(s.set * 0.45 + s.srv * 0.15 + s.blk * 0.1 + s.rec * 0.15 + s.atk * 0.05 + s.jmp * 0.1);
                case "OH":  return (int)Math.Round(s.atk * 0.3 + s.rec * 0.3 + s.srv * 0.15 + s.blk * 0.1 + s.jmp * 0.15);
                case "MB":  return (int)Math.Round(s.blk * 0.4 + s.atk * 0.3 + s.jmp * 0.2 + s.srv * 0.1);
                case "OPP": return (int)Math.Round(s.atk * 0.45 + s.srv * 0.2 + s.blk * 0.15 + s.jmp * 0.2);
                default:    return (int)Math.Round(s.rec * 0.8 + s.set * 0.2);
            }
        }

        // wyjściowa szóstka: S, OH, MB, OPP, OH, MB — najlepsi wg oceny ogólnej
        public static List<string> AutoLineup(TeamDef team)
        {
            // OrderByDescending is stable, so players with equal ratings keep their roster order.
            List<Player> By(string role) => team.players.Where(p => p.role == role).OrderByDescending(Overall).ToList();
            List<Player> s = By("S");
            List<Player> oh = By("OH");
            List<Player> mb = By("MB");
            List<Player> opp = By("OPP");
            // The ids come in the order S, OH, MB, OPP, OH, MB. Index 1 needs at least two OH and
            // two MB, which every generated roster has.
            return new[] { s[0], oh[0], mb[0], opp[0], oh[1], mb[1] }.Select(p => p.id).ToList();
        }

        public static string AutoLibero(TeamDef team)
        {
            // Picks the higher-rated of the two liberos; First throws if the team has none.
            return team.players.Where(p => p.role == "L").OrderByDescending(Overall).First().id;
        }

        public static TeamDef ByCode(string code)
        {
            // Reading DB here builds the database if needed; an unknown code throws.
            return DB.First(t => t.code == code);
        }

        /// <summary>
        /// Nations are listed in rank order. Points are copied into TeamDef but take no part in
        /// player generation.
        /// </summary>
        private static readonly Nation[] NATIONS = new Nation[]
        {
            new Nation { code="POL", name="Polska", rank=1, points=422.98f, shirt="#f2f2f4", trim="#d4213d", shorts="#d4213d", number="#c81d36", shoe="#ffffff",
                first=new[]{"Bartosz","Jakub","Kamil","Mateusz","Tomasz","Paweł","Michał","Łukasz","Marcin","Szymon","Wojciech","Krzysztof","Adrian","Filip","Damian","Grzegorz"},
                last=new[]{"Zawadzki","Ostrowski","Wróblewski","Krajewski","Sobczak","Michalak","Pietrzyk","Jabłoński","Wieczorek","Malinowski","Głowacki","Kaczmarczyk","Borowiec","Sikorski","Rutkowski","Lewandowicz","Chmielewski","Banaś"} },
            new Nation { code="ITA", name="Włochy", rank=2, points=362.55f, shirt="#1f4fbf", trim="#ffffff", shorts="#ffffff", number="#ffffff", shoe="#1b1b1b",
                first=new[]{"Alessandro","Lorenzo","Matteo","Davide","Riccardo","Federico","Gabriele","Simone","Andrea","Tommaso","Nicola","Stefano","Luca","Marco","Giacomo"},
                last=new[]{"Bellandi","Morettini","Caruso","Ferraresi","Galli","Mancinelli","Rinaldi","Benedetti","Vitali","Fontana","Lombardo","Santoro","Pellegrini","Marchetti","Grassi","Testa"} },
            new Nation { code="USA", name="USA", rank=3, points=358.6f, shirt="#1c2f6b", trim="#c8102e", shorts="#ffffff", number="#ffffff", shoe="#ffffff",
                first=new[]{"Tyler","Jake","Cole","Ryan","Brandon","Austin","Kyle","Evan","Mason","Logan","Garrett","Dylan","Nathan","Connor","Blake"},
                last=new[]{"Whitaker","Holbrook","Sanders","McAllister","Brennan","Caldwell","Thornton","Hayes","Prescott","Dalton","Kessler","Lowry","Hendricks","Mercer","Ashford","Briggs"} },
            new Nation { code="JPN", name="Japonia", rank=4, points=352.7f, shirt="#c8102e", trim="#ffffff", shorts="#1b1b1b", number="#ffffff", shoe="#ffffff",
                first=new[]{"Haruto","Yuto","Sota","Kaito","Ren","Daiki","Takumi","Riku","Kenta","Shota","Yuki","Hayato","Kazuki","Tsubasa","Ryota"},
                last=new[]{"Takeda","Morimoto","Hayashida","Kuroda","Nakagawa","Fujimura","Okada","Shimizu","Ueda","Matsuda","Kaneko","Arakawa","Noguchi","Sakamoto","Yoshioka","Hirano"} },
            new Nation { code="BRA", name="Brazylia", rank=5, points=333.79f, shirt="#ffd23f", trim="#1a7f3c", shorts="#1f4fbf", number="#14662f", shoe="#1b1b1b",
                first=new[]{"Lucas","Gabriel","Rafael","Thiago","Felipe","Bruno","Henrique","Matheus","Leandro","Rodrigo","Vinícius","Gustavo","Diego","André","Caio"},
                last=new[]{"Albuquerque","Teixeira","Barbosa","Moura","Cardoso","Ribeiro","Nogueira","Pacheco","Valadares","Siqueira","Machado","Fagundes","Lacerda","Monteiro","Brandão","Peixoto"} },
            new Nation { code="SLO", name="Słowenia", rank=6, points=325.01f, shirt="#0e7a3a", trim="#ffffff", shorts="#ffffff", number="#ffffff", shoe="#ffffff",
                first=new[]{"Jure","Matic","Rok","Žiga","Nejc","Luka","Tilen","Gašper","Blaž","Klemen","Aljaž","Urban","Jaka","Miha","Anže"},
                last=new[]{"Kovačič","Zupanc","Horvat","Kranjc","Potočnik","Vidmar","Golob","Kos","Mlakar","Turk","Žagar","Bizjak","Kolar","Rozman","Hribar","Pirc"} },
            new Nation { code="FRA", name="Francja", rank=7, points=323.43f, shirt="#1a2b6d", trim="#ffffff", shorts="#1a2b6d", number="#ffffff", shoe="#ffffff",
                first=new[]{"Antoine","Hugo","Théo","Maxime","Julien","Nicolas","Clément","Bastien","Romain","Quentin","Louis","Mathis","Adrien","Florian","Victor"},
                last=new[]{"Delacroix","Moreau","Fournier","Lambert","Garnier","Rousseau","Chevalier","Bertin","Marchand","Lefèvre","Duval","Perrin","Gauthier","Masson","Renaud","Colin"} },
            new Nation { code="BUL", name="Bułgaria", rank=8, points=285.01f, shirt="#ffffff", trim="#00966e", shorts="#d62612", number="#00966e", shoe="#ffffff",
                first=new[]{"Georgi","Nikolay","Ivan","Dimitar","Stoyan","Martin","Aleksandar","Petar","Todor","Hristo","Kaloyan","Viktor","Radoslav","Bozhidar","Emil"},
                last=new[]{"Petrov","Dimitrov","Georgiev","Stoyanov","Todorov","Kolev","Iliev","Angelov","Marinov","Hristov","Vasilev","Penchev","Yordanov","Mladenov","Zhelev","Kostov"} },
            new Nation { code="FIN", name="Finlandia", rank=9, points=263.92f, shirt="#ffffff", trim="#1a4fa0", shorts="#1a4fa0", number="#1a4fa0", shoe="#ffffff",
                first=new[]{"Mikko","Juho","Aleksi","Eero","Ville","Tuomas","Lauri","Joonas","Santeri","Otto","Niko","Antti","Elias","Onni","Valtteri"},
                last=new[]{"Virtanen","Mäkinen","Lehtonen","Heikkinen","Koskela","Laaksonen","Salminen","Hiltunen","Rantanen","Niemelä","Saarinen","Kallio","Lindqvist","Peltola","Hakala","Suominen"} },
            new Nation { code="GER", name="Niemcy", rank=10, points=262f, shirt="#ffffff", trim="#1b1b1b", shorts="#1b1b1b", number="#1b1b1b", shoe="#ffffff",
                first=new[]{"Lukas","Jonas","Felix","Tobias","Moritz","Niklas","Florian","Sebastian","Julian","Maximilian","Tim","Philipp","Jan","Leon","Erik"},
                last=new[]{"Hartmann","Brenner","Vogel","Kessler","Lindner","Albrecht","Wendt","Krämer","Sommer","Engel","Frank","Busch","Kühn","Ziegler","Lorenz","Haas","Pohl"} },
        };
    }
}
