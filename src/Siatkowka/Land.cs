using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Siatkowka
{
    public class LineCall
    {
        public Vector3 at;
        public float signed;
        public float time;
        public float linePos;
        public bool isIn;
        public string line;
        public string axis;
    }

    public class Clip
    {
        public string name;
        public float takeoff;
        public float lead;
    }

    public class JumpReq
    {
        /// <summary>
        /// Null when no time was given for the jump request.
        /// </summary>
        public float? time;
        public float power;
        public string type;
    }

    public class Plan
    {
        public string kind;
        public int team;
        public int n;
        public Athlete player;
        public float t;
        /// <summary>
        /// Starts at -1, outside any real set quality, so an unset value can be told apart.
        /// </summary>
        public float setQ = -1;
        public float h;
        public Vector3 p;
        public Vector3 face;
        public Vector3 stand;
        public Vector3 aim;
        public bool triggered;
        public bool done;
        public bool reflex;
        public bool bumpOver;
        public bool backRow;
        public bool approach;
        public bool awaitPress;
        public string anim;
        public string type;
        public float aiDelay;
        public float lead;
        public float power;
        public float timingErr;
        public float timingEff;
        public float late;
        public Clip clip;
        public JumpReq jumpReq;
        /// <summary>
        /// Null when nothing is queued; otherwise holds a power and time pair to act on later.
        /// </summary>
        public (float power, float time)? queued;
    }

    public class TeamState
    {
        public int index;             // 0 = home, 1 = away
        public TeamCfg cfg;
        public TeamCfg liberoCfg;
        public TeamDef def;
        public float side;            // +1 / -1
        public List<Athlete> players;
        public List<Athlete> order;   // serve/rotation order (6)
        public List<Player> bench;
        public int subsUsed;
        public Player libero;
        public Player liberoFor;      // outside hitter being replaced
        /// <summary>
        /// Stays null while the libero is off court, so check it before use.
        /// </summary>
        public Athlete liberoOn;      // on-court libero Athlete (null when out)
        public bool passive;          // solo practice: flexible rotation (serve + setter follow)
    }

    public class BlockInfo
    {
        public int team;
        public float laneZ;
        public float zP;
        public float zS;
        public Athlete primary;
        public Athlete secondary;
    }

    public class SpikeInfo
    {
        public int team;
        public Athlete attacker;
        public float time;
        public string type;
        public bool through;
    }

    public class SetOption
    {
        public string pick;     // 'me' or a pass key
        public string key;      // picker key / option key
        public string label;
        public string type;     // 'reg'|'fast'|'backrow'|'quick'
        public Athlete A;       // attacker
    }

    public class Difficulty
    {
        public string name;
        public Vector2 servePow, atkPow;
        public float serveJump, serveSpread, atkErr, atkSmart;
        public float blockErr, blockTiming, blockSkill, secondBlocker;
        public float digReach, passQ;
    }

    public class InputState
    {
        /// <summary>
        /// Keys currently held down; membership is the only test IsDown makes.
        /// </summary>
        public readonly HashSet<string> down = new HashSet<string>();
        /// <summary>
        /// Kept apart from down so one press can be told from a key that is held.
        /// </summary>
        public readonly HashSet<string> pressed = new HashSet<string>();
        public readonly HashSet<string> released = new HashSet<string>();
        /// <summary>
        /// Maps a key to a float per held key, looked up separately from the down set.
        /// </summary>
        public readonly Dictionary<string, float> held = new Dictionary<string, float>();
        public bool IsDown(string c) { return down.Contains(c); }
    }

    public class Ctl
    {
        public bool pc;
        public bool remote;
        public Vector3 move;
        /// <summary>
        /// Assist starts at 1 for every new controller.
        /// </summary>
        public int assist = 1;
        /// <summary>
        /// Null when no charge is under way; the tuple keeps the start time, holding flag, plan, key
        /// and type together.
        /// </summary>
        public (float at, bool holding, Plan plan, string key, string type)? charge;
        public string serveType = "jump";
        /// <summary>
        /// Default aim point starts five units along x, with zero height and depth.
        /// </summary>
        public Vector3 aim = new Vector3(5, 0, 0);
        public Athlete controlled;
        public Athlete attackCandidate;
        public string setPick;        // 'me' | pass key (null = attacker choice)
        public string userSetType;    // 'reg'|'fast'|'backrow'|'quick' override
        /// <summary>
        /// Null unless a set target was chosen by holding; hold may stay null on its own.
        /// </summary>
        public (string pick, string key, float tDown, float? hold)? setHold; // chose target via HOLD
        /// <summary>
        /// Null when no set target is being previewed; allowed records whether the previewed pick
        /// may be used.
        /// </summary>
        public (string pick, Athlete A, bool allowed)? setPreview; // hovered/previewed set target
        public Dictionary<string, bool> setAvail = new Dictionary<string, bool>();
        public List<SetOption> setOptions;
        public float lag;             // controller→character lag (s), remote play
        public InputState input;
    }
}
