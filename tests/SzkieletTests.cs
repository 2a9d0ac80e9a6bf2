// The skeleton (Szkielet) on the placeholder rig, in-process: poses applied to the bones and the feet planted.
using Siatkowka;
using UnityEngine;
using Xunit;

public class SzkieletTests
{
    static Transform Rig() => Object.Instantiate(Resources.Load<GameObject>("Zawodnicy/POL_16"), null).transform;

    [Fact]
    public void AFootTurnedOutDoesNotTurnTheHipsOfAStandingPose()
    {
        var rig = Rig();
        System.Array.Find(rig.GetComponentsInChildren<Transform>(), t => t.name == "mixamorig:LeftToeBase").localPosition = new Vector3(-0.04f, -0.07f, 0.14f);
        var s = new Szkielet(rig);
        s.Apply(Pozy.IDLE, false, 0, 0);
        // IDLE tips the hips about the sideways axis only, so the line between the hips keeps
        // pointing sideways.
        Assert.Equal(0f, (s.Pos("LeftUpLeg") - s.Pos("RightUpLeg")).z, 3);
    }

    [Fact]
    public void PlantFeetBendsAStraightLegToRaiseTheFootOntoTheFloor()
    {
        var s = new Szkielet(Rig());
        s.Apply(new float[20], false, 0, 0);   // legs straight down
        float floor = s.Pos("LeftToeBase").y + 0.1f;
        s.PlantFeet(floor, 1);
        Assert.Equal(floor, s.Pos("LeftToeBase").y, 3);
    }
}
