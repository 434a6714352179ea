/*
 * Checks that name tags of other players get a health line in a set colour once in a room, and
 * that a tag's show timer follows horizontal distance. Each test builds avatars through
 * GameStandIn and binds a tag to one of them with Tag. It then steps EngineLoop so the per-frame
 * update rewrites the tag, and asserts on the tag's text and showTimer. Settings are written with
 * Set before stepping, so the next frame reads the new value.
 */
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J28_TeammateHealthTagsTests : HostTest
    {
        public J28_TeammateHealthTagsTests(HostFixture host) : base(host) { }

        /// <summary>
        /// Builds a bare tag whose TextMeshProUGUI holds only the player's name. The font size is
        /// passed through so a test can make a tiny tag (size 1), which the feature keeps name-only
        /// and invisible.
        /// </summary>
        static WorldSpaceUIPlayerName Tag(PlayerAvatar player, float fontSize = 36f)
        {
            var tag = new GameObject("Name").AddComponent<WorldSpaceUIPlayerName>();
            tag.playerAvatar = player;
            tag.text = tag.gameObject.AddComponent<TextMeshProUGUI>();
            tag.text.text = player.playerName;
            tag.text.fontSize = fontSize;
            return tag;
        }

        [Fact]
        public void A_remote_players_tag_gets_health_and_stays_shown_within_the_set_distance()
        {
            Set("Scanner - Enemies", "EnemyProximityAutoShowDistance", 5);
            PhotonStandIn.EnterRoomAsMaster();
            GameStandIn.AddPlayer("1", "me");
            PlayerAvatar bob = GameStandIn.AddPlayer("2", "Bob", false, new Vector3(3, 20, 0));
            bob.playerHealth.health = 40;
            WorldSpaceUIPlayerName tag = Tag(bob);

            EngineLoop.Run(0.5f);
            // Health 40 is shown against 100 at 75% size. The colour is the lime fallback used
            // when no other colour is set.
            Assert.Equal("Bob\n<size=75%><color=#00FF00>40/100</color></size>", tag.text.text);
            // Height is ignored: 3 m across is within 5 m.
            Assert.Equal(1f, tag.showTimer);

            // At 6 m across, the player is outside the 5 m auto-show distance, so the timer has
            // run down after 1.1 s. Health of -5 is shown as 0, never as a negative number.
            bob.transform.position = new Vector3(6, 0, 0);
            bob.playerHealth.health = -5;
            EngineLoop.Run(1.1f);
            Assert.True(tag.showTimer <= 0f);
            Assert.Equal("Bob\n<size=75%><color=#00FF00>0/100</color></size>", tag.text.text);
        }

        [Fact]
        public void Tags_stay_plain_offline_and_for_the_local_player_and_a_suppressed_tag_stays_hidden()
        {
            GameStandIn.AddPlayer("1", "me");
            PlayerAvatar bob = GameStandIn.AddPlayer("2", "Bob", false, Vector3.one);
            WorldSpaceUIPlayerName offline = Tag(bob);
            // Before entering a Photon room, the tag keeps only the name.
            EngineLoop.Step();
            Assert.Equal("Bob", offline.text.text);

            PhotonStandIn.EnterRoomAsMaster();
            // The local player's tag stays plain with no timer. The size-1 tag also stays plain,
            // with alpha 0 and timer 0.
            WorldSpaceUIPlayerName mine = Tag(PlayerAvatar.instance), hidden = Tag(bob, 1f);
            EngineLoop.Step();
            Assert.Equal("me", mine.text.text);
            Assert.Equal(0f, mine.showTimer);
            Assert.Equal("Bob", hidden.text.text);
            Assert.Equal(0f, hidden.text.color.a);
            Assert.Equal(0f, hidden.showTimer);
        }

        [Fact]
        public void HealthColor_takes_a_name_or_a_bare_hex_else_lime()
        {
            PhotonStandIn.EnterRoomAsMaster();
            GameStandIn.AddPlayer("1", "me");
            WorldSpaceUIPlayerName tag = Tag(GameStandIn.AddPlayer("2", "Bob", false));
            // Each pair is a raw setting and the hex expected in the tag. A colour name maps to
            // its hex, a padded hex is trimmed and upper-cased, and anything else falls back to
            // 00FF00.
            foreach (var (raw, hex) in new[] { ("cyan", "00FFFF"), (" ff8800 ", "FF8800"), ("nonsense", "00FF00") })
            {
                Set("Multiplayer Player Health", "HealthColor", raw);
                EngineLoop.Step();
                Assert.Contains($"<color=#{hex}>100/100", tag.text.text);
            }
        }
    }
}
