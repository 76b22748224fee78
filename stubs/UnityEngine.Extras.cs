// Stand-in for the Unity engine's scene management, navigation (UnityEngine.AI) and UnityEvents
// (UnityEngine.Events): one scene that is always loaded; agents move straight to their destination.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded => true;
        public bool IsValid() => name != null;
    }
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "Main Menu", buildIndex = 0 };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => _active;
        /// <summary>Loads a scene by name: the old one is unloaded, then the load events run.</summary>
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        /// <summary>
        /// This stub runs the load at once, while Unity loads on the next frame. Additive mode
        /// still replaces the active scene here, and buildIndex just counts up from the old scene
        /// instead of coming from the build settings.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            Scene old = _active;
            _active = new Scene { name = name, buildIndex = old.buildIndex + 1 };
            sceneUnloaded?.Invoke(old);
            activeSceneChanged?.Invoke(old, _active);
            sceneLoaded?.Invoke(_active, mode);
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public Vector3 destination { get; set; }
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool autoBraking { get; set; } = true;
        public bool isOnNavMesh => enabled;
        public bool hasPath => false;
        public Vector3 velocity { get; set; }
        public float remainingDistance => Vector3.Distance(transform.position, destination);
        public bool SetDestination(Vector3 target) { destination = target; return true; }
        public bool Warp(Vector3 p) { transform.position = p; return true; }
        public void ResetPath() => destination = transform.position;
        public void Move(Vector3 offset) => transform.position += offset;
    }
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }
    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>
        /// This stub always succeeds and returns the source point, ignoring maxDistance and
        /// areaMask. Unity returns false when no NavMesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = source, hit = true };
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
    }
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in _listeners.ToArray()) a(arg); }
    }
}
