// The players (Athlete) and their movements (Pozy), in-process: a rally between two AI teams driven by Match.Update,
// and the rules the rallies rest on (held actions, jumps, the contact point).
using System.Collections.Generic;
using Siatkowka;
using UnityEngine;
using Xunit;

/// <summary>
/// Five xUnit facts, stepping time in increments of 1/60 s. Two run a whole Match through Update
/// and read the events it emits, and one of them feeds mouse and key input each frame. Three run a
/// lone Athlete from Make and check holding, jump height and the contact point.
/// </summary>
public class AthleteTests
{
    const float DT = 1f / 60f;

    /// <summary>
    /// Builds one player with fixed team colours and stats, so that each Athlete test starts from
    /// the same body.
    /// </summary>
    static Athlete Make() => new Athlete(new TeamCfg { code = "POL", name = "Polska", side = -1f, shirt = "#ffffff", trim = "#d4213d",
        shorts = "#d4213d", number = "#c81d36", shoe = "#ffffff" }, 0,
        new Player { id = "POL-T", name = "Test", role = "OH", number = 7, height = 195, stats = new Stats { jmp = 80, spd = 70, pow = 70, rea = 70, sta = 70 } });

    [Fact]
    public void AiRallyFromTheServeEndsInAPointWithAReason()
    {
        var m = new Match(null);
        var seen = new List<string>();
        Ev point = null;
        m.On((n, e) => { seen.Add(n); if (n == "point") point = e; });
        m.NewMatch(-1, -1);
        // Runs at most 7200 steps (120 s of game time) and stops at the first point event.
        for (int f = 0; f < 120 * 60 && point == null; f++) m.Update(DT, null);
        Assert.NotNull(point);
        Assert.Contains("serve", seen);
        Assert.Contains(point.reason, new[] { "as", "atak", "blok", "aut", "punkt", "obicie", "antenka", "pod siatką", "błąd" });
        // A total score of 1 confirms that the loop stopped at the first point of the match.
        Assert.Equal(1, point.score[0] + point.score[1]);
    }

    [Fact]
    public void BumpOverKeyAfterAQueuedJumpStillSpikes()
    {
        var m = new Match(null) { pc = true };
        Ev hit = null;
        Plan keyed = null;
        m.On((n, e) => { if (n == "spike" && e.team == 1 && e.q >= 0.6f) hit = e; });
        m.NewMatch(1, -1);
        for (int f = 0; f < 180 * 60 && hit == null; f++)
        {
            var inp = new InputState();
            var pl = m.plan;
            // the user's serve is a click; his attack: a click queues the jump early, then key 4 (bump over) before takeoff
            bool atk = pl != null && pl.kind == "attack" && pl.team == 1 && !pl.triggered && m.time >= m.PcJumpTime(pl) - 0.3f;
            // keyed remembers the plan, so Digit4 is pressed only on the first frame after the
            // jump is queued and not on every later frame.
            if (atk && pl.jumpReq != null) { if (keyed != pl) inp.pressed.Add("Digit4"); keyed = pl; }
            else if (atk || (m.phase == "serve" && m.serving == 1 && m.phaseTime > 0.5f))
                (m.charge == null ? inp.pressed : inp.released).Add("Mouse0");
            m.realTime += DT;
            m.Update(DT, inp);
            if (pl != keyed) hit = null;   // only a spike from the attack keyed above counts
        }
        Assert.NotNull(hit);
        Assert.Equal("kiwka", hit.type);
    }

    [Fact]
    public void HeldActionWaitsAtHoldAtUntilReleased()
    {
        var A = Make();
        var hold = new Hold { at = 0.74f };
        A.Play("spike", new ActionOpts { jump = 0.9f, hold = hold });
        // 120 steps (2 s) must leave the action frozen exactly at hold.at and the athlete still on
        // the floor.
        for (int f = 0; f < 120; f++) A.Update(DT, Vector3.up * 3f);
        Assert.Equal(0.74f, A.action.t);
        Assert.False(A.airborne);
        hold.released = true;
        // Six more steps (0.1 s) after the release must be enough to move t past 0.78 and leave
        // the floor.
        for (int f = 0; f < 6; f++) A.Update(DT, Vector3.up * 3f);
        Assert.True(A.action.t > 0.78f);
        Assert.True(A.airborne);
    }

    [Fact]
    public void JumpLeavesTheFloorAtTakeoffAndLands()
    {
        var A = Make();
        A.Play("block", new ActionOpts { jump = 0.6f });
        float top = 0f, leftAt = -1f;
        while (A.busy)
        {
            A.Update(DT, Vector3.up * 3f);
            if (A.airborne && leftAt < 0f) leftAt = A.action.t;
            top = Mathf.Max(top, A.feetY);
        }
        Assert.InRange(leftAt, 0.17f, 0.19f);   // takeoff at 0.18
        // The highest feetY must land within about 0.02 below the requested jump of 0.6.
        Assert.InRange(top, 0.58f, 0.601f);
        Assert.False(A.airborne);
        Assert.Equal(0f, A.feetY);
    }

    [Fact]
    public void StandForPutsTheSpikersHandOnTheBallAtContact()
    {
        var A = Make();
        A.Teleport(-4f, 1f, Mathf.PI / 2f);
        var dir = new Vector3(1f, 0f, -0.3f).normalized;
        var ball = new Vector3(-0.8f, A.spikeJumpH + A.ContactLocal("spike").y, 0.5f);
        var stand = A.StandFor("spike", ball, dir);
        Vector3? hand = null;
        A.Play("spike", new ActionOpts
        {
            jump = A.spikeJumpH, face = ball + dir * 6f,
            warp = new List<Warp> { new Warp { t0 = 0f, t1 = 0.78f, to = stand - dir * 0.4f, ease = "accel" },
                                    new Warp { t0 = 0.78f, t1 = 1.22f, to = stand, ease = "linear" } },
            onContact = a => hand = a.ContactPoint("spike")
        });
        // Up to 90 steps (1.5 s), stopping as soon as onContact has recorded the hand.
        for (int f = 0; f < 90 && hand == null; f++) A.Update(DT, ball);
        Assert.NotNull(hand);
        Assert.True(Vector3.Distance(hand.Value, ball) < 0.1f, "hand " + hand + " ball " + ball);
    }
}
