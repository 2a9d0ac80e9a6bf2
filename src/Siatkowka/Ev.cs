using UnityEngine;

namespace Siatkowka {

[System.Serializable] public class Wiersz { // tabela ligi
    public string code;
    public int m, w, l, sw, sl, pts;
    /// <summary>
    /// With no sets lost the ratio is just the sets won, which avoids dividing by zero.
    /// </summary>
    public float Ratio => sl == 0 ? sw : (float)sw / sl;
}

/* Informacja o jednym dotknięciu/odbiciu piłki – co jest odtwarzane w szczegółach rozgrywki. */
public class Ev {
    /// <summary>
    /// -1 means no side has been assigned yet.
    /// </summary>
    public int team = -1; // strona właściciela (0 = mój)
    public string type; // "serve"|"receive"|"dig"|"set"|"attack"|"block"
    public string kind; // jaki to rodzaj (np. "float"|"jump"|"quick"|"backrow"|"shoot"|"tip")
    public Athlete player, attacker, setter, server;
    public float q; // jakość
    public float power; // moc
    public float kmh; // km/h
    public float vy, precision;
    public string setType, label, reason;
    public bool stuff, tool, setOver, available, held;
    public int winner = -1, serving = -1;
    public Vector3 at;
    public LineCall lineCall;
    public int[] score, sets;
}
}
