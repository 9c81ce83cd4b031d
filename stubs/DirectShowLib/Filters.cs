// Stand-in for the DirectShow filters that src/ builds its graphs from: the file source, the
// splitter, the decoders, the rotate filter and the video and audio renderers. It decodes nothing:
// the file's facts come from the MediaInfo stand-in, a captured frame from ffmpeg.
// See shared/STANDINS.md and README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MediaInfo;

namespace DirectShowLib
{
    #region フィルタ
    /// <summary>
    /// フィルタの共通部分。入力ピンの接続を上流へたどってファイルを知る
    /// </summary>
    public class Filter : IBaseFilter
    {
        internal const string SOURCE = "File Source (Async.)";
        internal const string SPLITTER = "GDCL Mpeg-4 Demultiplexor";
        internal const string ROTATE = "Image Effects (DsFilterJKC)";
        internal const string VIDEO_RENDERER = "Video Renderer";
        internal static readonly string[] InstalledNames =
        {
            SOURCE, SPLITTER, "LAV Video Decoder", "Microsoft DTV-DVD Video Decoder",
            "Microsoft DTV-DVD Audio Decoder", VIDEO_RENDERER, ROTATE
        };

        internal readonly string name;
        internal readonly List<Pin> pins = new List<Pin>();
        internal FilterGraph graph = null;
        internal string graphName = null;
        internal FilterState state = FilterState.Stopped;
        /// <summary>
        /// 左右反転フィルタか
        /// </summary>
        private bool mirrors = false;

        internal Filter(string name_, Guid? input_, Guid? output_)
        {
            name = name_;
            if (input_.HasValue) pins.Add(new Pin(this, PinDirection.Input, input_.Value));
            if (output_.HasValue) pins.Add(new Pin(this, PinDirection.Output, output_.Value));
        }

        /// <summary>
        /// インストール済みフィルタの名前からフィルタを作る
        /// </summary>
        internal static Filter Create(string name_)
        {
            switch (name_)
            {
                case SOURCE:
                    return new SourceFilter();
                case SPLITTER:
                    return new SplitterFilter();
                case VIDEO_RENDERER:
                    return new VideoRenderer();
                case ROTATE:
                    return new Filter(name_, MediaType.Video, MediaType.Video) { mirrors = true };
                case "Microsoft DTV-DVD Audio Decoder":
                    return new Filter(name_, MediaType.Audio, MediaType.Audio);
                default:
                    return new Filter(name_, MediaType.Video, MediaType.Video);
            }
        }

        /// <summary>
        /// 上流のフィルタ（入力ピンの接続先）
        /// </summary>
        internal Filter Upstream => pins.FirstOrDefault(p => p.direction == PinDirection.Input)?.connected?.owner;

        /// <summary>
        /// このフィルタに流れてくるファイル
        /// </summary>
        internal virtual Media Media => Upstream?.Media;

        /// <summary>
        /// 上流に反転フィルタがあるか
        /// </summary>
        internal bool Mirrored => mirrors || (Upstream?.Mirrored ?? false);

        internal virtual void OnInputConnected()
        {
        }

        internal virtual void OnStateChanged(FilterState from_)
        {
        }

        internal virtual void OnRemoved()
        {
        }

        #region IBaseFilter
        public int GetState(int msTimeout_, out FilterState state_)
        {
            state_ = state;
            return HResult.S_OK;
        }

        public int Stop()
        {
            state = FilterState.Stopped;
            return HResult.S_OK;
        }

        public int EnumPins(out IEnumPins enum_)
        {
            enum_ = new Enumerator(pins);
            return HResult.S_OK;
        }

        public int QueryFilterInfo(out FilterInfo info_)
        {
            info_ = new FilterInfo { achName = graphName ?? name };
            return HResult.S_OK;
        }

        public int GetClassID(out Guid classId_)
        {
            // These classes carry no Guid attribute, so this is a GUID generated by .NET, not the
            // CLSID that DirectShow filters report.
            classId_ = GetType().GUID;
            return HResult.S_OK;
        }
        #endregion
    }

    /// <summary>
    /// ピン。向きとメジャータイプを持つ
    /// </summary>
    internal class Pin : IPin
    {
        internal readonly Filter owner;
        internal readonly PinDirection direction;
        internal readonly Guid majorType;
        internal Pin connected = null;

        public Pin(Filter owner_, PinDirection direction_, Guid majorType_)
        {
            owner = owner_;
            direction = direction_;
            majorType = majorType_;
        }

        public int QueryDirection(out PinDirection direction_)
        {
            direction_ = direction;
            return HResult.S_OK;
        }

        public int ConnectedTo(out IPin pin_)
        {
            pin_ = connected;
            return connected != null ? HResult.S_OK : HResult.VFW_E_NOT_CONNECTED;
        }

        public int EnumMediaTypes(out IEnumMediaTypes enum_)
        {
            enum_ = new Enumerator(new[] { new AMMediaType { majorType = majorType } });
            return HResult.S_OK;
        }
    }

    /// <summary>
    /// ファイルソース。Load で MediaInfo からファイルの長さ・サイズ・フレームレート・音声の有無を読む
    /// </summary>
    internal class SourceFilter : Filter, IFileSourceFilter
    {
        private Media media = null;

        public SourceFilter() : base(SOURCE, null, MediaType.Stream)
        {
        }

        internal override Media Media => media;

        public int Load(string fileName_, AMMediaType mediaType_)
        {
            if (!File.Exists(fileName_)) return HResult.VFW_E_NOT_FOUND;
            media = Media.Open(fileName_);
            return media != null ? HResult.S_OK : HResult.E_FAIL;
        }
    }

    /// <summary>
    /// スプリッタ。読み込み済みのソースにつながると、映像、（あれば）音声の順に出力ピンを出す
    /// </summary>
    internal class SplitterFilter : Filter
    {
        public SplitterFilter() : base(SPLITTER, MediaType.Stream, null)
        {
        }

        internal override void OnInputConnected()
        {
            if (Media == null || pins.Count > 1) return;
            pins.Add(new Pin(this, PinDirection.Output, MediaType.Video));
            if (Media.HasAudio)
            {
                pins.Add(new Pin(this, PinDirection.Output, MediaType.Audio));
            }
        }
    }
    #endregion

    #region レンダラー
    /// <summary>
    /// ビデオレンダラー。ビデオウィンドウは実際の WinForms コントロールで、ファイル名を描く
    /// </summary>
    public class VideoRenderer : Filter, IBasicVideo, IVideoWindow
    {
        private VideoWindow window = null;
        private WindowStyle windowStyle;
        private WindowState windowState;
        private Rectangle sourceRect;
        private Rectangle destinationRect;

        public VideoRenderer() : base(VIDEO_RENDERER, MediaType.Video, null)
        {
        }

        internal VideoWindow Window => window ?? (window = new VideoWindow(this));

        internal override void OnStateChanged(FilterState from_)
        {
            // AutoShow: 停止状態から抜けるとウィンドウを表示する
            if (from_ == FilterState.Stopped && state != FilterState.Stopped)
            {
                Window.Visible = true;
            }
        }

        internal override void OnRemoved()
        {
            if (window != null)
            {
                window.Parent = null;
                window.Dispose();
                window = null;
            }
        }

        #region IBasicVideo
        public int get_AvgTimePerFrame(out double time_)
        {
            time_ = (Media != null && Media.FrameRate > 0) ? 1.0 / Media.FrameRate : 0;
            return Media != null ? HResult.S_OK : HResult.VFW_E_NOT_CONNECTED;
        }

        public int GetVideoSize(out int width_, out int height_)
        {
            width_ = Media?.Width ?? 0;
            height_ = Media?.Height ?? 0;
            return Media != null ? HResult.S_OK : HResult.VFW_E_NOT_CONNECTED;
        }

        /// <summary>
        /// 現在位置のフレームを packed DIB（BITMAPINFOHEADER 40 バイト、32 ビット、下から上の行）で返す。
        /// dibImage_ が IntPtr.Zero のときは必要なサイズだけを返す
        /// </summary>
        public int GetCurrentImage(ref int bufferSize_, IntPtr dibImage_)
        {
            var media = Media;
            if (media == null) return HResult.VFW_E_NOT_CONNECTED;
            int pixelSize = media.Width * media.Height * 4;
            if (dibImage_ == IntPtr.Zero)
            {
                bufferSize_ = 40 + pixelSize;
                return HResult.S_OK;
            }
            if (bufferSize_ < 40 + pixelSize) return HResult.E_INVALIDARG;

            byte[] pixels = media.GetFrame(graph?.Position ?? 0, Mirrored, pixelSize);
            if (pixels == null) return HResult.E_FAIL;

            var header = new byte[40];
            BitConverter.GetBytes(40).CopyTo(header, 0);
            BitConverter.GetBytes(media.Width).CopyTo(header, 4);
            BitConverter.GetBytes(media.Height).CopyTo(header, 8);
            BitConverter.GetBytes((short)1).CopyTo(header, 12);
            BitConverter.GetBytes((short)32).CopyTo(header, 14);
            BitConverter.GetBytes(pixelSize).CopyTo(header, 20);
            Marshal.Copy(header, 0, dibImage_, header.Length);
            Marshal.Copy(pixels, 0, dibImage_ + header.Length, pixelSize);
            return HResult.S_OK;
        }

        public int SetSourcePosition(int left_, int top_, int width_, int height_)
        {
            // In this stub the rectangle is only stored and has no effect on drawing, unlike
            // DirectShow, which crops the source video to it.
            sourceRect = new Rectangle(left_, top_, width_, height_);
            return HResult.S_OK;
        }

        public int SetDestinationPosition(int left_, int top_, int width_, int height_)
        {
            // In this stub the rectangle is only stored, unlike DirectShow, which scales the video
            // into it.
            destinationRect = new Rectangle(left_, top_, width_, height_);
            return HResult.S_OK;
        }
        #endregion

        #region IVideoWindow
        public int put_Owner(IntPtr owner_)
        {
            // In this stub the owner must be a WinForms control in this process, or the window
            // loses its parent. DirectShow accepts any window handle.
            Window.Parent = owner_ == IntPtr.Zero ? null : Control.FromHandle(owner_);
            return HResult.S_OK;
        }

        public int put_WindowStyle(WindowStyle style_)
        {
            // In this stub the style is stored but never applied to the window, unlike DirectShow,
            // which sets it on the video window.
            windowStyle = style_;
            return HResult.S_OK;
        }

        public int put_MessageDrain(IntPtr drain_)
        {
            Window.Drain = drain_ == IntPtr.Zero ? null : Control.FromHandle(drain_);
            return HResult.S_OK;
        }

        public int put_Visible(OABool visible_)
        {
            Window.Visible = visible_ != OABool.False;
            return HResult.S_OK;
        }

        public int put_WindowState(WindowState state_)
        {
            // In this stub the window is never minimized, unlike DirectShow, which applies the
            // state to the video window.
            windowState = state_;
            return HResult.S_OK;
        }

        public int SetWindowPosition(int left_, int top_, int width_, int height_)
        {
            Window.SetBounds(left_, top_, width_, height_);
            return HResult.S_OK;
        }
        #endregion
    }

    /// <summary>
    /// In this stub these renderer classes add nothing and all behave as the plain VideoRenderer
    /// under its name, unlike DirectShow, where each creates a different renderer.
    /// </summary>
    public class VideoRendererDefault : VideoRenderer
    {
    }

    public class VideoMixingRenderer : VideoRenderer
    {
    }

    public class VideoMixingRenderer9 : VideoRenderer
    {
    }

    /// <summary>
    /// 音声レンダラー。音量（1/100 dB、-10000..0）を保持する
    /// </summary>
    public class DSoundRender : Filter, IBasicAudio
    {
        private int volume = 0;

        public DSoundRender() : base("Default DirectSound Device", MediaType.Audio, null)
        {
        }

        public int put_Volume(int volume_)
        {
            if (volume_ < -10000 || volume_ > 0) return HResult.E_INVALIDARG;
            // In this stub the volume is only stored and no sound is played, unlike DirectShow,
            // which applies it to the audio output.
            volume = volume_;
            return HResult.S_OK;
        }
    }

    /// <summary>
    /// ビデオウィンドウ。ファイル名を描き、ダブルクリックをメッセージドレインへ送る
    /// </summary>
    internal class VideoWindow : Control
    {
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private static readonly MethodInfo wndProc =
            typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly VideoRenderer renderer;

        public VideoWindow(VideoRenderer renderer_)
        {
            renderer = renderer_;
            BackColor = Color.DarkSlateGray;
            ForeColor = Color.White;
            Visible = false;
        }

        public Control Drain { get; set; }

        /// <summary>
        /// target_ の WndProc にメッセージを届ける
        /// </summary>
        internal static void Send(Control target_, int msg_, IntPtr wParam_, IntPtr lParam_)
        {
            wndProc.Invoke(target_, new object[] { Message.Create(target_.Handle, msg_, wParam_, lParam_) });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var media = renderer.Media;
            if (media != null)
            {
                TextRenderer.DrawText(e.Graphics, Path.GetFileName(media.Path), Font, ClientRectangle, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // In this stub only left double-clicks reach the drain, unlike DirectShow, which
            // forwards keyboard and other mouse messages to it too.
            if (m.Msg == WM_LBUTTONDBLCLK && Drain != null)
            {
                Send(Drain, m.Msg, m.WParam, m.LParam);
            }
            base.WndProc(ref m);
        }
    }
    #endregion

    #region ファイル情報
    /// <summary>
    /// MediaInfo で読んだファイルの情報と、ffmpeg によるフレーム取得
    /// </summary>
    internal class Media
    {
        public string Path;
        public double Duration;
        public int Width;
        public int Height;
        public double FrameRate;
        public bool HasAudio;

        /// <summary>
        /// 映像のない、または読めないファイルは null
        /// </summary>
        public static Media Open(string path_)
        {
            using (var info = new MediaInfo.MediaInfo())
            {
                if (info.Open(path_) == 0) return null;
                double Number(StreamKind kind_, string parameter_)
                {
                    double value;
                    return double.TryParse(info.Get(kind_, 0, parameter_), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out value) ? value : 0;
                }
                var media = new Media
                {
                    Path = path_,
                    Duration = Number(StreamKind.General, "Duration") / 1000.0,
                    Width = (int)Number(StreamKind.Video, "Width"),
                    Height = (int)Number(StreamKind.Video, "Height"),
                    FrameRate = Number(StreamKind.Video, "FrameRate"),
                    HasAudio = info.Get(StreamKind.General, 0, "Audio_Format_List") != string.Empty,
                };
                info.Close();
                return (media.Width > 0 && media.Height > 0) ? media : null;
            }
        }

        /// <summary>
        /// position_ 秒のフレームを BGRA、下から上の行で取り出す。mirror_ なら左右反転する
        /// </summary>
        public byte[] GetFrame(double position_, bool mirror_, int size_)
        {
            var args = string.Format(CultureInfo.InvariantCulture,
                "-v error -ss {0:0.###} -i \"{1}\" -frames:v 1 -vf vflip{2} -f rawvideo -pix_fmt bgra -",
                position_, Path, mirror_ ? ",hflip" : string.Empty);
            var info = new ProcessStartInfo("ffmpeg", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            using (var p = Process.Start(info))
            using (var buffer = new MemoryStream())
            {
                p.StandardInput.Close();
                p.StandardOutput.BaseStream.CopyTo(buffer);
                p.WaitForExit();
                return buffer.Length >= size_ ? buffer.ToArray() : null;
            }
        }
    }
    #endregion
}
