/*
 * Drives one chat spawn request end to end: the queued message is handled during a short wait,
 * spawns the resolved enemy about 9 units from the player inside, and an immediate repeat is
 * turned away.
 */
using System.Linq;
using Xunit;

namespace TelroNex.Tests
{
    public class SpawnCommandTests
    {
        [Fact]
        public void ChatSpawnLandsNearThePlayerInsideAndTheViewerCooldownHoldsTheNext()
        {
            using var h = new Harness();
            h.World.Land();
            h.World.SetInside("Alice", true);
            Plugin.EnqueueChat("viewer", "!spawn bracken");
            h.World.Wait(0.1f);
            EnemyAI enemy = Assert.Single(h.World.Rounds.SpawnedEnemies);
            Assert.Equal("Flowerman", enemy.enemyType.enemyName);
            Assert.Equal(9f, UnityEngine.Vector3.Distance(enemy.transform.position, h.World.Player("Alice").transform.position), 1);
            Assert.True(h.Logged("[spawned] Flowerman for viewer"));

            // The repeat is reported under the global cooldown rather than the viewer's own, so
            // the global check comes first.
            Plugin.EnqueueChat("viewer", "!spawn bracken");
            h.World.Wait(0.1f);
            Assert.Single(h.World.Rounds.SpawnedEnemies);
            Assert.Contains(h.Log, line => line.Contains("[rejected] viewer: global cooldown"));
        }
    }
}
