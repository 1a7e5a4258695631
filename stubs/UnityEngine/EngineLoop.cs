// Stand-in for Unity's player loop and Time: the one entry that the example (and the tests) call
// to run frames, load a scene, press a key for one frame and quit. Not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>Runs one frame: advances Time, calls Update on every live behaviour, resumes
        /// coroutines, then draws OnGUI. Keys pressed for this frame are released after it.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour behaviour in LiveBehaviours()) if (behaviour) behaviour.RunMessage("Update");
            foreach (Coroutine coroutine in Coroutines.ToList())
                if (Coroutines.Contains(coroutine) && Time.unscaledTime >= coroutine.ResumeAt) Step(coroutine);
            GUI.Labels.Clear();
            foreach (MonoBehaviour behaviour in LiveBehaviours()) if (behaviour) behaviour.RunMessage("OnGUI");
            Keyboard.current.ReleaseAll();
        }

        /// <summary>Makes the named scene the active one (objects created next belong to it) and
        /// raises SceneManager.sceneLoaded.</summary>
        public static Scene BeginScene(string name) => SceneManager.Begin(name);
        public static void SceneLoaded(Scene scene) => SceneManager.RaiseLoaded(scene);

        /// <summary>Presses a key (F1..F12) for the next frame.</summary>
        public static void PressKey(string key) => Keyboard.current.Press(key);

        /// <summary>Quits: OnApplicationQuit on every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in LiveBehaviours()) behaviour.RunMessage("OnApplicationQuit");
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) Object.Destroy(go);
        }

        static List<MonoBehaviour> LiveBehaviours() =>
            Object.Live.OfType<MonoBehaviour>().Where(b => b.enabled && !b.gameObject.isPrefabAsset && b.gameObject.activeInHierarchy).ToList();

        internal static void Step(Coroutine coroutine)
        {
            bool more;
            try { more = coroutine.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { Coroutines.Remove(coroutine); return; }
            object current = coroutine.Routine.Current;
            // null waits one frame; WaitForSecondsRealtime waits on the unscaled clock.
            coroutine.ResumeAt = current is WaitForSecondsRealtime wait ? Time.unscaledTime + wait.Seconds : Time.unscaledTime;
            if (current == null) coroutine.ResumeAt += 1e-6f;
        }
    }
}
