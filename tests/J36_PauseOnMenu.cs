/*
 * Checks pausing while the Escape menu page is open and no other player is present. Time scale
 * drops to 0, and audio pauses while the mute setting is on. Closing the page restores the time
 * scale that was in force before, along with the audio. The constructor makes a MenuManager whose
 * current page is Escape. Page sets the page state and steps one frame so the feature reacts.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests
{
    public class J36_PauseOnMenuTests : HostTest
    {
        readonly MenuPage _page;
        public J36_PauseOnMenuTests(HostFixture host) : base(host)
        {
            GameStandIn.AddPlayer("1", "Me");
            var menu = new GameObject("Menu").AddComponent<MenuManager>();
            menu.currentMenuPage = _page = menu.gameObject.AddComponent<MenuPage>();
            _page.menuPageIndex = MenuPageIndex.Escape;
        }

        void Page(MenuPage.PageState state) { _page.currentPageState = state; EngineLoop.Step(); }

        [Fact]
        public void Alone_the_open_Escape_page_freezes_time_and_audio_and_closing_it_restores_both()
        {
            Page(MenuPage.PageState.Active);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            Page(MenuPage.PageState.Closing);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);
        }

        [Fact]
        public void Mute_follows_its_setting_the_prior_time_scale_returns_and_another_player_means_no_pause()
        {
            Set("Pause In Menu", "MuteAudioWhilePaused", false);
            // The earlier 0.5 must come back on close, rather than 1.
            Time.timeScale = 0.5f;
            Page(MenuPage.PageState.Active);
            Assert.Equal(0f, Time.timeScale);
            Assert.False(AudioListener.pause);
            Set("Pause In Menu", "MuteAudioWhilePaused", true);
            // Turning mute on while paused takes effect on the next frame.
            EngineLoop.Step();
            Assert.True(AudioListener.pause);
            Page(MenuPage.PageState.Closing);
            Assert.Equal(0.5f, Time.timeScale);

            // Once another player is in the room, opening the page changes nothing: the time scale
            // stays 0.5 and audio plays.
            PhotonStandIn.EnterRoomAsMaster();
            PhotonStandIn.AddRemotePlayer(2, "Bob");
            GameStandIn.AddPlayer("2", "Bob", false);
            Page(MenuPage.PageState.Active);
            Assert.Equal(0.5f, Time.timeScale);
            Assert.False(AudioListener.pause);
        }
    }
}
