// Stand-in for the Unity engine's Animator (UnityEngine.AnimationModule): a controller with states,
// clips and parameters. Playing a state records it so the current state can be read back; nothing
// is posed.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimationClip : Object
    {
        public float length;
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
        /// <summary>The controller's states by full path, such as "Base Layer.Idle" (layer 0 only).</summary>
        internal readonly List<string> states = new List<string>();
        internal readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        public float speed = 1f;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Not an engine member: the full path of the state last played on layer 0, and when.</summary>
        public string stateName { get; private set; }
        public float stateSince { get; private set; }

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0];

        /// <summary>A hash of the name (FNV-1a), the same for the same string in every run.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        private string State(int layer, int hash) =>
            layer == 0 && runtimeAnimatorController ? runtimeAnimatorController.states.FirstOrDefault(s => StringToHash(s) == hash) : null;

        public bool HasState(int layerIndex, int stateID) => State(layerIndex, stateID) != null;

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            string state = State(layer, stateHashName);
            if (state == null) { Debug.LogError("Animator.CrossFadeInFixedTime: state could not be found"); return; }
            stateName = state;
            stateSince = Time.time - fixedTimeOffset;
        }

        public void SetBool(string name, bool value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
    }
}
