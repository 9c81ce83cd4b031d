/*
 * Tests of what the player shows and captures with a front and a rear video: where the rear inset
 * sits, how screen modes swap or hide the panels, flip, zoom cropping, still capture by the
 * renderer or by an external converter, renderer choice from a numeric code, and full screen.
 * Capture tests play Clips.Halves, whose frame is red on the left and blue on the right, so
 * mirroring and cropping show up as colour checks at fixed x positions. The full-screen test
 * drives real mouse and key input through xdotool, so it needs an X display.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DirectShowLib;
using Xunit;

namespace DsPlayer
{
    /// <summary>
    /// 11. Two screens / 12. Flip / 13. Zoom / 14. Renderer choice / 15. Full screen / 16. Capture
    /// </summary>
    public class ScreenTests
    {
        #region 11. 2 画面
        /// <summary>
        /// The 320x180 front fills the 640x360 panel at double size. The inset is a third of that
        /// area, 213x120. It sits 3 px in from the top right, giving x = 640 - 213 - 3 = 424.
        /// </summary>
        [Fact]
        public void TheRearInsetSitsAtTheTopRightOfTheLetterboxedArea()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front, Clips.Rear);
                Assert.Equal(new Size(320, 180), host.Player.VideoSize());
                Assert.Equal(new Rectangle(0, 0, 640, 360), host.Panels[0].Bounds);
                Assert.Equal(new Rectangle(424, 3, 213, 120), host.Panels[1].Bounds);
                Assert.True(host.Panels[1].Visible);
                Assert.Equal(new Rectangle(0, 0, 640, 360), host.VideoWindow(0).Bounds);
                // 240x180 を 213x120 に収める: 160x120 を左右中央に
                Assert.Equal(new Rectangle(26, 0, 160, 120), host.VideoWindow(1).Bounds);

                // At 800x360 the video is letterboxed at x = (800 - 640) / 2 = 80. The inset
                // follows the video's right edge: 80 + 640 - 3 - 213 = 504.
                host.Form.ClientSize = new Size(800, 360);
                Host.Pump(100);
                Assert.Equal(new Rectangle(80, 0, 640, 360), host.VideoWindow(0).Bounds);
                Assert.Equal(new Rectangle(504, 3, 213, 120), host.Panels[1].Bounds);
            }
        }

        [Fact]
        public void RearLedScreensSwapThePanelsAndShowTheFrontAloneWithoutARearFile()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front, Clips.Rear);
                // REAR_FRONT swaps the roles, so panel 1 becomes the main area and panel 0 the
                // inset.
                host.Player.PlayerScreen = VideoPlayer.PLAYERSCREEN.REAR_FRONT;
                Assert.Equal(new Rectangle(0, 0, 640, 360), host.Panels[1].Bounds);
                Assert.Equal(new Rectangle(424, 3, 213, 120), host.Panels[0].Bounds);
                Assert.True(host.Panels[0].Visible);

                // FRONT and REAR each keep only their own renderer and leave the other null.
                host.Player.PlayerScreen = VideoPlayer.PLAYERSCREEN.FRONT;
                Assert.NotNull(host.Renders[0]);
                Assert.Null(host.Renders[1]);
                Assert.False(host.Panels[1].Visible);

                host.Player.PlayerScreen = VideoPlayer.PLAYERSCREEN.REAR;
                Assert.Null(host.Renders[0]);
                Assert.Equal(Clips.Rear, host.Renders[1].FilePath);

                // With a single front file and no rear file, REAR_FRONT plays the front file
                // through renderer 1 at full size and hides panel 0.
                host.Player.AddPlaylist(Clips.Front, true);
                host.Player.PlayerScreen = VideoPlayer.PLAYERSCREEN.REAR_FRONT;
                host.Player.Play();
                Assert.Null(host.Renders[0]);
                Assert.Equal(Clips.Front, host.Renders[1].FilePath);
                Assert.False(host.Panels[0].Visible);
                Assert.Equal(new Rectangle(0, 0, 640, 360), host.VideoWindow(1).Bounds);
            }
        }
        #endregion
        #region 12. 反転 / 13. 拡大 / 16. キャプチャ
        /// <summary>
        /// Both helpers sample the middle row. Red needs R above 200 and B below 60, and blue the
        /// reverse.
        /// </summary>
        private static bool IsRed(Bitmap bmp_, int x_) => bmp_.GetPixel(x_, bmp_.Height / 2).R > 200 && bmp_.GetPixel(x_, bmp_.Height / 2).B < 60;
        private static bool IsBlue(Bitmap bmp_, int x_) => bmp_.GetPixel(x_, bmp_.Height / 2).B > 200 && bmp_.GetPixel(x_, bmp_.Height / 2).R < 60;

        [Fact]
        public void CaptureGivesTheRenderersFrameAsItIsOrCroppedLikeTheScreen()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Halves);
                var asIs = (Bitmap)host.Player.GetPictureAsIs();
                Assert.Equal(new Size(160, 90), asIs.Size);
                Assert.True(IsRed(asIs, 10) && IsBlue(asIs, 150));

                // Zoom 2 crops half of each side, 80x45. CenterRateX 0.25 centres the crop at x =
                // 40 of 160, so it covers x 0 to 80, all red.
                host.Player.Multi = 2;
                host.Player.CenterRateX = 0.25;
                var zoomed = (Bitmap)host.Player.GetPicture();
                Assert.Equal(new Size(80, 45), zoomed.Size);
                Assert.True(IsRed(zoomed, 5) && IsRed(zoomed, 75));
            }
        }

        [Fact]
        public void FlipInsertsTheRotateFilterAndMirrorsTheFrameAndTheCrop()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Halves);
                // Flipping the front sets the renderer's Reversed flag and adds the rotate filter,
                // so the captured frame comes back mirrored (blue on the left).
                host.Player.Reversed = VideoPlayer.REVERSESCREEN.FRONT;
                Assert.True(host.Renders[0].Reversed);
                Assert.NotNull(Host.Field(host.Renders[0], "rotate"));
                var flipped = (Bitmap)host.Player.GetPicture();
                Assert.True(IsBlue(flipped, 10) && IsRed(flipped, 150));

                // 拡大時の切り出しも反転するので、同じ左側（赤）の部分が映る
                host.Player.Multi = 2;
                host.Player.CenterRateX = 0.25;
                var zoomed = (Bitmap)host.Player.GetPicture();
                Assert.True(IsRed(zoomed, 5) && IsRed(zoomed, 75));

                // Switching the flip to REAR clears the front renderer's flag.
                host.Player.Reversed = VideoPlayer.REVERSESCREEN.REAR;
                Assert.False(host.Renders[0].Reversed);
            }
        }

        [Fact]
        public void TheExternalConverterIsTheProgramThatExtProgNames()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Halves);
                // ThumCreate.exe gives the same size and colours as the renderer's own frame.
                var converted = (Bitmap)host.Player.GetPictureAsIs("ThumCreate.exe");
                Assert.Equal(new Size(160, 90), converted.Size);
                Assert.True(IsRed(converted, 10) && IsBlue(converted, 150));

                // 別の場所のコンバーター: 32x18 に縮めて書く
                var script = Path.Combine(Clips.Folder, "small-converter.sh");
                // The script takes the source file, the output path and the seek time from its
                // first three arguments and writes a 32x18 bitmap. The distinct size shows that
                // this program was used.
                File.WriteAllText(script, "#!/bin/sh\nexec ffmpeg -v error -y -ss \"$3\" -i \"$1\" -frames:v 1 -vf scale=32:18 -c:v bmp -f image2 \"$2\"\n");
                // chmod makes the script executable so it can be started directly.
                Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
                Assert.Equal(new Size(32, 18), host.Player.GetPictureAsIs(script).Size);
                // 無いファイルならレンダラーの画像
                Assert.Equal(new Size(160, 90), host.Player.GetPictureAsIs("missing.exe").Size);
            }
        }

        [Fact]
        public void AFlippedCameraThroughTheConverterComesBackFlipped()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Halves);
                // With both sides flipped, the converter's output is mirrored too, matching the
                // screen.
                host.Player.Reversed = VideoPlayer.REVERSESCREEN.BOTH;
                var converted = (Bitmap)host.Player.GetPicture("ThumCreate.exe");
                Assert.True(IsBlue(converted, 10) && IsRed(converted, 150));
            }
        }
        #endregion
        #region 14. レンダラーの選択
        [Fact]
        public void TheRendererCodeUsesItsOnesDigitAndItsTensDigitWhenFlipped()
        {
            // Going by the test name, front code 42 uses ones digit 2 (VideoRendererDefault) and
            // rear code 3 gives VideoRenderer. Once flipped, the front takes tens digit 4
            // (VideoMixingRenderer).
            using (var host = new Host("", 42, 3))
            {
                host.Play(Clips.Front, Clips.Rear);
                Assert.IsType<VideoRendererDefault>(Host.Field(host.Renders[0], "vRender"));
                Assert.IsType<VideoRenderer>(Host.Field(host.Renders[1], "vRender"));

                host.Player.Reversed = VideoPlayer.REVERSESCREEN.FRONT;
                Assert.IsType<VideoMixingRenderer>(Host.Field(host.Renders[0], "vRender"));

                // Changing the front mode stops playback. The new renderer, tens digit 0
                // (VideoMixingRenderer9), appears only after the next Play.
                host.Player.VRenderModeFront = 0;
                Assert.Equal(VideoPlayer.PLAYSTATE.STOPPED, host.Player.PlayState);
                host.Player.Play();
                Assert.IsType<VideoMixingRenderer9>(Host.Field(host.Renders[0], "vRender"));
            }
        }
        #endregion
        #region 15. 全画面
        private static void Xdotool(string args_)
        {
            // Waiting for xdotool to exit ensures the input has been sent before the test goes on.
            Process.Start(new ProcessStartInfo("xdotool", args_) { UseShellExecute = false }).WaitForExit();
        }

        [Fact]
        public void ADoubleClickOnTheInsetChoosesItAndFullScreenLastsUntilAKey()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front, Clips.Rear);
                int clicks = 0;
                host.Player.DoubleClicked += (s_, e_) => clicks++;
                var inset = host.VideoWindow(1);
                var center = inset.PointToScreen(new Point(inset.Width / 2, inset.Height / 2));
                // A real double-click at the inset centre must raise DoubleClicked once, within
                // 2000 ms, and pick index 1 for full screen.
                Xdotool(string.Format("mousemove {0} {1} click --repeat 2 --delay 80 1", center.X, center.Y));
                Assert.True(Host.WaitFor(() => clicks == 1, 2000));
                Assert.Equal(1, Host.Field(host.Engine("dsnPlayer"), "fullScrnIndex"));

                // 全画面はモーダル。タイマーでウィンドウの移動を確かめてからキーを送る
                Form full = null;
                // Setting FullScreen blocks, so this tick runs inside that loop. It stops itself
                // to fire only once, records the form now hosting the inset, and sends a space to
                // end full screen.
                var timer = new Timer { Interval = 300 };
                timer.Tick += (s_, e_) =>
                {
                    timer.Stop();
                    full = inset.FindForm();
                    Xdotool("key space");
                };
                timer.Start();
                host.Player.FullScreen = true;
                // Afterwards the recorded form was a separate form the size of the primary screen,
                // and the inset is back in panel 1.
                Assert.NotSame(host.Form, full);
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, full.Size);
                Assert.False(host.Player.FullScreen);
                Assert.Same(host.Panels[1], inset.Parent);
            }
        }
        #endregion
    }
}
