/*
 * Checks that enemies chasing the player are taken along, placed ahead of the exit, held and then
 * grounded. It also checks capping and mask filtering of followers, and the refusal to teleport
 * while chased. The constructor raises the exit 3 m and turns TakeEnemiesWithYou on. Enemy places
 * each creature at z 4, hunting the player unless another target is given.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using static TeleportEverything.TeleportEverythingPlugin;

namespace TeleportEverything.Tests
{
    public class EnemyTests : PluginTest
    {
        public EnemyTests()
        {
            PortalScene(exitHeight: 3f);
            Set("Enemies", "TakeEnemiesWithYou", true);
        }

        private Character Enemy(string name, float x, Character target = null) => World.AddEnemy(name, new Vector3(x, 0f, 4f), target ?? player);

        /// <summary>
        /// Names come in argument order, so the expected strings depend on how each test lists its
        /// creatures.
        /// </summary>
        private static string WhoCame(params Character[] creatures) => string.Join(",", creatures.Where(Arrived).Select(c => c.name));

        [Fact]
        public void ChasingTrollLandsAheadAndIsGroundedAfterTheTeleport()
        {
            var troll = Enemy("Troll", 2f);
            UsePortal(1f);
            // The arrival is 2 m before the exit portal; SpawnOffset 6 ahead, SpawnScatterRadius 3.
            Assert.InRange(Vector3.Distance(troll.transform.position, new Vector3(400f, 3f, 408f)), 0f, 3f);
            Assert.True(troll.GetComponent<Rigidbody>().isKinematic);
            Assert.Contains(Shown, m => m.Text == "1 enemy/enemies followed you!");
            World.Frames(2f);
            // Two seconds after arrival the troll is dropped to the ground and released from the
            // kinematic hold.
            Assert.Equal(0f, troll.transform.position.y);
            Assert.False(troll.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void OnlyUntamedEnemiesChasingThisPlayerNearbyFollow()
        {
            // Only the troll qualifies. The Greydwarf hunts the troll, the Wolf is tamed, and the
            // Draugr at x 9 is out of range.
            var troll = Enemy("Troll", 2f);
            var distracted = Enemy("Greydwarf", -2f, troll);
            var tamed = Enemy("Wolf", 1f);
            tamed.GetComponent<Tameable>().m_tamed = true;
            var far = Enemy("Draugr", 9f);
            UsePortal();
            Assert.Equal("Troll", WhoCame(troll, distracted, tamed, far));
        }

        [Theory]
        [InlineData(2, 2)]
        [InlineData(0, 0)]
        public void AtMostMaxEnemiesFollow(int cap, int expected)
        {
            // A cap of 2 lets two of the three trolls go; a cap of 0 lets none go rather than
            // lifting the limit.
            Set("Enemies", "MaxEnemiesTransported", cap);
            var trolls = new[] { Enemy("Troll", 1f), Enemy("Troll", 2f), Enemy("Troll", 3f) };
            UsePortal();
            Assert.Equal(expected, trolls.Count(Arrived));
        }

        [Theory]
        [InlineData(MaskMode.Block, "Troll", "Greydwarf")]
        [InlineData(MaskMode.AllowOnly, "Troll", "Troll")]
        public void MaskFiltersWhoFollows(MaskMode mode, string mask, string expected)
        {
            // Block "Troll" leaves only the Greydwarf to follow, while AllowOnly "Troll" lets just
            // the troll through.
            Set("Enemies", "EnemiesMaskMode", mode);
            Set("Enemies", "EnemiesTransportMask", mask);
            var troll = Enemy("Troll", 2f);
            var greydwarf = Enemy("Greydwarf", -2f);
            UsePortal();
            Assert.Equal(expected, WhoCame(troll, greydwarf));
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(false, true, false)]
        [InlineData(true, false, false)]
        public void VikingsDontRunFromAChase(bool prevent, bool enabled, bool blocked)
        {
            // Enemies are not taken here, so the chasing troll stays behind. The player is
            // stopped, with a centred message, only when both PreventTeleportWhileChased and the
            // plugin are on.
            Set("Enemies", "TakeEnemiesWithYou", false);
            Set("Enemies", "PreventTeleportWhileChased", prevent);
            Set("General", "Enabled", enabled);
            Enemy("Troll", 2f);
            UsePortal();
            Assert.Equal(blocked, !Arrived(player));
            Assert.Equal(blocked, Shown.Contains((MessageHud.MessageType.Center, "Vikings don't run! An enemy is hunting you.")));
        }
    }
}
