/*
 * Shows a 960×540 form whose panel hosts a VideoPlayer that logs to the console. It queues the
 * first argument as the front playlist and an optional second argument as playlist 1, then starts
 * playback once the form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DsPlayer
{
    /// <summary>
    /// ホストプログラムの役だけをする例: パネルに VideoPlayer を入れて前後のクリップを再生する
    /// </summary>
    public static class Example
    {
        [STAThread]
        public static void Main(string[] args_)
        {
            var form = new Form { Text = "DsPlayer", ClientSize = new Size(960, 540) };
            var panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);

            var player = new VideoPlayer(panel, LogWriter.OUTPUT_DEST.CONSOLE, Application.StartupPath);
            // 最初の引数が前方、2 つ目があれば後方（プレイリスト 1）
            player.AddPlaylist(args_[0]);
            // At least one argument is required: with none, args_[0] throws
            // IndexOutOfRangeException before the form appears.
            if (args_.Length > 1)
            {
                player.AddPlaylist(args_[1], false, 1);
            }
            player.DoubleClicked += (s_, e_) => player.FullScreen = true;

            form.Shown += (s_, e_) => player.Play();
            Application.Run(form);
        }
    }
}
