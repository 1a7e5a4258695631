using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TelroNex.Example;
using Xunit;

// The plugin keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroNex.Tests
{
    /// <summary>A world built as the example builds it, with the plugin's log captured.</summary>
    internal sealed class Harness : IDisposable
    {
        readonly List<string> log = new List<string>();
        public World World { get; }
        public string ConfigPath { get; }
        public Plugin Plugin => World.Plugin;

        /// <param name="settings">Lines of the plugin's .cfg file, "Section.Key = value".</param>
        public Harness(bool lethalConfig = true, IEnumerable<string> otherPlugins = null, params string[] settings)
        {
            ConfigPath = NewConfig(settings);
            ManualLogSource.Written += OnLog;
            UnityEngine.Debug.Written += OnLog;
            World = World.Create(ConfigPath, true, 0, lethalConfig, otherPlugins);
            World.Output = line => { lock (log) log.Add(line); };
        }

        /// <summary>A new config folder holding the plugin's .cfg with the given "Section.Key = value" lines.</summary>
        public static string NewConfig(params string[] settings)
        {
            string path = Path.Combine(Path.GetTempPath(), "telronex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            File.WriteAllLines(Path.Combine(path, World.PluginGuid + ".cfg"), settings.SelectMany(line =>
            {
                int dot = line.IndexOf('.');
                return new[] { "[" + line.Substring(0, dot) + "]", line.Substring(dot + 1) };
            }));
            return path;
        }

        void OnLog(string line) { lock (log) log.Add(line); }

        public List<string> Log { get { lock (log) return log.ToList(); } }
        public bool Logged(string text) => Log.Any(line => line.Contains(text));

        /// <summary>Runs frames until the condition holds or the seconds pass.</summary>
        public bool WaitFor(Func<bool> condition, float seconds = 10f)
        {
            for (float waited = 0f; waited < seconds; waited += World.FrameSeconds)
            {
                if (condition()) return true;
                World.Wait(World.FrameSeconds);
            }
            return condition();
        }

        public void Dispose()
        {
            ManualLogSource.Written -= OnLog;
            UnityEngine.Debug.Written -= OnLog;
            World.Dispose();
        }
    }
}
