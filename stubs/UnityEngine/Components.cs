// Stand-in for Unity's animation, audio, rendering and navigation components (UnityEngine,
// UnityEngine.AI), plus one type in each namespace the plug-in only imports. Nothing is drawn or
// heard: each component keeps what it was told, so a run can be read.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public readonly List<string> triggers = new List<string>();
        public readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public void SetTrigger(string name) => triggers.Add(name);
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public readonly List<AudioClip> oneShots = new List<AudioClip>();
        public AudioClip clip;
        public float volume = 1;
        public bool isPlaying { get; private set; }
        public void PlayOneShot(AudioClip clip) => oneShots.Add(clip);
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1;
    }

    public class Camera : Behaviour { }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Color color = Color.white;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0;
    }

    public class Renderer : Component
    {
        /// <summary>
        /// material and materials hold separate objects here; in Unity material is the first entry
        /// of materials, so a change through one shows through the other.
        /// </summary>
        public Material material = new Material();
        public Material[] materials = { new Material() };
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
}

namespace UnityEngine.AI
{
    /// <summary>Moves its object straight toward its destination at its speed each frame.</summary>
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        /// <summary>
        /// Kept but unused: the object never turns, while Unity's agent turns toward its path at
        /// this rate in degrees per second.
        /// </summary>
        public float angularSpeed = 120;
        public Vector3 destination { get; private set; }
        bool hasPath;

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasPath = true;
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            destination = newPosition;
            hasPath = false;
            return true;
        }

        void Update()
        {
            if (hasPath) transform.position = Vector3.MoveTowards(transform.position, destination, speed * Time.deltaTime);
        }
    }
}

namespace Unity.Collections { public enum Allocator { None, Temp, Persistent } }
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }
namespace UnityEngine.SceneManagement { public struct Scene { public string name; } }
namespace UnityEngine.Scripting { public class PreserveAttribute : System.Attribute { } }
