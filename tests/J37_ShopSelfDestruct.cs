/*
 * Checks Shop Rules self-destruct. In the shop level, on the host, a listed player who hurts
 * another through one of several host hit hooks is killed. A player can be listed by name,
 * case-insensitively, or by ID. The constructor sets the shop level and the list "bob, 7656".
 */
using Photon.Pun;
using Xunit;

namespace NorsaVel.Tests
{
    public class J37_ShopSelfDestructTests : HostTest
    {
        readonly PlayerAvatar _bob, _ann, _cy;
        public J37_ShopSelfDestructTests(HostFixture host) : base(host)
        {
            RunManager.instance.levelCurrent = RunManager.instance.levelShop;
            // "bob" matches the name "Bob", and "7656" matches the second player's ID exactly.
            Set("Shop Rules", "SelfDestructPlayers", "bob, 7656");
            _bob = GameStandIn.AddPlayer("111", "Bob");
            _ann = GameStandIn.AddPlayer("7656", "Ann", false);
            _cy = GameStandIn.AddPlayer("76561", "Cy", false);
        }

        [Fact]
        public void A_listed_player_by_name_or_Steam_ID_who_hurts_another_in_the_shop_dies()
        {
            SemiFunc.PlayerDamagingPlayerHost(_bob, _cy);
            SemiFunc.PlayerVehicleImpactHitPlayerHost(_ann, _cy);
            Assert.True(_bob.deadSet && _bob.isDisabled);
            Assert.True(_ann.deadSet && _ann.isDisabled);
            Assert.False(_cy.deadSet);
        }

        [Fact]
        public void Unlisted_players_hits_outside_the_shop_an_empty_list_or_a_client_change_nothing()
        {
            // The attacker here has ID 76561, and the "7656" entry does not match it, so a prefix
            // does not count.
            SemiFunc.PlayerCarryThrustHost(_cy, _bob);
            RunManager.instance.levelCurrent = RunManager.instance.levels[0];
            SemiFunc.PlayerDamagingPlayerHost(_bob, _cy);
            RunManager.instance.levelCurrent = RunManager.instance.levelShop;
            // A hit made while a client kills no one. Reset clears the client state before the
            // list check.
            PhotonStandIn.EnterRoomAsClient();
            SemiFunc.PlayerShopKeeperPhysObjectHitPlayerHost(_ann, _cy);
            PhotonStandIn.Reset();
            // A blank list matches no player.
            Set("Shop Rules", "SelfDestructPlayers", " ");
            SemiFunc.PlayerDamagingPlayerHost(_bob, _cy);
            Assert.False(_bob.deadSet || _ann.deadSet || _cy.deadSet);
        }
    }
}
