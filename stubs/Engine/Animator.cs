// Stand-in for the game engine's Animator: holds its controller's parameter values, layer weights and the state last played per layer; nothing animates.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    // A controller as plain values: its parameters and layer names.
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = System.Array.Empty<AnimatorControllerParameter>();
        public string[] layers = { "Base Layer" };
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController controller;
        readonly Dictionary<string, float> values = new();
        readonly Dictionary<int, float> weights = new();
        readonly Dictionary<int, int> states = new();

        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Rebind(); }
        }

        public bool isInitialized => controller != null && gameObject.activeInHierarchy;
        public AnimatorControllerParameter[] parameters => controller?.parameters ?? System.Array.Empty<AnimatorControllerParameter>();
        public int layerCount => controller?.layers.Length ?? 0;

        public void Rebind()
        {
            values.Clear();
            weights.Clear();
            states.Clear();
        }

        /// <summary>
        /// The setters here accept any name, even one the controller does not define, and the
        /// getters give 0 or false for an unknown name; Unity logs a warning for a parameter that
        /// does not exist and sets nothing.
        /// </summary>
        public void SetBool(string name, bool value) => values[name] = value ? 1 : 0;
        public bool GetBool(string name) => GetFloat(name) != 0;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) ? v : 0;
        public void SetInteger(string name, int value) => values[name] = value;
        public int GetInteger(string name) => (int)GetFloat(name);
        /// <summary>
        /// Here a trigger stays set until ResetTrigger clears it; in Unity, a transition that uses
        /// the trigger also clears it.
        /// </summary>
        public void SetTrigger(string name) => values[name] = 1;
        public void ResetTrigger(string name) => values[name] = 0;

        public int GetLayerIndex(string layerName) => controller == null ? -1 : System.Array.IndexOf(controller.layers, layerName);
        public void SetLayerWeight(int layerIndex, float weight) => weights[layerIndex] = weight;

        /// <summary>
        /// This stub reports every state on a valid layer as present, while Unity checks that the
        /// controller actually has the state.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => layerIndex >= 0 && layerIndex < layerCount;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => new() { fullPathHash = states.TryGetValue(layerIndex, out var s) ? s : 0 };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        /// <summary>
        /// The stub switches to the state at once and ignores the duration, so IsInTransition is
        /// always false; in Unity the cross-fade runs over that time.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) => states[layer] = stateHashName;
    }
}

namespace UnityEngine.Animations.Rigging
{
    public interface IRigConstraint
    {
        float weight { get; set; }
    }

    public struct ChainIKConstraintData
    {
        public Transform root, tip;
    }

    public class ChainIKConstraint : MonoBehaviour, IRigConstraint
    {
        public ChainIKConstraintData data;
        public float weight { get; set; } = 1;
    }

    public class RigBuilder : MonoBehaviour
    {
        public void Clear() { }
        /// <summary>
        /// This stub builds nothing and always reports success; in Unity, Build constructs the rig
        /// graph and returns false when that fails.
        /// </summary>
        public bool Build() => true;
    }
}
