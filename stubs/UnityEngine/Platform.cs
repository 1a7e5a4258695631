// Stand-in for Unity's Input System keyboard, NavMesh sampling and scene management. Not Unity:
// keys are pressed by EngineLoop.PressKey, the walkable floor is what the example sets, and a
// scene is a name that objects are created in.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>
        /// Unlike Unity, which gives null when no keyboard is attached, this stub always has a
        /// keyboard.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<string, KeyControl> keys = Enumerable.Range(1, 12).ToDictionary(i => "F" + i, i => new KeyControl(), StringComparer.OrdinalIgnoreCase);

        public KeyControl f4Key => keys["F4"];
        public KeyControl f5Key => keys["F5"];
        public KeyControl f6Key => keys["F6"];
        public KeyControl f7Key => keys["F7"];
        public KeyControl f8Key => keys["F8"];
        public KeyControl f9Key => keys["F9"];
        public KeyControl f10Key => keys["F10"];
        public KeyControl f11Key => keys["F11"];

        internal void Press(string key)
        {
            if (!keys.TryGetValue(key, out KeyControl control)) throw new ArgumentException("Unknown key " + key);
            // Unlike Unity, which clears the flag on the next frame, this stub keeps it set until
            // ReleaseAll is called.
            control.wasPressedThisFrame = true;
        }

        internal void ReleaseAll() { foreach (KeyControl control in keys.Values) control.wasPressedThisFrame = false; }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        /// <summary>Stand-in only: the level's walkable floor, flat boxes from min to max (y is the floor height).</summary>
        public static readonly List<(Vector3 min, Vector3 max)> WalkableAreas = new List<(Vector3, Vector3)>();

        /// <summary>Snaps the point onto the nearest walkable floor within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Unlike Unity, the areaMask argument is ignored, so every walkable box counts
            // whatever its area.
            hit = default;
            float best = float.MaxValue;
            foreach (var (min, max) in WalkableAreas)
            {
                var snapped = new Vector3(Mathf.Clamp(sourcePosition.x, min.x, max.x), min.y, Mathf.Clamp(sourcePosition.z, min.z, max.z));
                float distance = Vector3.Distance(sourcePosition, snapped);
                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    hit = new NavMeshHit { position = snapped, hit = true };
                }
            }
            return hit.hit;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name => handle < SceneManager.Names.Count ? SceneManager.Names[handle] : "";
        public GameObject[] GetRootGameObjects()
        {
            int own = handle;
            return Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.isPrefabAsset && g.scene.handle == own).ToArray();
        }
    }

    public static class SceneManager
    {
        internal static readonly List<string> Names = new List<string> { "SampleScene", "DontDestroyOnLoad" };
        internal static Scene DontDestroyOnLoadScene => new Scene { handle = 1 };
        static Scene active;

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        internal static Scene Begin(string name)
        {
            Names.Add(name);
            active = new Scene { handle = Names.Count - 1 };
            return active;
        }

        internal static void RaiseLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
