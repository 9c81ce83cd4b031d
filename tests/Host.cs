/*
 * Makes the test clips with ffmpeg on first use and hosts a VideoPlayer in a shown form so tests
 * can drive it. Each clip is built only when its file is absent, so later tests and runs reuse it.
 * Host builds the form first and then the player on its panel. Its Dispose releases both and
 * clears DSHOW_MISSING_FILTERS, which tests set before creating a Host. WaitFor and Pump process
 * window messages while waiting, and Field reads the player's private state. Parallel runs are
 * off, so tests never share the temp folder, that variable or Console.Out at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DsPlayer
{
    /// <summary>
    /// テスト用のクリップ。初回に ffmpeg で一時フォルダーに作る
    /// </summary>
    public static class Clips
    {
        #region クリップ
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "dsplayer-tests");
        /// <summary>
        /// 前方: 320x180、25 fps、3 秒、AAC 音声あり
        /// </summary>
        public static string Front => Make("front.mp4", "-f lavfi -i testsrc=size=320x180:rate=25 -f lavfi -i sine -t 3 -c:a aac");
        /// <summary>
        /// 後方: 240x180、30 fps、2 秒、音声なし
        /// </summary>
        public static string Rear => Make("rear.mp4", "-f lavfi -i testsrc2=size=240x180:rate=30 -t 2");
        /// <summary>
        /// 左半分が赤、右半分が青。160x90、10 fps、2 秒
        /// </summary>
        public static string Halves => Make("halves.mp4",
            "-f lavfi -i color=red:size=80x90:rate=10 -f lavfi -i color=blue:size=80x90:rate=10 -filter_complex hstack -t 2");

        /// <summary>
        /// 前方クリップの別名のコピー（プレイリストの別の項目にする）
        /// </summary>
        public static string FrontCopy(int number_)
        {
            // Reading Front first makes front.mp4 if needed. An existing copy is kept, so each
            // number always gives the same file.
            var path = Path.Combine(Folder, string.Format("front{0}.mp4", number_));
            if (!File.Exists(path)) File.Copy(Front, path);
            return path;
        }

        private static string Make(string name_, string input_)
        {
            var path = Path.Combine(Folder, name_);
            // Any file already at the path is returned as it is, so ffmpeg runs once per name
            // until the folder is cleared.
            if (File.Exists(path)) return path;
            Directory.CreateDirectory(Folder);
            var info = new ProcessStartInfo("ffmpeg", string.Format(
                "-v error -y {0} -c:v libx264 -pix_fmt yuv420p \"{1}\"", input_, path))
            {
                UseShellExecute = false,
            };
            // Blocks until ffmpeg exits, so the encode has finished before the path is handed to a
            // player.
            using (var p = Process.Start(info))
            {
                p.WaitForExit();
            }
            return path;
        }
        #endregion
    }

    /// <summary>
    /// ホストプログラムの役: フォームのパネルに VideoPlayer を入れる
    /// </summary>
    public sealed class Host : IDisposable
    {
        #region 変数
        public readonly Form Form;
        public readonly Panel Panel;
        public readonly VideoPlayer Player;
        #endregion
        #region コンストラクタ・デストラクタ
        public Host(string filterPath_ = "", int vrenderFront_ = 0, int vrenderRear_ = 0)
        {
            Form = new Form { ClientSize = new Size(640, 360), StartPosition = FormStartPosition.Manual, Location = Point.Empty };
            Panel = new Panel { Dock = DockStyle.Fill };
            Form.Controls.Add(Panel);
            // Showing the form before building the player gives the panel a window handle. Pump
            // then lets the messages from creation run.
            Form.Show();
            Player = new VideoPlayer(Panel, LogWriter.OUTPUT_DEST.NONE, Clips.Folder, filterPath_, vrenderFront_, vrenderRear_);
            Pump(50);
        }

        public void Dispose()
        {
            Player.Dispose();
            Form.Dispose();
            // Cleared here so that a filter one test marks missing does not reach the next test's
            // Host.
            Environment.SetEnvironmentVariable("DSHOW_MISSING_FILTERS", null);
        }
        #endregion
        #region メソッド
        /// <summary>
        /// ms_ ミリ秒メッセージを処理する
        /// </summary>
        public static void Pump(int ms_)
        {
            WaitFor(() => false, ms_);
        }

        /// <summary>
        /// メッセージを処理しながら condition_ を待つ
        /// </summary>
        public static bool WaitFor(Func<bool> condition_, int ms_ = 5000)
        {
            // Runs DoEvents first so that player events reach this thread, then checks the
            // condition and sleeps about 5 ms. It returns true as soon as the condition holds, or
            // the result of one last check after the time runs out. Pump's condition is never
            // true, so it runs the full time.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms_)
            {
                Application.DoEvents();
                if (condition_()) return true;
                Thread.Sleep(5);
            }
            return condition_();
        }

        /// <summary>
        /// 前方（と後方）を入れて再生し、PLAYING を待つ
        /// </summary>
        public void Play(string front_, string rear_ = null)
        {
            Player.AddPlaylist(front_, true);
            if (rear_ != null) Player.AddPlaylist(rear_, false, 1);
            Player.Play();
            // Fails the test unless PLAYING is reached within WaitFor's default 5000 ms.
            Assert.True(WaitFor(() => Player.PlayState == VideoPlayer.PLAYSTATE.PLAYING));
        }

        /// <summary>
        /// DSNP の非公開フィールドを読む（レンダラーや音量の確認用）
        /// </summary>
        public object Engine(string field_)
        {
            var dsnp = Field(Player, "dsnPlayer");
            // Gives the dsnPlayer object itself when asked for it or when it is null. Otherwise it
            // reads the named field from that object.
            return (field_ == "dsnPlayer" || dsnp == null) ? dsnp : Field(dsnp, field_);
        }

        /// <summary>
        /// DSNP のレンダラー（0 前方パネル、1 後方パネル）
        /// </summary>
        public List<VideoPlayer.Render> Renders => (List<VideoPlayer.Render>)Engine("renders");

        /// <summary>
        /// VideoPlayer のパネル（0 前方、1 後方）
        /// </summary>
        public List<Panel> Panels => (List<Panel>)Field(Player, "panels");

        /// <summary>
        /// レンダラーの音声レンダラーに設定された音量（1/100 dB）
        /// </summary>
        public int AudioVolume(int index_) => (int)Field(Renders[index_].BasicAudio, "volume");

        /// <summary>
        /// パネルに置かれたビデオウィンドウ
        /// </summary>
        public Control VideoWindow(int index_) => Panels[index_].Controls.Cast<Control>().Single(c => c.Visible);

        public static object Field(object target_, string name_)
        {
            // Finds only non-public instance fields declared on the object's runtime type. An
            // unknown name makes GetField return null, so GetValue then throws
            // NullReferenceException.
            return target_.GetType().GetField(name_, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target_);
        }
        #endregion
    }
}
