/*
 * Runs the example program as a second dotnet process that joins a host started in this test
 * process. Each test drives that process with commands on standard input and collects every line
 * it prints into a shared list. Join returns only once the host sees two connected ids. Shows then
 * keeps asking for status until the expected texts appear, and Quit always runs in a finally. The
 * tests check that a poll widget and its sound reach the client, that the client gets the scrap
 * values of a poll winner, that the host's dead voice settings override the client's own config,
 * and that a standalone dead voice plugin turns the feature off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TelroNex.DeadVoice;
using Xunit;

namespace TelroNex.Tests
{
    /// <summary>The plugin keeps static state, so a client is the example joining this test's
    /// host as a second process, driven through its stdin and read from its output.</summary>
    public class ClientTests
    {
        /// <summary>
        /// Filled on the process's output-reading thread, so every read and write takes a lock on
        /// it.
        /// </summary>
        readonly List<string> output = new List<string>();

        Process Join(Harness h, params string[] settings)
        {
            string config = Harness.NewConfig(settings);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            // The example reads its arguments in this order: its assembly path, the config file,
            // the word join and the host's listen port.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "TelroNex.Example.dll"), config, "join", h.World.Network.ListenPort.ToString() })
                start.ArgumentList.Add(arg);
            var client = Process.Start(start);
            client.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            client.BeginOutputReadLine();
            // A host counts itself among its connected ids, so two ids mean this client has
            // joined.
            if (!h.WaitFor(() => h.World.Network.ConnectedClientsIds.Count == 2, 20)) { Quit(client); Assert.Fail("The client did not join."); }
            return client;
        }

        bool Printed(string text) { lock (output) return output.Any(line => line.Contains(text)); }

        /// <summary>Asks the client for its status every half second until it shows the texts.</summary>
        bool Shows(Harness h, Process client, params string[] texts)
        {
            // Up to 30 rounds of half a second, so about fifteen seconds. Each round asks for a
            // fresh status, because the client prints only in reply to a command.
            for (int i = 0; i < 30; i++)
            {
                client.StandardInput.WriteLine("status");
                // Every text has to appear, but each may be on any line printed so far, including
                // lines from earlier commands.
                if (h.WaitFor(() => texts.All(Printed), 0.5f)) return true;
            }
            return false;
        }

        static void Quit(Process client)
        {
            // Errors are swallowed: a client that has already quit, as in the dead voice test, can
            // make the write to its input throw.
            try { client.StandardInput.WriteLine("quit"); if (!client.WaitForExit(5000)) client.Kill(); }
            catch (Exception) { }
            client.Dispose();
        }

        static Harness Host(params string[] settings)
        {
            var h = new Harness(true, null, settings);
            // Real time lets the host's frames advance with the clock while the separate client
            // runs on its own.
            h.World.RealTime = true;
            return h;
        }

        [Fact]
        public void ClientShowsTheHostsPollInItsWidgetWithTheSound()
        {
            using var h = Host("Poll.Enabled = true", "Poll.StartGraceSeconds = 0");
            Process client = Join(h);
            try
            {
                h.World.Land();
                // The host must show the widget first; only then is the client asked for it.
                Assert.True(h.WaitFor(() => h.World.Status().Contains("poll widget: POLL - ")));
                Assert.True(Shows(h, client, "poll widget: POLL - "));
                Assert.True(Printed("[sound] TipAlert"));
            }
            finally { Quit(client); }
        }

        [Fact]
        public void ClientGetsTheScrapValueOfAPollWinner()
        {
            using var h = Host("Poll.Enabled = true", "Poll.StartGraceSeconds = 0", "Poll.VoteSeconds = 1",
                "Poll.ItemChancePercent = 100", "Poll.ShopItemSharePercent = 0");
            Process client = Join(h);
            try
            {
                h.World.Land();
                Assert.True(h.WaitFor(() => h.World.Status().Contains("poll widget: POLL - ")));
                Plugin.EnqueueChat("viewer", "!1");
                // A single GrabbableObject means the winning vote has spawned its item.
                Assert.True(h.WaitFor(() => UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Length == 1, 5));
                // The host's item line and scrap total line are expected word for word in the
                // client's status.
                string[] hostLines = h.World.Status().Split('\n').Where(l => l.StartsWith("item: ") || l.StartsWith("level scrap total: ")).ToArray();
                Assert.Equal(2, hostLines.Length);
                Assert.DoesNotContain("level scrap total: 0", hostLines);
                Assert.True(Shows(h, client, hostLines));
            }
            finally { Quit(client); }
        }

        [Fact]
        public void HostsDeadVoiceSettingsRuleOnTheClient()
        {
            using var h = Host();
            // The settings are static and shared with other tests, so they are saved here and
            // restored in the finally.
            float interval = DeadVoiceFeature.IntervalSeconds.Value, talk = DeadVoiceFeature.TalkSeconds.Value;
            bool enabled = DeadVoiceFeature.EnabledSetting.Value, first = DeadVoiceFeature.FirstWindowOnDeath.Value;
            Process client = null;
            try
            {
                DeadVoiceFeature.EnabledSetting.Value = true;
                DeadVoiceFeature.FirstWindowOnDeath.Value = false;
                DeadVoiceFeature.IntervalSeconds.Value = 2f;
                DeadVoiceFeature.TalkSeconds.Value = 1f;
                // Gives the changed settings a frame to take effect before the client connects.
                h.World.Wait(0.1f);
                // The host sends its settings to a client as it connects.
                client = Join(h, "DeadVoice.IntervalSeconds = 300", "DeadVoice.TalkSeconds = 30");
                h.World.Wait(1f);
                h.World.Command("die Alice");
                // Frames on the client run between its commands, so the timing is its own.
                foreach (string command in new[] { "die Alice", "wait 1.8", "status", "wait 0.5", "status", "wait 1", "status", "quit" })
                    client.StandardInput.WriteLine(command);
                // Quit ends the client. WaitForExit without a timeout then also waits until the
                // redirected output has been fully read into the list.
                Assert.True(h.WaitFor(() => client.HasExited, 20));
                client.WaitForExit();
                List<string> alice;
                lock (output) alice = output.Where(line => line.StartsWith("player Alice: ")).ToList();
                // Exactly one Alice line per status command, in order.
                Assert.Equal(3, alice.Count);
                Assert.StartsWith("player Alice: dead volume=0 ", alice[0]);
                Assert.StartsWith("player Alice: dead volume=1 ", alice[1]);
                Assert.StartsWith("player Alice: dead volume=0 ", alice[2]);
            }
            finally
            {
                if (client != null) Quit(client);
                DeadVoiceFeature.EnabledSetting.Value = enabled;
                DeadVoiceFeature.FirstWindowOnDeath.Value = first;
                DeadVoiceFeature.IntervalSeconds.Value = interval;
                DeadVoiceFeature.TalkSeconds.Value = talk;
            }
        }

        [Fact]
        public void StandaloneDeadVoicePluginTurnsTheFeatureOff()
        {
            // DeadVoice initializes once per process, so the loader's list is given to an example host.
            string config = Harness.NewConfig("DeadVoice.FirstWindowOnDeath = true");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            // This is a host on port 0. The last argument names the standalone plugin the loader
            // is told is installed.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "TelroNex.Example.dll"), config, "host", "0", "", "velvonia.DeadVoiceWindow" })
                start.ArgumentList.Add(arg);
            using Process host = Process.Start(start);
            // All commands are written at once. ReadToEnd then collects everything printed until
            // the process exits on quit.
            host.StandardInput.Write("die Bob\nwait 0.5\nstatus\nquit\n");
            string printed = host.StandardOutput.ReadToEnd();
            if (!host.WaitForExit(20000)) host.Kill();
            Assert.Contains("Standalone DeadVoiceWindow is installed", printed);
            // With FirstWindowOnDeath on, a window would open at death. Volume 0 at half a second
            // therefore shows that the feature is off.
            Assert.Contains("player Bob: dead volume=0 blend=1", printed);
            Assert.Contains("dead voice: -", printed);
        }
    }
}
