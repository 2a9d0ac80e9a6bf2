/*
 * Plain data holders with public fields: a TeamDef with ranking values and a list of Player
 * records, each carrying a Stats object.
 */
using System.Collections.Generic;

namespace Siatkowka
{
    public class Player
    {
        public string id, name, role;
        public int number, height, weight, wingspan, age;
        public Stats stats;
        public int look = -1;
    }

    public class TeamDef
    {
        public string code, name, shirt, trim, shorts, number, shoe;
        public int rank;
        public float points;
        public List<Player> players;
    }
}
