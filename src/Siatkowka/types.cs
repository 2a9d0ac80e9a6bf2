/*
 * Plain data classes with public fields and no methods; ActiveAction groups an action's
 * definition, keys, elapsed time, options and warp list, while ActionOpts carries optional
 * settings and callbacks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Siatkowka {
  public class Warp { public float t0, cap = -1f, t1; public Vector3 to; public Vector3? from; public string ease; }
  public class Hold { public float at; public bool released; }
  public class ActionOpts {
    public List<Warp> warp;
    /// <summary>
    /// speedUntil defaults to positive infinity, so no finite time exceeds it unless a caller sets
    /// a limit.
    /// </summary>
    public float speed = 1f; public float speedUntil = float.PositiveInfinity;
    public float? jump;
    public Vector3? face, faceRun;
    public float faceRunUntil = float.PositiveInfinity;
    public Hold hold;
    public System.Action<Athlete> onContact;
    public System.Action<Athlete> onToss;
    public System.Action<Athlete> onTakeoff;
    public string variant;
    public float clipEnd;
  }

  public class Reakcja { public string kind, clip; public float start; public Vector3 center, slot; public bool arrived, played; }
  public class ActiveAction { public string name; public ActionDef def; public Key[] keys; public float t; public ActionOpts opts;
    /// <summary>
    /// fired is readonly and starts empty, so one set stays with the action and holds each name at
    /// most once.
    /// </summary>
    public List<Warp> warps; public readonly HashSet<string> fired = new HashSet<string>(); }
}
