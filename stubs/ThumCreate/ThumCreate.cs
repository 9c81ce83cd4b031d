// Stand-in for the external converter ThumCreate.exe that ImgDump starts with
// "source" "destination" position width height. It hands on to ffmpeg, which writes the frame at
// that position to the destination as a BMP. See shared/STANDINS.md and README.md.
using System.Diagnostics;

namespace DsPlayer
{
    /// <summary>
    /// 指定位置のフレームを BMP に書き出す
    /// </summary>
    public static class ThumCreate
    {
        public static int Main(string[] args_)
        {
            if (args_.Length < 5) return 1;
            // 幅と高さがどちらも 0 でないときだけ拡大縮小する
            string scale = (args_[3] != "0" && args_[4] != "0")
                ? string.Format("-vf scale={0}:{1} ", args_[3], args_[4]) : string.Empty;
            var info = new ProcessStartInfo("ffmpeg", string.Format(
                "-v error -y -ss {2} -i \"{0}\" -frames:v 1 {3}-c:v bmp -f image2 \"{1}\"",
                args_[0], args_[1], args_[2], scale))
            {
                UseShellExecute = false,
            };
            using (var p = Process.Start(info))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
