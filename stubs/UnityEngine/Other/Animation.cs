// Stand-in for UnityEngine's Animator and audio types (engine not available here): the animator keeps its
// parameters and the state each layer last played; nothing is animated or heard.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type;
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float normalizedTime;
        public float speed;
    }

    public class Animator : Behaviour
    {
        // what a controller would hold; the asset bundle fills these (layers, float parameters, state names)
        [SerializeField] private string[] layers = new string[0];
        [SerializeField] private string[] floats = new string[0];
        [SerializeField] private string[] states = new string[0];
        private readonly Dictionary<int, float> values = new Dictionary<int, float>();
        private readonly Dictionary<int, AnimatorStateInfo> playing = new Dictionary<int, AnimatorStateInfo>();

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        public AnimatorControllerParameter[] parameters =>
            System.Array.ConvertAll(floats, f => new AnimatorControllerParameter { name = f, type = AnimatorControllerParameterType.Float });
        public int GetLayerIndex(string layerName) => System.Array.IndexOf(layers, layerName);
        public bool HasState(int layerIndex, int stateID) =>
            layerIndex >= 0 && layerIndex < layers.Length && System.Array.Exists(states, s => StringToHash(s) == stateID);

        public void SetFloat(string name, float value) => values[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => values.TryGetValue(id, out float v) ? v : 0f;

        /// <summary>
        /// With the default layer of -1 the state is stored under key -1, so
        /// GetCurrentAnimatorStateInfo(0) then gives default, whereas Unity plays on the first
        /// layer holding the state.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) =>
            playing[layer] = new AnimatorStateInfo { fullPathHash = stateNameHash, normalizedTime = normalizedTime };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => playing.TryGetValue(layerIndex, out var s) ? s : default;
        /// <summary>
        /// Always false in this stub; Unity reports true while a transition runs.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;
    }

    public class AudioSource : Behaviour { }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }
}
