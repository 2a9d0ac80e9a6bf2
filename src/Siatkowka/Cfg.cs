/*
 * Shared constant tables for player roles, lanes and six court positions, plus small float helpers
 * used across the game.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
namespace Siatkowka
{
/// <summary>Jedno źródło prawdy.</summary>
public static class Cfg
{
    /// <summary>
    /// Six slots, with OH and MB each appearing twice. ROLE_K has an entry for every distinct role,
    /// so any role read from this array is a valid ROLE_K key.
    /// </summary>
    public static readonly string[] ROLES = { "S", "OH", "MB", "OPP", "OH", "MB" };
    public static readonly Dictionary<string, float> ROLE_K = new Dictionary<string, float>
        { { "S", 0.97f }, { "OH", 1f }, { "MB", 1.05f }, { "OPP", 1.03f } };

    public static readonly Dictionary<string, float> LANES = new Dictionary<string, float>
        { { "OH", -3.2f }, { "MB", 0.3f }, { "OPP", 3.2f } };

    public static readonly Dictionary<int, Vector2> POS = new Dictionary<int, Vector2>
    {
        { 1, new Vector2(7f, 3f) }, { 2, new Vector2(1.6f, 3f) }, { 3, new Vector2(1.6f, 0f) },
        { 4, new Vector2(1.6f, -3f) }, { 5, new Vector2(7f, -3f) }, { 6, new Vector2(7.5f, 0f) }
    };

    /// <summary>
    /// side mirrors both axes for the two halves of the court: side -1, d 7, l 3 gives (-7, 0, 3),
    /// while side 1 gives (7, 0, -3).
    /// </summary>
    public static Vector3 ToWorld(float side, float d, float l) => new Vector3(side * d, 0f, -side * l);
    /// <summary>
    /// When a is greater than b, the result is a whatever x is.
    /// </summary>
    public static float Clamp(float x, float a, float b) => Mathf.Max(a, Mathf.Min(b, x));
    public static float Rand(float a, float b) => a + UnityEngine.Random.value * (b - a);
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    public static float Hypot(float a, float b) => Mathf.Sqrt(a * a + b * b);
    /// <summary>
    /// Unlike Mathf.Sign, this returns 0 for an input of 0.
    /// </summary>
    public static float Sign(float x) => x > 0f ? 1f : (x < 0f ? -1f : 0f);
}
}
