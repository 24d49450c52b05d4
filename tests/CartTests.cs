/*
 * Checks that a cart attached to the player follows through portals and dungeon doors. The tests
 * cover whether mode and dungeon type allow it, where the cart lands and whether it is attached
 * again. They also cover holding the cart kinematic until a floor exists under it, and the toll on
 * restricted cargo. Every test starts with the cart attached and holding 10 non-teleportable
 * IronScrap, a known stack for the toll and block checks. Travel picks the route, and overVoid
 * leaves the dungeon spot without any floor.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using static TeleportEverything.TeleportEverythingPlugin;

namespace TeleportEverything.Tests
{
    public class CartTests : PluginTest
    {
        /// <summary>
        /// Reassigned after World.Clear in the first test, so Cargo, Kinematic and CartCame always
        /// read the current cart.
        /// </summary>
        private Vagon cart;

        public CartTests()
        {
            PortalScene();
            cart = World.AddAttachedCart(player);
            World.Give(cart.m_container.GetInventory(), "IronScrap", 10, teleportable: false);
        }

        private int Cargo => cart.m_container.GetInventory().GetAllItems().Sum(i => i.m_stack);
        private bool Kinematic => cart.GetComponent<Rigidbody>().isKinematic;
        /// <summary>
        /// A cart left behind stays near the origin while the player ends far away (around x 400 or
        /// y 5000), so 5 m cleanly separates came from stayed.
        /// </summary>
        private bool CartCame => Vector3.Distance(cart.transform.position, player.transform.position) < 5f;

        /// <summary>
        /// Through the portal, or through a dungeon door into the named dungeon; one over the void
        /// has no floor loaded yet and no ground under it.
        /// </summary>
        private void Travel(string dungeon = null, bool overVoid = false)
        {
            if (dungeon == null)
            {
                UsePortal();
                return;
            }
            var dungeonPos = new Vector3(overVoid ? 5000f : 0f, 5000f, 0f);
            World.AddDungeonDoor(Vector3.zero, dungeon, dungeonPos, withFloor: !overVoid).Interact(player, false, false);
            // Three seconds of frames let the door teleport and any cart move finish before the
            // caller asserts.
            World.Frames(3f);
        }

        [Fact]
        public void CartGoesThroughThePortalAndIsReattached()
        {
            World.Clear();
            PortalScene(exitYaw: 90f);
            cart = World.AddAttachedCart(player);
            UsePortal();
            // The exit faces east: 2 m before the portal, then 3 m more for the cart.
            Assert.InRange(Vector3.Distance(new Vector3(405f, 0f, 400f), player.transform.position), 0f, 0.01f);
            Assert.True(CartCame);
            Assert.True(cart.IsAttached(player));
            Assert.False(Kinematic);
            Assert.Contains(Shown, m => m.Text == "Your cart came with you and is attached again.");
        }

        /// <summary>
        /// Enabled takes the cart through the portal and into Crypt2 but not into SunkenCrypt4.
        /// OnlyDungeons and PortalsOnly each allow just their own route, and Disabled allows none.
        /// </summary>
        [Theory]
        [InlineData(CartTransportMode.Enabled, null, true)]
        [InlineData(CartTransportMode.Enabled, "Crypt2(Clone)", true)]
        [InlineData(CartTransportMode.Enabled, "SunkenCrypt4(Clone)", false)]
        [InlineData(CartTransportMode.OnlyDungeons, null, false)]
        [InlineData(CartTransportMode.OnlyDungeons, "Crypt2(Clone)", true)]
        [InlineData(CartTransportMode.PortalsOnly, null, true)]
        [InlineData(CartTransportMode.PortalsOnly, "Crypt2(Clone)", false)]
        [InlineData(CartTransportMode.Disabled, null, false)]
        public void ModeAndDungeonTypeDecideWhetherTheCartGoes(CartTransportMode mode, string dungeon, bool goes)
        {
            Set("Carts", "TransportCartsMode", mode);
            Travel(dungeon);
            Assert.Equal(goes, CartCame);
        }

        [Fact]
        public void DungeonArrivalLeavesTheCartDetachedAndHeldUntilAFloorAppears()
        {
            // The player lands 8 m along z from the dungeon spot, with the cart detached beside
            // them. With no floor the cart stays kinematic for at least 2 s.
            Set("Carts", "PreventCartAutoDetach", false);
            Travel("Crypt2(Clone)", overVoid: true);
            Assert.Equal(new Vector3(5000f, 5000f, 8f), player.transform.position);
            Assert.False(cart.IsAttached());
            Assert.Contains(Shown, m => m.Text == "Your cart came with you and stands detached beside you.");
            Assert.Contains("Dungeon arrival fall watch started", Log);
            World.Frames(2f);
            Assert.True(Kinematic);

            // The floor is 1 m thick and centred at y 4999, so its top is at 4999.5, the height
            // the released cart must rest at.
            World.Solid("floor", new Vector3(5000f, 4999f, 0f), new Vector3(40f, 1f, 40f), "static_solid");
            World.Frames(0.1f);
            Assert.False(Kinematic);
            Assert.Equal(4999.5f, cart.transform.position.y);
        }

        [Fact]
        public void HeldCartIsReleasedAfterFifteenSecondsWithoutAFloor()
        {
            Travel("Crypt2(Clone)", overVoid: true);
            // Still held after 12 s; by 15 s it is released anyway and the log names the cart and
            // the 15 s limit.
            World.Frames(12f);
            Assert.True(Kinematic);
            World.Frames(3f);
            Assert.False(Kinematic);
            Assert.Contains("No floor found under cart 'Cart' after 15s", Log);
        }

        [Fact]
        public void CartWithRestrictedCargoIsLeftBehindUntaxed()
        {
            // Blocking takes precedence over the 50% toll: the cart stays at the origin with all
            // 10 scrap untouched.
            Set("Items", "TransportFeePercent", 50);
            Set("Carts", "BlockCartsWithRestrictedItems", true);
            Travel();
            Assert.False(CartCame);
            Assert.Equal(10, Cargo);
            Assert.Contains(Shown, m => m.Text == "Your cart holds restricted items and was left behind.");
        }

        /// <summary>
        /// The toll is 50% of 10, leaving 5, only when the toggle for the route actually taken is
        /// on. A portal trip with only the dungeon toggle on keeps all 10, and the reverse holds
        /// too.
        /// </summary>
        [Theory]
        [InlineData(null, true, false, 5)]
        [InlineData(null, false, true, 10)]
        [InlineData("Crypt2(Clone)", false, true, 5)]
        [InlineData("Crypt2(Clone)", true, false, 10)]
        public void CargoPaysTheTollAsTheTogglesSay(string dungeon, bool taxPortals, bool taxDungeons, int left)
        {
            Set("Items", "TransportFeePercent", 50);
            Set("Carts", "TaxCartRestrictedItemsPortals", taxPortals);
            Set("Carts", "TaxCartRestrictedItemsDungeons", taxDungeons);
            Travel(dungeon);
            Assert.True(CartCame);
            Assert.Equal(left, Cargo);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CartDetachesByItselfOnlyWithoutPreventCartAutoDetach(bool prevent)
        {
            Set("Carts", "PreventCartAutoDetach", prevent);
            // Moving the player 5 m pulls them past the cart's detach distance. In both cases
            // m_detachDistance still reads 2, so only the setting decides whether the cart
            // detaches.
            player.transform.position += new Vector3(0f, 0f, 5f);
            World.Frames(0.1f);
            Assert.Equal(prevent, cart.IsAttached(player));
            Assert.Equal(2f, cart.m_detachDistance);
        }
    }
}
