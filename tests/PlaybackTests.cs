/*
 * Drives a real VideoPlayer in a Host through play, pause and stop, seeking, frame steps, rate,
 * volume, window moves and errors on the generated clips. It asserts on public state and on
 * private renderer fields read by reflection. Setting DSHOW_MISSING_FILTERS before a Host makes
 * the graph act as if that filter were absent. Timed checks rely on WaitFor and Pump delivering
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DsPlayer
{
    /// <summary>
    /// 4. Play, pause, stop / 5. Seek / 6. Step / 9. Speed / 10. Volume / 17. Move / 18. Errors
    /// </summary>
    public class PlaybackTests
    {
        #region 4. 再生・一時停止・停止
        [Fact]
        public void PlayStartsTheFrontClipAndItsPositionMovesOn()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front);
                Assert.Equal(VideoPlayer.PLAYSTATE.PLAYING, host.Player.PlayState);
                // The Front clip is 3 s long, so this checks it to one decimal place.
                Assert.Equal(3.0, host.Player.MediaLength, 1);
                double start = host.Player.PlayPosition;
                Host.Pump(300);
                // Over 300 ms, a rise of only 0.1 s is required, which leaves room for slow
                // start-up.
                Assert.True(host.Player.PlayPosition > start + 0.1);
            }
        }

        [Fact]
        public void PauseTogglesAndStopReleasesTheGraphWithEvents()
        {
            using (var host = new Host())
            {
                int status = 0, media = 0;
                host.Player.StatusChanged += (s_, e_) => status++;
                host.Player.MediaChanged += (s_, e_) => media++;
                host.Play(Clips.Front);
                // The counters rise only when events are delivered during WaitFor's message loop.
                Assert.True(Host.WaitFor(() => status > 0 && media > 0, 1000));

                host.Player.Pause();
                Assert.Equal(VideoPlayer.PLAYSTATE.PAUSED, host.Player.GetState());
                double paused = host.Player.PlayPosition;
                Host.Pump(200);
                // Over 200 ms while paused, the position must not move in the third decimal. The
                // next Pause shows that Pause toggles.
                Assert.Equal(paused, host.Player.PlayPosition, 3);

                host.Player.Pause();
                Assert.Equal(VideoPlayer.PLAYSTATE.PLAYING, host.Player.GetState());

                // Reset so that only an event raised by Stop counts.
                status = 0;
                host.Player.Stop();
                Assert.Equal(VideoPlayer.PLAYSTATE.STOPPED, host.Player.PlayState);
                Assert.Equal(0, host.Player.MediaLength);
                Assert.True(Host.WaitFor(() => status > 0, 1000));
            }
        }

        [Fact]
        public void PlayAtAPositionCanStartPausedAndWithoutAudio()
        {
            using (var host = new Host())
            {
                host.Player.AddPlaylist(Clips.Front);
                // The assertions show this starts item 0 at 1.5 s, paused, with no audio decoder
                // in the graph.
                host.Player.Play(0, 1.5, true, true);
                Assert.Equal(VideoPlayer.PLAYSTATE.PAUSED, host.Player.PlayState);
                Assert.Equal(1.5, host.Player.PlayPosition, 2);
                // 音声なしでは AAC のデコーダーを入れない
                Assert.Null(Host.Field(host.Renders[0], "aCodec"));

                // With only two arguments, playback runs and the audio decoder is present.
                host.Player.Play(0, 1.0);
                Assert.Equal(VideoPlayer.PLAYSTATE.PLAYING, host.Player.PlayState);
                Assert.NotNull(Host.Field(host.Renders[0], "aCodec"));
            }
        }
        #endregion
        #region 5. シーク
        [Fact]
        public void SeekIsClampedToTheClipLessTheMargin()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front);
                host.Player.Pause();
                // Paused first so the position cannot drift between setting and reading it. Here
                // 1.2 is kept, 99 is clamped to 3.0 - 0.05 = 2.95, and -5 is clamped to 0.
                host.Player.PlayPosition = 1.2;
                Assert.Equal(1.2, host.Player.PlayPosition, 3);
                host.Player.PlayPosition = 99;
                Assert.Equal(3.0 - 0.05, host.Player.PlayPosition, 2);
                host.Player.PlayPosition = -5;
                Assert.Equal(0, host.Player.PlayPosition, 3);
            }
        }
        #endregion
        #region 6. コマ送り・コマ戻し
        [Fact]
        public void StepsWithTheLavDecoderSeekOneFrameAndSnapToWholeSeconds()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front);
                host.Player.Fwd();
                Assert.Equal(VideoPlayer.PLAYSTATE.PAUSED, host.Player.GetState());
                host.Player.PlayPosition = 0.96;
                host.Player.Fwd();
                // 0.96 + 1/25 は 1 秒の 0.0001 以内なので 1 秒ちょうどになる
                Assert.Equal(1.0, host.Player.PlayPosition);
                host.Player.Fwd();
                // One frame at 25 fps is 0.04 s. So 1.0 steps forward to 1.04, and stepping back
                // gives exactly 1.0 and then 0.96.
                Assert.Equal(1.04, host.Player.PlayPosition, 4);
                host.Player.Bwd();
                Assert.Equal(1.0, host.Player.PlayPosition);
                host.Player.Bwd();
                Assert.Equal(0.96, host.Player.PlayPosition, 4);
            }
        }

        [Fact]
        public void StepsWithoutTheLavDecoderStepAFrameAndGoBackToTheWholeSecond()
        {
            // Hides LAV Video Decoder, so the renderer reports LavVideoEnabled as false and takes
            // the other step path.
            Environment.SetEnvironmentVariable("DSHOW_MISSING_FILTERS", "LAV Video Decoder");
            using (var host = new Host())
            {
                host.Play(Clips.Front);
                host.Player.Pause();
                host.Player.PlayPosition = 1.5;
                host.Player.Fwd();
                Assert.False(host.Renders[0].LavVideoEnabled);
                // 1.5 + 1/25 = 1.54.
                Assert.Equal(1.54, host.Player.PlayPosition, 4);
                // コマ送り中は消音
                Assert.Equal(-10000, host.AudioVolume(0));
                host.Player.Bwd();
                // Stepping back goes to the whole second: from 1.54 to 1.0, and from exactly 1.0
                // down to 0.0.
                Assert.Equal(1.0, host.Player.PlayPosition);
                host.Player.Bwd();
                Assert.Equal(0.0, host.Player.PlayPosition);
            }
        }
        #endregion
        #region 9. 速度 / 10. 音量
        [Fact]
        public void ARateTheGraphTakesRunsFasterWithSound()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front);
                host.Player.Rate = 2;
                double start = host.Player.PlayPosition;
                Host.Pump(500);
                // At rate 2, 500 ms should cover about 1 s, and more than 0.8 s is required. The
                // level -600 is the same one seen after the rate goes back to 1.
                Assert.True(host.Player.PlayPosition - start > 0.8);
                Assert.Equal(-600, host.AudioVolume(0));
            }
        }

        [Fact]
        public void ARefusedRateMovesPlaybackOnBySeekingAndMutesAbove4x()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front);
                host.Player.Rate = 8;
                // The player still reports 8 even though the graph did not take it.
                Assert.Equal(8, host.Player.Rate);
                Assert.Equal(-10000, host.AudioVolume(0));
                // 0.25 秒で 2 秒分進む（実際のグラフは等速）
                Assert.True(Host.WaitFor(() => host.Player.PlayPosition > 1.5, 600));

                host.Player.Rate = 1;
                Assert.Equal(-600, host.AudioVolume(0));
            }
        }

        [Fact]
        public void VolumeInPercentIsStoredInDecibels()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front);
                host.Player.Volume = 10;
                // 10% becomes -2000, which is 2000 × log10(10/100), and reads back as 10. The
                // value 150 is not applied, so 10 remains. 0% is stored as the minimum, -10000.
                Assert.Equal(10, host.Player.Volume, 6);
                Assert.Equal(-2000, host.AudioVolume(0));
                host.Player.Volume = 150;
                Assert.Equal(10, host.Player.Volume, 6);
                host.Player.Volume = 0;
                Assert.Equal(0, host.Player.Volume);
                Assert.Equal(-10000, host.AudioVolume(0));
            }
        }
        #endregion
        #region 17. 移動
        [Fact]
        public void MoveBeginPausesAPlayingPlayerAndMoveEndResumesIt()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front);
                // MoveBegin on a playing player pauses it and marks it Suspended. MoveEnd clears
                // the mark and resumes.
                host.Player.MoveBegin(host.Form);
                Assert.True(host.Player.Suspended);
                Assert.Equal(VideoPlayer.PLAYSTATE.PAUSED, host.Player.PlayState);
                host.Player.MoveEnd(host.Form);
                Assert.False(host.Player.Suspended);
                Assert.Equal(VideoPlayer.PLAYSTATE.PLAYING, host.Player.PlayState);

                host.Player.Pause();
                Assert.True(Host.WaitFor(() => host.Player.PlayState == VideoPlayer.PLAYSTATE.PAUSED));
                // When the user has already paused, MoveBegin does not mark the player Suspended.
                host.Player.MoveBegin(host.Form);
                Assert.False(host.Player.Suspended);
            }
        }
        #endregion
        #region 18. エラー
        [Fact]
        public void AMissingFileDoesNotPlayAndAMissingFileSourceRaisesTheError()
        {
            using (var host = new Host())
            {
                int errors = 0;
                host.Player.MediaErrorOccured += (s_, e_) => errors++;
                host.Player.AddPlaylist(System.IO.Path.Combine(Clips.Folder, "missing.mp4"));
                host.Player.Play();
                // A missing file leaves the player stopped without raising MediaErrorOccured.
                Assert.Equal(VideoPlayer.PLAYSTATE.STOPPED, host.Player.PlayState);
                Assert.Equal(0, errors);

                // With File Source (Async.) marked missing, playing an existing clip raises
                // exactly one error and leaves the player stopped.
                Environment.SetEnvironmentVariable("DSHOW_MISSING_FILTERS", "File Source (Async.)");
                host.Player.AddPlaylist(Clips.Front, true);
                host.Player.Play();
                Assert.Equal(1, errors);
                Assert.Equal(VideoPlayer.PLAYSTATE.STOPPED, host.Player.PlayState);
            }
        }
        #endregion
    }
}
