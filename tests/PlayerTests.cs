/*
 * Tests for the embedded VideoPlayer, each run against its own Host, which supplies the form, the
 * panels and the player. They cover engine setup, how the playlist pairs front and rear entries,
 * Next and Prev, what each repeat mode does at end of file, what Free releases, and the Quartz
 * fallback used when DirectShowLib cannot be loaded. Most tests wrap the Host in using, so the
 * player is disposed even when an assertion fails. Host.Engine and Host.Field look up engine parts
 * by name, so the tests can check which graph objects exist. Two tests set DSHOW_MISSING_FILTERS
 * before building the Host, so the player sees the named filter as absent from the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DsPlayer
{
    /// <summary>
    /// 1. Embed / 3. Playlist / 7. Next and Prev / 8. Repeat / 19. Release / 20. QTLP
    /// </summary>
    public class PlayerTests
    {
        #region 1. 埋め込み
        /// <summary>
        /// A fresh host has the DirectShow engine ("renders" exists) with both multi-screen and
        /// flip supported. Nothing is loaded yet, so the state is UNLOAD.
        /// </summary>
        [Fact]
        public void ThePlayerDocksIntoThePanelWithTheDirectShowEngine()
        {
            using (var host = new Host())
            {
                Assert.Same(host.Panel, host.Player.Parent);
                Assert.Equal(DockStyle.Fill, host.Player.Dock);
                Assert.NotNull(host.Engine("renders"));
                Assert.True(host.Player.SupportMultiScreen);
                Assert.True(host.Player.SupportFlip);
                Assert.Equal(VideoPlayer.PLAYSTATE.UNLOAD, host.Player.PlayState);
            }
        }

        [Fact]
        public void WithoutTheSplitterTheGraphIsBuiltByRenderFile()
        {
            // With the splitter hidden, multi-screen support is lost but a single file still
            // plays. It reports a 3 s length and a 320x180 size, and no separate renderer object
            // is kept in vRender.
            Environment.SetEnvironmentVariable("DSHOW_MISSING_FILTERS", "GDCL Mpeg-4 Demultiplexor");
            using (var host = new Host())
            {
                Assert.False(host.Player.SupportMultiScreen);
                host.Play(Clips.Front);
                Assert.Equal(3.0, host.Player.MediaLength, 1);
                Assert.Equal(new System.Drawing.Size(320, 180), host.Player.VideoSize());
                Assert.Null(Host.Field(host.Renders[0], "vRender"));
            }
        }

        [Fact]
        public void WithoutTheRotateFilterFlipIsNotSupported()
        {
            // Hiding only the rotate filter turns off flip but leaves multi-screen support on.
            Environment.SetEnvironmentVariable("DSHOW_MISSING_FILTERS", "Image Effects (DsFilterJKC)");
            using (var host = new Host())
            {
                Assert.True(host.Player.SupportMultiScreen);
                Assert.False(host.Player.SupportFlip);
            }
        }
        #endregion
        #region 3. プレイリスト
        [Fact]
        public void ThePlaylistPairsFrontAndRearEntriesByIndex()
        {
            using (var host = new Host())
            {
                // The front list sets Count to 2. The rear file, added with false, pairs with
                // front index 0. Front index 1 has no rear file and reports string.Empty in its
                // place.
                host.Player.AddPlaylist(new List<string> { Clips.FrontCopy(1), Clips.FrontCopy(2) }, true);
                host.Player.AddPlaylist(Clips.Rear, false, 1);
                Assert.Equal(2, host.Player.Count);
                // CurrentIndex stays -1 until the first Play selects an entry.
                Assert.Equal(-1, host.Player.CurrentIndex);

                host.Player.Play();
                Assert.Equal(0, host.Player.CurrentIndex);
                Assert.Equal(new List<string> { Clips.FrontCopy(1), Clips.Rear }, host.Player.FilePath);
                host.Player.Play(1);
                Assert.Equal(new List<string> { Clips.FrontCopy(2), string.Empty }, host.Player.FilePath);

                // Adding one front file with true replaces the list, so Count is 1 and the state
                // drops to STOPPED. ClearPlayList then returns to UNLOAD with Count 0.
                host.Player.AddPlaylist(Clips.Front, true);
                Assert.Equal(1, host.Player.Count);
                Assert.Equal(VideoPlayer.PLAYSTATE.STOPPED, host.Player.PlayState);
                host.Player.ClearPlayList();
                Assert.Equal(0, host.Player.Count);
                Assert.Equal(VideoPlayer.PLAYSTATE.UNLOAD, host.Player.PlayState);
            }
        }
        #endregion
        #region 7. 次・前
        [Fact]
        public void NextStopsAtTheLastEntryAndPrevGoesBackOnlyWithinTheFirstSecond()
        {
            using (var host = new Host())
            {
                // Next on the last of three entries does nothing, so the index stays at 2.
                host.Player.AddPlaylist(new List<string> { Clips.FrontCopy(1), Clips.FrontCopy(2), Clips.FrontCopy(3) }, true);
                host.Player.Play();
                host.Player.Next();
                host.Player.Next();
                Assert.Equal(2, host.Player.CurrentIndex);
                host.Player.Next();
                Assert.Equal(2, host.Player.CurrentIndex);

                // At 2 s the first Prev rewinds the same entry. That leaves the position under 1
                // s, so the second Prev moves back to entry 1.
                host.Player.PlayPosition = 2.0;
                host.Player.Prev();
                Assert.Equal(2, host.Player.CurrentIndex);
                Assert.True(host.Player.PlayPosition < 1);
                host.Player.Prev();
                Assert.Equal(1, host.Player.CurrentIndex);
                Assert.Equal(Clips.FrontCopy(2), host.Player.FilePath[0]);
            }
        }
        #endregion
        #region 8. リピート
        /// <summary>
        /// Each row gives the mode, the starting index in a two-entry list, and the index and state
        /// expected after the end. For example, ALL from index 1 (the last) stops there, while
        /// ALL_REPEAT from index 1 wraps to 0 and keeps playing.
        /// </summary>
        [Theory]
        [InlineData(VideoPlayer.REPEATMODE.ALL, 0, 1, VideoPlayer.PLAYSTATE.PLAYING)]
        [InlineData(VideoPlayer.REPEATMODE.ALL_REPEAT, 0, 1, VideoPlayer.PLAYSTATE.PLAYING)]
        [InlineData(VideoPlayer.REPEATMODE.ONE, 0, 0, VideoPlayer.PLAYSTATE.PAUSED)]
        [InlineData(VideoPlayer.REPEATMODE.ONE_REPEAT, 0, 0, VideoPlayer.PLAYSTATE.PLAYING)]
        [InlineData(VideoPlayer.REPEATMODE.ALL, 1, 1, VideoPlayer.PLAYSTATE.STOPPED)]
        [InlineData(VideoPlayer.REPEATMODE.ALL_REPEAT, 1, 0, VideoPlayer.PLAYSTATE.PLAYING)]
        [InlineData(VideoPlayer.REPEATMODE.ONE, 1, 1, VideoPlayer.PLAYSTATE.STOPPED)]
        [InlineData(VideoPlayer.REPEATMODE.ONE_REPEAT, 1, 1, VideoPlayer.PLAYSTATE.PLAYING)]
        public void AtTheEndOfAFileTheRepeatModeChoosesWhatFollows(VideoPlayer.REPEATMODE mode_, int index_,
            int nextIndex_, VideoPlayer.PLAYSTATE nextState_)
        {
            using (var host = new Host())
            {
                host.Player.AddPlaylist(new List<string> { Clips.FrontCopy(1), Clips.FrontCopy(2) }, true);
                host.Player.Repeat = mode_;
                // Starting at 2.8 s of a clip about 3 s long makes the end arrive quickly.
                host.Player.Play(index_, 2.8);
                // 終端から再生し直したか、次の項目に進んだか、止まったか
                Assert.True(Host.WaitFor(() => host.Player.PlayState == nextState_
                    && (nextState_ == VideoPlayer.PLAYSTATE.PAUSED || host.Player.PlayPosition < 1)));
                // Pumping 200 ms and checking again ensures the state found by WaitFor holds and
                // was not just passed through.
                Host.Pump(200);
                Assert.Equal(nextState_, host.Player.PlayState);
                Assert.Equal(nextIndex_, host.Player.CurrentIndex);
            }
        }
        #endregion
        #region 19. 解放
        [Fact]
        public void FreeLetsGoOfTheGraphAndItsVideoWindows()
        {
            // No using here: the test must check the state between Free and Dispose.
            var host = new Host();
            host.Play(Clips.Front, Clips.Rear);
            // Before Free, the front panel holds exactly one control.
            Assert.Single(host.Panels[0].Controls.Cast<Control>());
            // The dsnPlayer form is fetched before Free, because Free must dispose it.
            var dsnp = (Form)host.Engine("dsnPlayer");
            host.Player.Free();
            Assert.True(dsnp.IsDisposed);
            Assert.Empty(host.Panels[0].Controls);
            Assert.Empty(host.Panels[1].Controls);
            // Dispose after Free still disposes the player control itself.
            host.Dispose();
            Assert.True(host.Player.IsDisposed);
        }
        #endregion
        #region 20. QTLP
        [Fact]
        public void WithoutDirectShowLibTheQuartzEngineKeepsItsPlaylistReportsThatPlayFailsAndStopsOnFree()
        {
            var dll = Path.Combine(Application.StartupPath, "DirectShowLib-2005.dll");
            // 退避する前にアセンブリを読み込んでおく
            Assert.NotNull(typeof(DirectShowLib.FilterGraph).Assembly);
            // Moving the DLL aside keeps later lookups from finding it. The finally block moves it
            // back even when an assertion fails.
            File.Move(dll, dll + ".aside");
            try
            {
                using (var host = new Host())
                {
                    int errors = 0;
                    host.Player.MediaErrorOccured += (s_, e_) => errors++;
                    // No renders means the Quartz engine is in use, and it has no multi-screen
                    // support.
                    Assert.Null(host.Engine("renders"));
                    Assert.False(host.Player.SupportMultiScreen);
                    host.Player.AddPlaylist(new List<string> { Clips.Front, Clips.Rear }, true);
                    Assert.Equal(2, host.Player.Count);
                    Assert.Equal(Clips.Front, host.Player.FilePath[0]);
                    // The failed Play raises MediaErrorOccured exactly once, and the state stays
                    // UNLOAD, yet the playlist keeps both entries.
                    host.Player.Play();
                    Assert.Equal(1, errors);
                    Assert.Equal(VideoPlayer.PLAYSTATE.UNLOAD, host.Player.PlayState);
                    // 解放でタイマーも止まる
                    var timer = (Timer)Host.Field(Host.Field(host.Player, "qtlPlayer"), "timer");
                    // The timer is fetched through qtlPlayer before Free, so the test can confirm
                    // that Free disabled it.
                    host.Player.Free();
                    Assert.False(timer.Enabled);
                }
            }
            finally
            {
                File.Move(dll + ".aside", dll);
            }
        }
        #endregion
    }
}
