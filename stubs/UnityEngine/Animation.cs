// Stand-in for UnityEngine's animation types and Playables (Unity is not on this machine): graphs and
// playables only hold their state. No clips are shipped, so no animation is ever sampled.
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }

    public class AnimationClip : Object
    {
        public float length;
    }

    public class Avatar : Object { }

    public class Animator : Behaviour
    {
        public Avatar avatar;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        /// <summary>
        /// Rebind does nothing in this stub, whereas Unity rebinds the animated properties and
        /// resets the Animator's state.
        /// </summary>
        public void Rebind() { }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { Manual = 3 }

    // Shared state behind the playable structs, so copies of a playable see the same node.
    public class PlayableHandle
    {
        internal PlayableGraph graph;
        internal bool destroyed;
        internal double time;
        internal readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        internal readonly Dictionary<int, PlayableHandle> inputs = new Dictionary<int, PlayableHandle>();
        internal bool Valid => !destroyed && graph.IsValid();
    }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableHandle GetHandle(); }

    public struct PlayableGraph
    {
        class State { public bool destroyed; public DirectorUpdateMode mode; }
        State s;

        public static PlayableGraph Create(string name) => new PlayableGraph { s = new State() };
        public bool IsValid() => s != null && !s.destroyed;
        public void Destroy() { s.destroyed = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { s.mode = value; }
        /// <summary>
        /// Evaluate does nothing here, where Unity evaluates the playables in the graph.
        /// </summary>
        public void Evaluate(float deltaTime) { }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            // Unlike Unity, which returns false when the ports cannot be connected, this always
            // returns true and ignores sourceOutputPort.
            destination.GetHandle().inputs[destinationInputPort] = source.GetHandle();
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable { input.GetHandle().inputs.Remove(inputPort); }

        internal PlayableHandle NewHandle() => new PlayableHandle { graph = this };
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle()?.Valid ?? false;
        public static void Destroy<U>(this U playable) where U : struct, IPlayable { playable.GetHandle().destroyed = true; }
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable { playable.GetHandle().weights[inputIndex] = weight; }
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { playable.GetHandle().time = value; }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            output.GetHandle().inputs[0] = value.GetHandle();
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle h;
        AnimationClip clip;
        bool footIK;
        public PlayableHandle GetHandle() => h;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { h = graph.NewHandle(), clip = clip };
        public void SetApplyFootIK(bool value) { footIK = value; }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        PlayableHandle h;
        public PlayableHandle GetHandle() => h;
        /// <summary>
        /// inputCount is ignored in this stub, while Unity creates the mixer with that many inputs.
        /// </summary>
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) => new AnimationMixerPlayable { h = graph.NewHandle() };
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        PlayableHandle h;
        Animator target;
        public PlayableHandle GetHandle() => h;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { h = graph.NewHandle(), target = target };
    }
}
