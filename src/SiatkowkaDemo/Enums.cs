/*
 * Declares three enums naming game phases, hit kinds and player poses as discrete states.
 */
namespace SiatkowkaDemo
{
    public enum Phase { Serve, Toss, Rally, Point, Over }
    public enum HitKind { None, Bump, Overhead, Spike }
    public enum Pose { Ready, Bump, Overhead, SpikePrep, SpikeHit, Serve, Block, Celebrate }
}
