/*
 * Checks the localisation and name-folding helpers. Loc.T must fall back from Turkish to English
 * with one warning per key, the font helpers must swap letters a font lacks, and Plugin.Norm must
 * fold Turkish letters and drop punctuation. Turkish enemy aliases that clash with existing names
 * must be dropped. The last test checks that handlers registered through DalvatixNet move to a new
 * NetworkManager and that LobbyGeneration counts the changes. Static state such as Loc.Current,
 * the Turkish table, the logger and TurkishEnemyNames is changed and put back in finally blocks,
 * so other tests see the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TelroNex.Tests
{
    public class LocTests
    {
        [Fact]
        public void TurkishTextFallsBackToEnglishWithOneWarningAndFontsGetPlainLetters()
        {
            // The Turkish table is private, so reflection is used to take one key out and restore
            // it afterwards.
            var turkish = (Dictionary<string, string>)typeof(Loc).GetField("Turkish", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string removed = turkish["poll.hud.failure.general"];
            var warnings = new List<string>();
            // Saved so the finally block can restore whichever logger was in place.
            Action<string> logger = Loc.MissingTranslationLogger;
            try
            {
                Loc.Current = LanguageOption.Turkish;
                Loc.MissingTranslationLogger = warnings.Add;
                Assert.Equal("ANKET - 12 sn", Loc.T("poll.hud.title", 12));
                turkish.Remove("poll.hud.failure.general");
                Assert.Equal("Spawn failed", Loc.T("poll.hud.failure.general"));
                // A second lookup of the same missing key must not warn again, so the list still
                // holds exactly one entry.
                Assert.Equal("Spawn failed", Loc.T("poll.hud.failure.general"));
                Assert.Equal(new[] { "Missing Turkish localization for key 'poll.hud.failure.general'; using English." }, warnings);
            }
            finally
            {
                turkish["poll.hud.failure.general"] = removed;
                Loc.MissingTranslationLogger = logger;
                Loc.Current = LanguageOption.English;
            }

            // With no font given, Ş, ş, ı, İ, Ğ and ğ fold to S, s, i, I, G and g, while ç, ö and
            // ü are kept.
            Assert.Equal("Sise igdir IG çöü", Loc.ForDefaultFont("Şişe ığdır İĞ çöü"));
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            // This font has only lowercase letters, I, S, ö and space. So ö stays, ç, ü and Ç
            // become c, u and C, and Ş and ş become S and s.
            font.characters = "abcdefghijklmnopqrstuvwxyzISö ";
            Assert.Equal("Sise c ö u C", Loc.ForFont("Şişe ç ö ü Ç", font));
            // A null font leaves the text untouched.
            Assert.Equal("SONUÇ", Loc.ForFont("SONUÇ", null));
        }

        [Fact]
        public void NormFoldsTurkishLettersAndCollidingTurkishAliasesAreIgnoredWithOneWarning()
        {
            // Traced: the letters are lowercased and folded (ç→c, ı→i, ğ→g, ö→o, ş→s, ü→u, İ and
            // I→i), and spaces, hyphen, comma and "!" are dropped, giving "cigosuii".
            Assert.Equal("cigosuii", Plugin.Norm("Çığ Ö-Ş Ü, İI!"));
            // Digits survive folding, so "SCP-173" matches as "scp173".
            Assert.Equal("scp173", Plugin.Norm("SCP-173"));
            // These Turkish names map to "Bracken", an existing chat alias, and "Jester", an
            // existing enemy name. Both must be ignored with one log line each, so the commands
            // below still reach Flowerman and Jester.
            Loc.TurkishEnemyNames["Test Alias Enemy"] = "Bracken";
            Loc.TurkishEnemyNames["Test Name Enemy"] = "Jester";
            try
            {
                // A zero global cooldown lets three spawn commands in a row all succeed.
                using var h = new Harness(true, null, "Limits.GlobalCooldownSeconds = 0");
                h.World.Land();
                h.World.SetInside("Alice", true);
                Plugin.EnqueueChat("a", "!spawn bracken");
                Plugin.EnqueueChat("b", "!spawn jester");
                Plugin.EnqueueChat("c", "!spawn SCP-173");
                h.World.Wait(0.1f);
                Assert.Equal(new[] { "Flowerman", "Jester", "Spring" }, h.World.Rounds.SpawnedEnemies.Select(e => e.enemyType.enemyName));
                Assert.Single(h.Log, line => line.Contains("Ignoring Turkish enemy alias 'Bracken' because it collides with an existing chat alias."));
                Assert.Single(h.Log, line => line.Contains("Ignoring Turkish enemy alias 'Jester' because it collides with an existing enemy name."));
            }
            finally
            {
                Loc.TurkishEnemyNames.Remove("Test Alias Enemy");
                Loc.TurkishEnemyNames.Remove("Test Name Enemy");
            }
        }

        [Fact]
        public void DalvatixNetRegistersHandlersOnANewManagerAndCountsLobbies()
        {
            using var h = new Harness();
            h.World.RealTime = true;
            h.World.Wait(0.1f);
            // Read after the first wait, so only the changes caused by the second manager are
            // counted.
            int generation = DalvatixNet.LobbyGeneration;
            var received = new List<ulong>();
            DalvatixNet.RegisterNamedMessageHandler("TelroNex.Test", (sender, reader) => received.Add(sender), null);
            // A new manager, joined to the first as a client, takes over as the Singleton.
            var client = new GameObject("ClientNetworkManager").AddComponent<NetworkManager>();
            client.StartClient(h.World.Network.ListenPort);
            h.World.Wait(0.1f);
            // Starting the second manager moves the generation on by two here, and shutting it
            // down moves it on by one more.
            Assert.Equal(generation + 2, DalvatixNet.LobbyGeneration);
            Assert.True(h.WaitFor(() => h.World.Network.ConnectedClientsIds.Count == 2, 5f));
            using (var writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(1);
                h.World.Network.CustomMessagingManager.SendNamedMessage("TelroNex.Test", 1, writer);
            }
            Assert.True(h.WaitFor(() => received.Count == 1, 5f));
            // The host sent the message, so the sender is 0. Receiving it shows the handler runs
            // on the manager that took over as Singleton.
            Assert.Equal(0UL, received[0]);
            client.Shutdown();
            h.World.Wait(0.1f);
            Assert.Equal(generation + 3, DalvatixNet.LobbyGeneration);
        }
    }
}
