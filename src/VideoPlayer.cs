/*
 * Plays video in a WinForms form that embeds itself in a host control. It uses DSNP (DirectShowLib
 * graphs with a front and a rear panel) when the DirectShowLib assembly is beside the executable,
 * and QTLP (one file through QuartzTypeLib) otherwise. VideoPlayer forwards each call to that back
 * end, re-raises its four events with itself as sender, and lays the two panels out as one screen
 * or as picture-in-picture. Each back end polls its graph on a 30 ms timer to report changes, act
 * on the repeat mode at end of file and emulate fast rates. Render builds each file's filter chain
 * inside a graph that DSNP shares between panels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using DirectShowLib;
using MediaInfo;

namespace DsPlayer
{
    /// <summary>
    /// Host-facing player. dllExist, fixed in the constructor, decides for every member whether
    /// dsnPlayer or qtlPlayer answers. Members that only DSNP supports return a fixed default, and
    /// ignore writes, while QTLP is in use.
    /// </summary>
    public class VideoPlayer : Form
    {
        /// <summary>
        /// Converted to and from DSNP.PLAYSTATE and QTLP.PLAYSTATE by casting the underlying value,
        /// so the three enums must keep their members in the same order. STOPPED, PAUSED and
        /// PLAYING are also the 0, 1 and 2 that the back ends cast from the DirectShow filter state
        /// (stopped, paused, running).
        /// </summary>
        public enum PLAYSTATE
        {
            STOPPED,
            PAUSED,
            PLAYING,
            UNLOAD,
        }

        /// <summary>
        /// Cast member by member to DSNP.REPEATMODE and QTLP.REPEATMODE in Repeat, so the order
        /// must match theirs. At the end of the last item, ALL and ONE stop, ALL_REPEAT starts
        /// again from item 0 and ONE_REPEAT replays the item. At the end of any other item, ALL and
        /// ALL_REPEAT go to the next item, ONE_REPEAT replays and ONE pauses.
        /// </summary>
        public enum REPEATMODE
        {
            ALL,
            ALL_REPEAT,
            ONE,
            ONE_REPEAT
        }
        /// <summary>
        /// Cast to DSNP.REVERSESCREEN. FRONT and REAR flip only the render whose Render.TARGET
        /// matches, BOTH flips every render and OFF flips none. QTLP never flips, so Reversed reads
        /// OFF there.
        /// </summary>
        public enum REVERSESCREEN
        {
            OFF,
            FRONT,
            REAR,
            BOTH
        }
        /// <summary>
        /// Cast to DSNP.PLAYERSCREEN. FRONT_REAR shows panels[0] at full size with panels[1] inset,
        /// and REAR_FRONT does the reverse. FRONT and REAR show only panels[0] or only panels[1].
        /// SetDrawPosition and DSNP.Play both branch on this value.
        /// </summary>
        public enum PLAYERSCREEN
        {
            FRONT_REAR,
            REAR_FRONT,
            FRONT,
            REAR
        }
        /// <summary>
        /// Members after WM_APP number on from it, so WM_GRAPHNOTIFY is 0x8001 and WM_STATUSCHANGE
        /// is 0x8004, the same values as the WM enums nested in DSNP and QTLP. This class itself
        /// sends only WM_SETREDRAW and WM_LBUTTONDBLCLK.
        /// </summary>
        public enum WM : uint
        {
            WM_SETREDRAW = 0x000B,
            WM_LBUTTONDOWN = 0x0201,
            WM_LBUTTONUP = 0x0202,
            WM_LBUTTONDBLCLK = 0x0203,
            WM_APP = 0x8000,
            WM_GRAPHNOTIFY,
            WM_MEDIASTOP,
            WM_MEDIACHANGE,
            WM_STATUSCHANGE,
        }

        #region 変数・プロパティ
        /// <summary>
        /// Host control passed to the constructor. This form is added to its Controls, and
        /// SetDrawPosition sizes the panels from its Width and Height on every call.
        /// </summary>
        private Control playerPanel=null;
        /// <summary>
        /// Always two panels: index 0 for the front file and index 1 for the rear one, matching the
        /// slots of DSNP's renders and playList columns. Under QTLP only panels[0] is added to the
        /// form and drawn into.
        /// </summary>
        private List<System.Windows.Forms.Panel> panels=null;
        /// <summary>
        /// The constructor sets exactly one of qtlPlayer and dsnPlayer, chosen by dllExist. Free
        /// sets both to null.
        /// </summary>
        private QTLP qtlPlayer = null;
        private DSNP dsnPlayer = null;

        /// <summary>
        /// True when the assembly named by dllname was in the startup folder at construction. It is
        /// not checked again afterwards, so the back end never changes for the life of the object.
        /// </summary>
        private bool dllExist=false;

        private readonly string dllname = "DirectShowLib-2005.dll";
        /// <summary>
        /// Static, so every VideoPlayer and every nested class writes to the same LogWriter. Each
        /// new VideoPlayer replaces it with its own.
        /// </summary>
        private static LogWriter log = null;
        public static LogWriter Log { get { return log; } set { log = value; } }

        /// <summary>
        /// Set by the Suspended setter. Clearing Suspended resumes playback only when this was
        /// true, so writing false while nothing is suspended does nothing.
        /// </summary>
        private bool suspended = false;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Used by MoveEnd to send WM_SETREDRAW and by WndProc to pass a double-click on to the
        /// parent window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hwnd, int msg, int wParam, int lParam);
        #endregion
        #region イベント
        /// <summary>
        /// Each event is raised from the handler of the back-end event of the same name, with this
        /// VideoPlayer as sender and the back end's EventArgs passed through unchanged.
        /// </summary>
        public event EventHandler MediaChanged = null;
        public event EventHandler StatusChanged = null;
        public event EventHandler MediaErrorOccured = null;
        public event EventHandler DoubleClicked = null;
        #endregion
        #region プロパティ
        /// <summary>
        /// マルチスクリーンをサポートしているかどうか
        /// </summary>
        public bool SupportMultiScreen
        {
            // False under QTLP. Under DSNP the value is fixed in DSNP's constructor by a probe
            // Render, and is true when both the splitter filter and the video decoder filter
            // loaded.
            get
            {
                if (!dllExist)
                {
                    return false;
                }
                else
                {
                    return dsnPlayer.SupportMultiScreen;
                }
            }
        }
        // 上下左右反転をサポートしているかどうか
        public bool SupportFlip => !dllExist ? false : dsnPlayer.SupportFlip;
        /// <summary>
        /// Playerのサイズ
        /// </summary>
        public Size Size
        {
            // Hides Form.Size: it reads and writes the size of the back-end form, not of this
            // VideoPlayer. The constructor's this.Size assignment also goes through here.
            get { return !dllExist ? qtlPlayer.Size : dsnPlayer.Size; }
            set
            {
                if (dllExist) dsnPlayer.Size = value;
                else qtlPlayer.Size = value;
            }
        }
        /// <summary>
        /// Playerの開始位置
        /// </summary>
        public Point Location
        {
            // Like Size, this hides Form.Location and moves the back-end form within this one.
            get { return !dllExist ? qtlPlayer.Location : dsnPlayer.Location; }

            set
            {
                if (dllExist) dsnPlayer.Location = value;
                else qtlPlayer.Location = value;
            }
        }
        /// <summary>
        /// 再生中の動画の長さを取得
        /// </summary>
        public double MediaLength => !dllExist ? qtlPlayer.MediaLength : dsnPlayer.MediaLength;
        /// <summary>
        /// 再生位置を取得または設定
        /// </summary>
        public double PlayPosition
        {
            // Seconds from the start of the file. Both back ends clamp a write to the range 0
            // through MediaLength minus 0.05, ignore writes while no graph is loaded, and read 0
            // then.
            get { return !dllExist ? qtlPlayer.PlayPosition : dsnPlayer.PlayPosition; }

            set
            {
                if (dllExist) dsnPlayer.PlayPosition = value;
                else qtlPlayer.PlayPosition = value;
            }
        }
        /// <summary>
        /// 再生速度
        /// </summary>
        public double Rate
        {
            // Requested playback rate, where 1.0 is normal speed. A back end keeps the requested
            // value even when its graph refuses it, and then advances the position by seeking on
            // its timer instead.
            get { return !dllExist ? qtlPlayer.Rate : dsnPlayer.Rate; }
            set
            {
                if (dllExist) dsnPlayer.Rate = value;
                else qtlPlayer.Rate = value;
            }
        }
        /// <summary>
        /// 音量（100/0 の割合で指定）
        /// </summary>
        public double Volume
        {
            // Percentage from 0 to 100. The back ends store it in decibels as
            // 20·log10(percent/100), so 50 becomes about −6.02 dB. Values outside 0–100 are
            // ignored.
            get { return !dllExist ? qtlPlayer.Volume : dsnPlayer.Volume; }

            set
            {
                if (dllExist) { dsnPlayer.Volume = value; }
                else qtlPlayer.Volume = value;
            }
        }
        /// <summary>
        /// 現在のインデックス
        /// </summary>
        public int CurrentIndex => !dllExist ? qtlPlayer.CurrentIndex : dsnPlayer.CurrentIndex;
        /// <summary>
        /// プレイリストの数
        /// </summary>
        public int Count => !dllExist ? qtlPlayer.Count : dsnPlayer.Count;
        /// <summary>
        /// マルチスクリーン描画時の中心位置（左右）
        /// </summary>
        public double CenterRateX
        {
            // Horizontal centre of the zoomed part of the frame, as a fraction of the frame width;
            // 0.5 is the middle. Nothing is redrawn until the next SetDrawPosition.
            get { return !dllExist ? qtlPlayer.CenterRateX : dsnPlayer.CenterRateX; }

            set
            {
                if (dllExist) dsnPlayer.CenterRateX = value;
                else qtlPlayer.CenterRateX = value;
            }
        }
        /// <summary>
        /// マルチスクリーン描画時の中心位置（上下）
        /// </summary>
        public double CenterRateY
        {
            get { return !dllExist ? qtlPlayer.CenterRateY : dsnPlayer.CenterRateY; }

            set
            {
                if (dllExist) dsnPlayer.CenterRateY = value;
                else qtlPlayer.CenterRateY = value;
            }
        }
        /// <summary>
        /// マルチスクリーンの倍率
        /// </summary>
        public int Multi
        {
            // Zoom divisor: the visible source area is the frame size divided by Multi, so 2 shows
            // half the width and half the height, stretched to the panel. It takes effect at the
            // next SetDrawPosition.
            get { return !dllExist ? qtlPlayer.Multi : dsnPlayer.Multi; }

            set
            {
                if (dllExist) dsnPlayer.Multi = value;
                else qtlPlayer.Multi = value;
            }
        }
        public PLAYERSCREEN PlayerScreen
        {
            // QTLP has a single panel, so the getter reports FRONT and SetDrawPosition then takes
            // its single-screen branch.
            get => dllExist ? (PLAYERSCREEN)dsnPlayer.PlayerScreen : PLAYERSCREEN.FRONT;
            set
            {
                if (dllExist)
                {
                    // Both panels are hidden and lose their borders before DSNP rebuilds its
                    // graph, so nothing from the old layout shows meanwhile. SetDrawPosition then
                    // shows the panels that the new mode uses.
                    foreach (var panel in panels)
                    {
                        if (panel != null)
                        {
                            panel.Visible = false;
                            panel.BorderStyle = BorderStyle.None;
                        }
                    }
                    // DSNP's setter changes which renders are enabled and, while a file is paused
                    // or playing, reloads it at the current position.
                    dsnPlayer.PlayerScreen = (DSNP.PLAYERSCREEN)value;
                    SetDrawPosition();
                }

            }
        }
        public REVERSESCREEN Reversed
        {
            // QTLP has no flip, so the getter reports OFF and the setter does nothing there.
            get => dllExist ? (REVERSESCREEN)dsnPlayer.Reversed : REVERSESCREEN.OFF;
            set
            {
                if (dllExist)
                {
                    foreach (var panel in panels)
                    {
                        if (panel != null)
                        {
                            panel.Visible = false;
                            panel.BorderStyle = BorderStyle.None;
                        }
                    }
                    // DSNP reloads the current file at its position when it is paused or playing,
                    // because the flip filter can only be inserted while a graph is being built.
                    dsnPlayer.Reversed = (DSNP.REVERSESCREEN)value;
                    SetDrawPosition();
                }

            }
        }
        /// <summary>
        /// プレイリストを構成するファイルパス
        /// </summary>
        public List<string> FilePath
        {
            // QTLP plays one file only. A second, empty entry is added so that code reading
            // FilePath[1], such as SetDrawPosition, finds an element at that index.
            get => !dllExist ? 
                new List<string> { qtlPlayer.FilePath ,string.Empty} : dsnPlayer.FilePath;
        }
        public PLAYSTATE PlayState
        {
            get
            {
                // Reads the state cached by the back end. GetState instead queries the graph and
                // refreshes that cache.
                return !dllExist ? (PLAYSTATE)qtlPlayer.PlayState
                    : (PLAYSTATE)dsnPlayer.PlayState;
            }
        }
        /// <summary>
        /// True when either this form or the back-end form has the focus.
        /// </summary>
        public bool IsFocused => !dllExist ? (qtlPlayer.Focused || Focused)
            : (dsnPlayer.Focused || Focused);

        public bool FullScreen
        {
            get
            {
                return !dllExist ? qtlPlayer.FullScreen : dsnPlayer.FullScreen;
            }
            set
            {
                //再生状態問わず、全画面設定OFFはOKにする
                // falseの場合（フルスクリーンから復帰する場合）はPlayerStateNoneでしか来ない
                // そのため、常にfullScreenに代入することで、PlayStateを判定できなくなるため
                if(value)
                {
                    // Entering full screen needs a loaded file that is paused or playing. When the
                    // file is stopped or nothing is loaded, the request is dropped.
                    if (PlayState == PLAYSTATE.STOPPED) return;
                    if (PlayState == PLAYSTATE.UNLOAD) return;
                }
                

                // Both back ends open their full-screen window with ShowDialog, so setting true
                // returns only after a key press or click closes that window.
                if (dllExist)
                {
                    dsnPlayer.FullScreen = value;
                }
                else
                {
                    qtlPlayer.FullScreen = value;
                }
            }
        }
        public REPEATMODE Repeat
        {
            // Cast back from the back end's own enum; see REPEATMODE for how each value behaves.
            get => !dllExist
                ? (REPEATMODE)qtlPlayer.Repeat
                : (REPEATMODE)dsnPlayer.Repeat;
            set
            {
                if (dllExist)
                {
                    dsnPlayer.Repeat = (DSNP.REPEATMODE)value;
                }
                else
                {
                    qtlPlayer.Repeat = (QTLP.REPEATMODE)value;
                }
            }
        }
        /// <summary>
        /// VRendererの種類を取得/設定
        /// 値の意味 0 VMR9 1 直接指定 2 標準 3 Legacy 4 VMR7（反転時は十の位）
        /// </summary>
        public int VRenderModeFront
        {
            // Each decimal digit is a renderer choice that Render.Load reads when it builds a
            // graph. With 21, choice 1 is used for an unflipped image and choice 2 when the flip
            // filter is in the chain. Under QTLP this reads 0 and writes are dropped.
            get => dllExist ? dsnPlayer.VRenderModeFront : 0;
            // DSNP stops playback on a write, so the new value takes effect from the next Play.
            set { if (dllExist) dsnPlayer.VRenderModeFront = value; }
        }
        /// <summary>
        /// VRendererの種類を取得/設定
        /// 値の意味 0 VMR9 1 直接指定 2 標準 3 Legacy 4 VMR7（反転時は十の位）
        /// </summary>
        public int VRenderModeRear
        {
            get => dllExist ? dsnPlayer.VRenderModeRear : 0;
            set { if (dllExist) dsnPlayer.VRenderModeRear = value; }
        }
        /// <summary>
        /// ビデオ再生の中断（すぐに再開する用途を想定、長いと動画が進行してしまう）
        /// </summary>
        public bool Suspended
        {
            get { return suspended; }
            set
            {
                // Suspending pauses only a playing file and waits up to 1 s for PAUSED. The flag
                // is set even when nothing was playing.
                if (value)
                {
                    if (dllExist)
                    {
                        if (dsnPlayer.PlayState == DSNP.PLAYSTATE.PLAYING)
                        {
                            dsnPlayer.Pause();
                            dsnPlayer.WaitState(DSNP.PLAYSTATE.PAUSED, 1000);
                        }
                    }
                    else
                    {
                        if (qtlPlayer.PlayState == QTLP.PLAYSTATE.PLAYING)
                        {
                            qtlPlayer.Pause();
                            qtlPlayer.WaitState(QTLP.PLAYSTATE.PAUSED, 1000);
                        }
                    }
                }
                else
                {
                    if (dllExist)
                    {
                        // Resuming calls Play only when an earlier write set suspended, and then
                        // waits up to 5 s for PLAYING.
                        if (suspended)
                        {
                            dsnPlayer.Play();
                            dsnPlayer.WaitState(DSNP.PLAYSTATE.PLAYING, 5 * 1000);
                        }
                    }
                    else
                    {
                        if (suspended)
                        {
                            qtlPlayer.Play();
                            qtlPlayer.WaitState(QTLP.PLAYSTATE.PLAYING, 5 * 1000);
                        }
                    }

                }
                // Stored after the branches above, so the resume branch still sees the previous
                // value.
                suspended = value;
            }
        }
        #endregion
        #region コンストラクタ
        /// <summary>
        /// Creates the shared log, picks the back end, creates its panels and embeds this form in
        /// control. filterPath_ and the two render modes are used only by DSNP.
        /// </summary>
        public VideoPlayer(Control control, LogWriter.OUTPUT_DEST DebugOut, string FilesPath,string filterPath_="",
            int vrenderFront_=0,int vrenderRear_=0)
        {
            // The log is built first because every step after this writes to it.
            VideoPlayer.log = new LogWriter(DebugOut, FilesPath);

            InitializeComponent();
            this.BackColor = System.Drawing.Color.Black;

            this.playerPanel = control;

            // Application.StartupPath is the executable's folder, so the assembly is looked for
            // there and nowhere else.
            dllExist = File.Exists(Path.Combine(Application.StartupPath, dllname));

            // Both panels are created even for QTLP, so panels[1] exists when SetDrawPosition or
            // PlayerScreen reaches it.
            panels = new List<System.Windows.Forms.Panel> { new Panel(), new Panel() };

            if (dllExist)
            {
                Log.Write("VideoPlayer :  [DirectShow.net] player 選択");

                // The panels are neither anchored nor docked, because SetDrawPosition sets each
                // panel's location and size itself.
                for (int i = 0; i < panels.Count; i++)
                {
                    panels[i].Anchor = System.Windows.Forms.AnchorStyles.None;
                    panels[i].Dock = System.Windows.Forms.DockStyle.None;
                    this.Controls.Add(panels[i]);
                }

                // DSNP receives the panel list and keeps each panel at the same index as its
                // render and its playlist column.
                dsnPlayer = new DSNP(panels,filterPath_,vrenderFront_,vrenderRear_);
                dsnPlayer.MediaChanged += new EventHandler(PlayerMediaChanged);
                dsnPlayer.StatusChanged += new EventHandler(PlayerStatusChanged);
                dsnPlayer.MediaErrorOccured += new EventHandler(PlayerMediaErrorOccured);
                dsnPlayer.DoubleClicked += new EventHandler(PlayerDoubleClicked);
            }
            else
            {
                Log.Write("VideoPlayer :  [QuartzTypeLib] player 選択");
                panels[0].Anchor = System.Windows.Forms.AnchorStyles.None;
                panels[0].Dock = System.Windows.Forms.DockStyle.None;
                this.Controls.Add(panels[0]);
                // QTLP is given only panels[0] and adds its own form into that panel.
                qtlPlayer = new QTLP(panels[0]);
                qtlPlayer.MediaChanged += new EventHandler(PlayerMediaChanged);
                qtlPlayer.StatusChanged += new EventHandler(PlayerStatusChanged);
                qtlPlayer.MediaErrorOccured += new EventHandler(PlayerMediaErrorOccured);
                qtlPlayer.DoubleClicked += new EventHandler(PlayerDoubleClicked);
            }


            // A form must be non-top-level before it can be placed inside another control's
            // Controls.
            this.TopLevel = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.playerPanel.Controls.Add(this);
            // Size here is the hiding property above, so this sizes the back-end form. The Dock
            // set on the next line sizes this form to fill the host.
            this.Size = this.playerPanel.Size;
            this.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Show();

            VideoPlayer.Log.Write("VideoPlayer :  Constructor 完了" + Environment.NewLine);
        }
        #endregion
        #region デストラクタ
        /// <summary>
        /// Free runs before base.Dispose, so the back ends release their graphs and timers while
        /// this form still exists. Free also runs when disposing is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            VideoPlayer.Log.Write("VideoPlayer Dispose");
            Free();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
        #region ビデオ描画・保存メソッド
        #region VideoPlayerメソッド
        /// <summary>
        /// 占有ファイルの開放
        /// </summary>
        public void Free()
        {
            // Each field is set to null after its Dispose, so a second call, such as the one
            // Dispose makes after an explicit Free, skips it.
            VideoPlayer.Log.Write("VideoPlayer Free() called.");
            if (dsnPlayer != null)
            {
                dsnPlayer.Dispose();
                dsnPlayer = null;
            }

            if (qtlPlayer != null)
            {
                qtlPlayer.Dispose();
                qtlPlayer = null;
            }
        }
        /// <summary>
        /// 親フォームの描画開始
        /// </summary>
        /// <param name="parent_"></param>
        public void MoveBegin(Form parent_)
        {
            // Meant to pair with MoveEnd around a move of parent_. Only a playing file is
            // suspended, so MoveEnd later resumes only what was playing here.
            Log.Write("VideoPlayer MoveBegin : Location X:{0} Y:{1}", parent_.Location.X, parent_.Location.Y);
            if (this.PlayState == PLAYSTATE.PLAYING)
            {
                VideoPlayer.Log.Write("Player Ssuspended");
                Suspended = true;
            }
        }
        /// <summary>
        /// 親フォームの描画リスタート
        /// </summary>
        /// <param name="parent_"></param>
        public void MoveEnd(Form parent_)
        {
            VideoPlayer.Log.Write("VideoPlayer MoveEnd : Location X:{0} Y:{1}", parent_.Location.X, parent_.Location.Y);
            if (Suspended)
            {
                VideoPlayer.Log.Write("Player restarted");
                // WM_SETREDRAW with 0 stops parent_ repainting while playback restarts, and the
                // call with 1 allows it again. Refresh then repaints once, and SetDrawPosition
                // places the video again.
                SendMessage(parent_.Handle, (int)WM.WM_SETREDRAW, 0, 0);
                Suspended = false;
                SendMessage(parent_.Handle, (int)WM.WM_SETREDRAW, 1, 0);
                parent_.Refresh();
                SetDrawPosition();
            }
        }
        /// <summary>
        /// 描画位置の調整
        /// </summary>
        public void SetDrawPosition()
        {
            // r is the host's client area; both panels are placed within it, starting at its
            // top-left corner.
            Rectangle r = new Rectangle(0, 0, playerPanel.Width, playerPanel.Height);
            playerPanel.BackColor = System.Drawing.Color.Black;

            // Scale of the inset panel relative to the 16:9 video area: one third of its width and
            // one third of its height.
            double s = 1.0 / 3;

            Panel panelMain = null;
            Panel panelSub = null;
            bool bVisibleSub = false;
            bool bPictureInPicture = false;

            // Chooses the main panel and the inset panel. Only the picture-in-picture modes can
            // show the inset; FRONT and REAR leave bVisibleSub false.
            switch (PlayerScreen)
            {
                case PLAYERSCREEN.FRONT_REAR:
                    panelMain = panels[0];
                    panelSub = panels[1];
                    // In FRONT_REAR the inset shows the rear file, so it needs a non-empty rear
                    // path for the current item.
                    bVisibleSub = 2 <= FilePath.Count && !string.IsNullOrEmpty(FilePath[1]);
                    bPictureInPicture = true;
                    break;
                case PLAYERSCREEN.REAR_FRONT:
                    panelMain = panels[1];
                    panelSub = panels[0];
                    // REAR_FRONT needs both paths. With no rear file, DSNP.Play draws the front
                    // file into the rear, main panel, which would leave nothing for the inset to
                    // show.
                    bVisibleSub = 2 <= FilePath.Count && !(string.IsNullOrEmpty(FilePath[0]) || string.IsNullOrEmpty(FilePath[1]));
                    bPictureInPicture = true;
                    break;
                case PLAYERSCREEN.FRONT:
                    panelMain = panels[0];
                    panelSub = panels[1];
                    break;
                case PLAYERSCREEN.REAR:
                    panelMain = panels[1];
                    panelSub = panels[0];
                    break;
            }

            // Worked example for a 1280×800 host: the main panel fills 1280×800, the 16:9 area is
            // 1280×720, and the inset is 426×240 at (851, 43). That is the top-right corner of the
            // video area, moved 3 px left and 3 px down.
            if (bPictureInPicture)
            {
                // Pixel offset from that corner: the negative x moves the inset left and the
                // positive y moves it down.
                var offset_rate = new Size(-3, 3);

                panelMain.Location = Point.Empty;
                panelMain.Size = r.Size;

                // Size of the largest 16:9 area that fits the main panel. For 1280×800, 800·16/9
                // is 1422 and 1280·9/16 is 720, giving 1280×720. Integer division drops the
                // fractions.
                var iWidth = Math.Min(panelMain.Width, panelMain.Height * 16 / 9);
                var iHeight = Math.Min(panelMain.Height, panelMain.Width * 9 / 16);

                // BringToFront puts the inset first in its parent's z-order. This also makes
                // DSNP's double-click handler choose the inset where the two panels overlap.
                panelSub.BringToFront();
                panelSub.Size = new Size((int)(iWidth * s), (int)(iHeight * s));
                panelSub.Location = new Point((r.Width + iWidth) / 2 - panelSub.Width + offset_rate.Width,
                    (r.Height - iHeight) / 2 + offset_rate.Height);
                // With nothing loaded or playback stopped, the inset is hidden and has no border.
                // Otherwise its visibility follows bVisibleSub and it gets a single-line border.
                switch (PlayState)
                {
                    case PLAYSTATE.STOPPED:
                    case PLAYSTATE.UNLOAD:
                        panelSub.Visible = false;
                        panelSub.BorderStyle = BorderStyle.None;
                        break;
                    default:
                        panelSub.Visible = bVisibleSub;
                        panelSub.BorderStyle = BorderStyle.FixedSingle;
                        break;
                }

                panelMain.BorderStyle = BorderStyle.None;
                panelMain.Visible = true;
            }
            else if (panelMain != null)
            {
                //単画面表示
                panelMain.BorderStyle = BorderStyle.None;
                // Single screen: the main panel fills the host, and the other panel, if any, is
                // collapsed to zero size and hidden.
                panelMain.Location = Point.Empty;
                panelMain.Size = r.Size;
                if (panelSub != null)
                {
                    panelSub.Size = Size.Empty;
                    panelSub.Visible = false;
                }
                panelMain.Visible = true;
            }


            // The back end places its video windows after the panels are laid out, because it
            // reads the panel sizes just set.
            if (!dllExist)
            {
                qtlPlayer.SetDrawPosition();
            }
            else
            {
                dsnPlayer.SetDrawPosition();
            }
        }
        /// <summary>
        /// おのおのメディアに適した VideoSize を取得する
        /// </summary>
        public Size VideoSize()
        {
            // DSNP answers for renders[0] only. The result is Size.Empty while only the rear panel
            // holds a file, and also whenever the file is stopped or nothing is loaded.
            if (!dllExist)
            {
                return qtlPlayer.VideoSize();
            }
            else
            {
                return dsnPlayer.VideoSize();
            }
        }
        /// <summary>
        /// キャプチャの取得
        /// </summary>
        /// <param name="extProg">外部プログラムを利用して取得する場合はプログラムへのpathを入力</param>
        /// <returns>キャプチャされた画像</returns>
        public System.Drawing.Image GetPicture(string extProg = "")
        {
            // QTLP ignores extProg and always uses its own converter program. DSNP uses extProg
            // when that file exists, and otherwise reads the renderer's current frame.
            if (!dllExist)
            {
                return qtlPlayer.GetPicture();
            }
            else
            {
                return dsnPlayer.GetPicture(extProg);
            }
        }
        /// <summary>
        /// Like GetPicture but without cropping to the zoomed area. QTLP always returns null here.
        /// </summary>
        public System.Drawing.Image GetPictureAsIs(string extProg = "")
        {
            if (!dllExist)
            {
                return null;
            }
            else
            {
                return dsnPlayer.GetPictureAsIs(extProg);
            }
        }
        #endregion
        #region DSPlayerメソッド
        /// <summary>
        /// 再生・（終了後）再生開始位置に戻る
        /// </summary>
        /// <remarks>ただし、終了した「動画」に対する「Play」命令は、
        /// 操作上ユーザーに期待される「再生方向の操作」に一致する</remarks>
        public void Play()
        {
            // Resumes or starts playback, then lays out the panels again, because the inset's
            // visibility depends on the new state.
            if (!dllExist)
            {
                qtlPlayer.Play();
            }
            else
            {
                dsnPlayer.Play();
            }
            SetDrawPosition();
        }
        /// <summary>
        /// 一時停止
        /// </summary>
        public void Pause()
        {
            if (!dllExist)
            {
                qtlPlayer.Pause();

            }
            else
            {
                dsnPlayer.Pause();
            }
            SetDrawPosition();
        }
        /// <summary>
        /// 指定インデックスの指定位置から再生
        /// </summary>
        /// <param name="index">プレイリストのインデックス</param>
        /// <param name="pos">再生開始位置</param>
        public void Play(int index, double pos = 0, bool pauseStart_=false, bool noAudio_ = false)
        {
            // Starts item index at pos seconds. pauseStart_ loads the item paused at that
            // position, and noAudio_ leaves the audio decoder out of the graph.
            if (!dllExist)
            {
                qtlPlayer.Play(index, pos,pauseStart_,noAudio_);
            }
            else
            {
                dsnPlayer.Play(index, pos, pauseStart_, noAudio_);
            }
            SetDrawPosition();
        }
        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            if (!dllExist)
            {
                qtlPlayer.Stop();
            }
            else
            {
                dsnPlayer.Stop();
            }
            SetDrawPosition();
        }
        /// <summary>
        /// コマ送り
        /// </summary>
        public void Fwd()
        {
            // Steps one frame, pausing first if the file is playing. Unlike Play and Pause, this
            // does not refresh the layout.
            if (dllExist)
            {
                dsnPlayer.Fwd();
            }
            else
            {
                qtlPlayer.Fwd();
            }
        }
        /// <summary>
        /// コマ戻し
        /// </summary>
        public void Bwd()
        {
            if (dllExist)
            {
                dsnPlayer.Bwd();
            }
            else
            {
                qtlPlayer.Bwd();
            }
        }
        /// <summary>
        /// Playlist上の次ファイルを再生
        /// </summary>
        public void Next()
        {
            // At the end of the list DSNP does nothing, while QTLP replays the current item.
            if (dllExist)
            {
                dsnPlayer.Next();
            }
            else
            {
                qtlPlayer.Next();
            }
            SetDrawPosition();
        }
        /// <summary>
        /// Playlst上の前ファイルを再生
        /// </summary>
        public void Prev()
        {
            if (dllExist)
            {
                dsnPlayer.Prev();
            }
            else
            {
                qtlPlayer.Prev();
            }
            SetDrawPosition();
        }
        /// <summary>
        /// Playlistに指定のメディアを追加
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="clear">既存のリストをクリアするか</param>
        public void AddPlaylist(string filePath, bool clear = false, int index_ = 0)
        {
            // index_ chooses DSNP's column, 0 for front and 1 for rear; QTLP has a single list and
            // ignores it. With clear, every column is emptied first.
            if (dllExist)
            {
                dsnPlayer.AddPlaylist(filePath, clear,index_);
            }
            else
            {
                qtlPlayer.AddPlaylist(filePath, clear);
            }
        }
        /// <summary>
        /// Playlistに指定のメディアを追加
        /// </summary> 
        /// <param name="filePaths">ファイルパスリスト</param>
        /// <param name="clear">既存のリストをクリアするか</param>
        public void AddPlaylist(List<string> filePaths, bool clear = false, int index_ = 0)
        {
            if (dllExist)
            {
                dsnPlayer.AddPlaylist(filePaths, clear,index_);
            }
            else
            {
                qtlPlayer.AddPlaylist(filePaths, clear);
            }
        }
        /// <summary>
        /// Playlistをクリア
        /// </summary>
        public void ClearPlayList()
        {
            // Stops playback as well as emptying every list.
            if (dllExist)
            {
                dsnPlayer.ClearPlayList();
            }
            else
            {
                qtlPlayer.ClearPlayList();
            }
        }
        /// <summary>
        /// 状態の取得
        /// </summary>
        /// <returns>現在の再生状態</returns>
        public PLAYSTATE GetState()
        {
            // Queries the graph and refreshes the back end's cached state, unlike PlayState, which
            // only reads that cache.
            if (!dllExist)
            {
                return (PLAYSTATE)qtlPlayer.GetState();
            }
            else
            {
                return (PLAYSTATE)dsnPlayer.GetState();
            }
        }
        #endregion
        #endregion
        #region DSPlayerイベントハンドラ
        /// <summary>
        /// A double-click on this form itself is sent on to the parent's window with wParam and
        /// lParam of 9999, and is not handled further here. Double-clicks on the video reach DSNP
        /// or QTLP, which their renderers name as message drain.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            switch (m.Msg)
            {
                case (int)WM.WM_LBUTTONDBLCLK:
                    SendMessage(this.Parent.Handle, (int)WM.WM_LBUTTONDBLCLK, 9999, 9999);
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }
        /// <summary>
        /// サイズ変更
        /// </summary>
        private void VideoPlayer_SizeChanged(object sender, EventArgs e)
        {
            // Wired in InitializeComponent, so every resize of this form lays out the panels and
            // the video again.
            SetDrawPosition();
        }
        /// <summary>
        /// SenderのMediaChangedをthisに伝える
        /// </summary>
        private void PlayerMediaChanged(object sender, EventArgs e)
        {
            // Every relay below works the same way: the back end's EventArgs is passed on
            // unchanged with this as sender, so subscribers never see the back-end object.
            MediaChanged?.Invoke(this, e);
        }
        /// <summary>
        /// SenderのDoubleClickedをthisに伝える
        /// </summary>
        private void PlayerDoubleClicked(object sender, EventArgs e)
        {
            DoubleClicked?.Invoke(this, e);
        }
        /// <summary>
        /// SenderのStatusChangedをthisに伝える
        /// </summary>
        private void PlayerStatusChanged(object sender, EventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }
        private void PlayerMediaErrorOccured(object sender, EventArgs e)
        {
            MediaErrorOccured?.Invoke(this, e);
        }
        #endregion

        /// <summary>
        /// Creates the component container that Dispose releases, and hooks SizeChanged. The
        /// ClientSize set here is replaced once the constructor docks the form.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "VideoPlayer";
            this.SuspendLayout();
            this.ClientSize = new System.Drawing.Size(290, 268);
            this.Name = "VideoPlayer";
            this.SizeChanged += new System.EventHandler(this.VideoPlayer_SizeChanged);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// DirectShow.net実装によるプレイヤー
        /// </summary>
        public class DSNP : Form
        {
            #region Consts
            /// <summary>
            /// lParam values of the WM_MEDIASTOP messages DSNP sends to its own window: end of the
            /// list, end of a file that has a successor, and a stop requested through Stop.
            /// </summary>
            private const int LPARAM_LIST_LAST = 0;		// リストの最後に達した
            private const int LPARAM_FILE_LAST = 1;		// ファイルの最後に達した
            private const int LPARAM_USER_STOP = 2;		// ユーザー操作でファイルが終端した

            private const int EC_COMPLETE = 0x01;	// The graph has completed.  Normal completion.
            private const int EC_USERABORT = 0x02;	/* The user indicated that playback should be
                                                    terminated.  If an application receives
                                                    this, EC_COMPLETE or EC_ERRORABORT may never
                                                    be received and the application needs to
                                                    be prepared to tear down the graph. */
            private const int VIDEO_LOAD_TIMEOUT = 3000;
            /// <summary>
            /// Default WaitState timeout in ms. GetState derives its waits from it: 500/25 = 20 ms
            /// for the first query and 500/100 = 5 ms for each later one.
            /// </summary>
            private const int STATE_LOAD_TIMEOUT = 500;
            private const int STATE_LOAD_FIRST = STATE_LOAD_TIMEOUT / 25;
            private const int STATE_LOAD_PITCH = STATE_LOAD_TIMEOUT / 100;
            /// <summary>
            /// Period of the polling timer. TimeCounter also reports this, as 0.03 s, when the
            /// counter cannot be read.
            /// </summary>
            private const int TIMER_INTERVAL = 30;  //30ms = 約33fps
            /// <summary>
            /// Seeks are clamped to the end minus SEEK_MARGIN, so a 60 s file accepts at most 59.95
            /// s. Emulated fast playback seeks again only when the real position trails the
            /// computed one by more than SEEK_MINIMUM.
            /// </summary>
            private const double SEEK_MARGIN = 0.05;
            private const double SEEK_MINIMUM = 0.35;

            /// <summary>
            /// Mirrors VideoPlayer.PLAYERSCREEN member for member, because VideoPlayer casts
            /// between the two.
            /// </summary>
            public enum PLAYERSCREEN
            {
                FRONT_REAR,
                REAR_FRONT,
                FRONT,
                REAR
            }
            /// <summary>
            /// The first three members follow the DirectShow filter state order (stopped, paused,
            /// running), because GetState casts that state straight into this enum.
            /// </summary>
            public enum PLAYSTATE
            {
                STOPPED,
                PAUSED,
                PLAYING,
                UNLOAD,
            }
            public enum REPEATMODE
            {
                ALL,
                ALL_REPEAT,
                ONE,
                ONE_REPEAT
            }
            public enum REVERSESCREEN
            {
                OFF,
                FRONT,
                REAR,
                BOTH
            }
            /// <summary>
            /// Same values as VideoPlayer.WM. WM_GRAPHNOTIFY is the message the graph posts for
            /// queued events once SetNotifyWindow names this window.
            /// </summary>
            public enum WM : uint
            {
                WM_LBUTTONDOWN = 0x0201,
                WM_LBUTTONUP = 0x0202,
                WM_LBUTTONDBLCLK = 0x0203,
                WM_APP = 0x8000,			// アプリケーション定義のメッセージ
                WM_GRAPHNOTIFY,    // グラフの再生状態変更
                WM_MEDIASTOP,	   // 再生終了時
                WM_MEDIACHANGE,	   // 再生動画が変わった
                WM_STATUSCHANGE,	// グラフの再生状態が変わった
            }
            #endregion
            #region TimeFuncDLL
            /// <summary>
            /// High-resolution stopwatch over QueryPerformanceCounter. Start stores the counter
            /// value, and ElapsedSec divides the difference by the counter frequency, so 30 000
            /// counts at 10 000 000 per second give 0.003 s.
            /// </summary>
            private class TimeCounter
            {
                [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
                public static extern bool QueryPerformanceCounter(ref Int64 lpPerformanceCount);

                [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
                public static extern bool QueryPerformanceFrequency(ref Int64 lpFrequency);

                private Int64 startCounter = 0;

                /// <summary>
                /// 測定開始
                /// </summary>
                public void Start()
                {
                    QueryPerformanceCounter(ref startCounter);
                }

                /// <summary>
                /// Startを実行してからの時間[秒]を取得
                /// </summary>
                public double ElapsedSec()
                {
                    try
                    {
                        Int64 endCounter = 0;
                        QueryPerformanceCounter(ref endCounter);
                        Int64 pccFreq = 0;
                        QueryPerformanceFrequency(ref pccFreq);
                        return (double)(endCounter - startCounter) / (double)pccFreq;
                    }
                    catch
                    {
                        // If a call into kernel32 throws, one timer period, 0.03 s, is reported
                        // instead of a measured time.
                        return TIMER_INTERVAL * 0.001;
                    }
                }
            }
            #endregion
            #region タイマ
            /// <summary>
            /// A WinForms timer, so Timer_Tick runs on the UI thread. The handler stops the timer
            /// while it runs and restarts it unless btimerStop is set.
            /// </summary>
            private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            /// <summary>
            /// Times the wait for the graph to reach Paused during Play, which VIDEO_LOAD_TIMEOUT
            /// bounds.
            /// </summary>
            private Stopwatch waitSw = new Stopwatch();
            #endregion
            #region DShow変数
            /// <summary>
            /// Created anew by each Play(List) and shared by both renders. Null means no graph,
            /// which PlayState reports as STOPPED.
            /// </summary>
            private IFilterGraph graph = null;                          // 統合グラフ
            /// <summary>
            /// Aborted, released and set to null by FreeResource whenever it is set.
            /// </summary>
            private IGraphBuilder build = null;                         // 再生グラフ構築オブジェクト
            #endregion
            #region プロパティ変数
            /// <summary>
            /// One slot per panel: renders[0] draws into controls[0] and renders[1] into
            /// controls[1]. A slot is null when nothing is loaded for that panel. In REAR or
            /// REAR_FRONT with no rear file, slot 1 holds a Render whose Target is FRONT.
            /// </summary>
            private List<Render> renders = null;                // 統合レンダラー
            /// <summary>
            /// A false entry keeps Play from creating the render for that slot, even when its file
            /// exists.
            /// </summary>
            private List<bool> rendersEnable = null;                // 統合レンダラー

            private PLAYERSCREEN playerScreen;
            private REPEATMODE repeat;
            private REVERSESCREEN reversed;

            /// <summary>
            /// These three interfaces are casts of graph made in Play, and FreeResource sets them
            /// to null. Many members treat a null mediaControl or mediaPosition as meaning no graph
            /// is loaded.
            /// </summary>
            private IMediaControl mediaControl = null;                  // 再生制御
            private IMediaPosition mediaPosition = null;                // 再生位置記録
            private IMediaEventEx mediaEvent = null;                    // 再生状態変化取得
            /// <summary>
            /// The full-screen window, replaced by a new one each time FullScreen is set true.
            /// </summary>
            private FullWindow fullWnd = null;

            /// <summary>
            /// One list per panel. The entries at the same index in each list are the front and
            /// rear files of one item, so the lists must be filled in step.
            /// </summary>
            private List<List<string>> playList=null;                  // プレイリスト
            /// <summary>
            /// Index into every column, −1 when nothing has been chosen. Play(List) sets it from
            /// the position of the front path.
            /// </summary>
            private int currentIndex = -1;                              // 再生リストの位置

            /// <summary>
            /// Panels that receive the video windows. SetDrawTarget replaces an entry with the
            /// full-screen panel and later restores it from normalScrnControl.
            /// </summary>
            private List<Control> controls = null;                // 描画先コントロール
            private Control normalScrnControl = null;                   // 描画先コントロール

            /// <summary>
            /// normalRateX, normalRateY and normalMulti keep the zoom in effect before full screen,
            /// and SetFullScreen(false) puts it back.
            /// </summary>
            private double normalRateX = 0.5;                           // 真ん中の描画位置
            private double normalRateY = 0.5;                           // 真ん中の描画位置
            private int normalMulti = 1;                                // 描画倍率

            /// <summary>
            /// Requested rate. After the graph refuses it, speed still holds the requested value,
            /// and Timer_Tick compares it with the graph's actual rate.
            /// </summary>
            private double speed = 1.0;                                 // 再生速度
            /// <summary>
            /// The volume last asked for, in dB. SetVolumeDecibel does not store its argument, so
            /// the −100 dB mutes during loading and frame stepping leave this value unchanged.
            /// </summary>
            private double audioVolume = -6.0;                          // 音量(-60 < db < 20, 0で下げ一杯)
            private bool fullScreen = false;                            // フルスクリーン

            /// <summary>
            /// Position in seconds at the last restart of sw. Emulated fast playback adds the
            /// elapsed seconds times speed to it.
            /// </summary>
            private double dLastTime = 0.0d;                            // 時間取得用

            /// <summary>
            /// previous and previousState hold what Timer_Tick last reported, so MediaChanged and
            /// StatusChanged fire once per change. nowState is the cached state that PlayState
            /// returns.
            /// </summary>
            private int previous = -1;
            private PLAYSTATE previousState = PLAYSTATE.UNLOAD;
            private PLAYSTATE nowState = PLAYSTATE.UNLOAD;
            /// <summary>
            /// Set while Play rebuilds the graph and during Dispose. Timer_Tick does not restart
            /// the timer while it is true.
            /// </summary>
            private bool btimerStop = false;

            /// <summary>
            /// centerX, centerY and multi define the zoomed source area that SetDrawPosition and
            /// GetPicture cut out of the frame.
            /// </summary>
            private double centerX = 0.5;
            private double centerY = 0.5;
            private int multi = 1;

            private TimeCounter sw = new TimeCounter();

            /// <summary>
            /// Folder searched for the flip filter's file when that filter is not registered. Empty
            /// means Render's default folder.
            /// </summary>
            private string filterPath = "";
            private int vRenderFront = 0;
            private int vRenderRear = 0;

            /// <summary>
            /// Fixed by the probe Render built in the constructor; later loads do not change them.
            /// </summary>
            private readonly bool supportMultiScreen;
            private readonly bool supportFlip;

            /// <summary>
            /// Index of the panel picked by the last double-click. FullScreen = true uses it as an
            /// index into controls.
            /// </summary>
            private int fullScrnIndex = 0;

            /// <summary>
            /// Sends to DSNP's own window only, with the handle passed as an int.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "SendMessageA")]
            private static extern int SendMessage(int hwnd, int msg, int wParam, int lParam);
            #endregion
            #region プロパティ
            public bool SupportMultiScreen { get { return supportMultiScreen; } }
            public bool SupportFlip { get { return supportFlip; } }
            /// <summary>
            /// 動画の終端（デバイスは−）
            /// </summary>
            public double MediaLength
            {
                // Duration in seconds. It is 0 when the front list is empty or no graph exists.
                get
                {
                    double length;
                    //ファイルが無いなら、0.00を返してリターン
                    PLAYSTATE state = PlayState;
                    if (state == PLAYSTATE.UNLOAD) return 0.00;
                    //ムービー位置に対するインターフェイスが無ければ、0.00を返してリターン
                    if (mediaPosition == null) return 0.00;
                    //ムービーの長さ
                    mediaPosition.get_Duration(out length);

                    return length;
                }
            }
            /// <summary>
            /// メディアの再生位置
            /// </summary>
            public double PlayPosition
            {
                get
                {
                    // Seconds; 0 while there is no graph.
                    if (mediaPosition == null) return 0.00;

                    double pos;
                    //ムービーの現在位置
                    mediaPosition.get_CurrentPosition(out pos);

                    return (pos);
                }
                set
                {
                    {
                        // Worked example: with MediaLength 60, a write of 75 becomes 59.95 and a
                        // write of −2 becomes 0; with MediaLength 0, any value becomes 0. The
                        // clamped value also becomes the origin of emulated fast playback.
                        if (mediaPosition != null)
                        {
                            //異常値指定時エラー停止を回避する
                            double setPos = Math.Max(0, Math.Min(this.MediaLength - SEEK_MARGIN, value));

                            //再生開始位置を指定
                            mediaPosition.put_CurrentPosition(setPos);

                            //経過時間算定の起点を再設定
                            dLastTime = setPos;
                            sw.Start();
                        }
                    }
                }
            }
            /// <summary>
            /// メディアの再生速度
            /// </summary>
            public double Rate
            {
                // Returns the requested rate, not the rate the graph actually runs at.
                get { return speed; }
                set
                {
                    speed = value;
                    if (mediaPosition != null)
                    {
                        while (true)
                        {
                            // A refused rate above 1.0 is retried at 1.0. A refused rate of 1.0 or
                            // below ends the setter here.
                            int ret = mediaPosition.put_Rate(speed);
                            if (ret == 0) break;
                            Log.Write("Rate :  put_Rateでエラー x{0} コード:{1}", speed, ret);
                            if (speed <= 1.0d) return;
                            speed = 1.0d;
                        }
                    }
                    //設定速度で再生できなかった場合、見掛け上の経過時間で再生位置を進めるため
                    //経過時間算定の起点をここで再設定する
                    if (speed < value)
                    {
                        // After a fallback, speed gets the requested rate back and the origin is
                        // reset. Timer_Tick, seeing speed above the graph's rate, then moves the
                        // position forward by seeking: at 8× for 2 s it expects 16 s of progress.
                        speed = value;
                        dLastTime = PlayPosition;
                        sw.Start();
                    }
                    // Applied after every rate change, because SetVolumeDecibel mutes all audio
                    // above 4× and restores it at 4× or below.
                    SetVolumeDecibel(audioVolume);
                }
            }
            public PLAYERSCREEN PlayerScreen
            {
                get { return playerScreen; }
                set
                {
                    playerScreen = value;
                    // FRONT enables only renders[0], REAR only renders[1], and the
                    // picture-in-picture modes both. ChangeRendersEnable reloads the current file
                    // when needed.
                    switch (value)
                    {
                        case PLAYERSCREEN.FRONT:
                            ChangeRendersEnable(new List<bool> { true, false });
                            break;
                        case PLAYERSCREEN.REAR:
                            ChangeRendersEnable(new List<bool> { false, true });
                            break;
                        default:
                            ChangeRendersEnable(new List<bool> { true, true });
                            break;
                    }
                }
            }
            public REVERSESCREEN Reversed
            {
                get { return reversed; }
                set
                {
                    // The flip is decided while Render builds the chain, so a paused or playing
                    // file is reloaded at its current position, keeping its paused state.
                    reversed = value;
                    switch (PlayState)
                    {
                        case PLAYSTATE.PAUSED:
                            this.Play(this.CurrentIndex, this.PlayPosition, true);
                            break;
                        case PLAYSTATE.PLAYING:
                            this.Play(this.CurrentIndex, this.PlayPosition);
                            break;
                    }
                }
            }
            /// <summary>
            /// Stores the new flags and hides every video window. If a file is paused or playing,
            /// it is reloaded at the same index and position with the flags applied; when stopped
            /// or unloaded, only the flags change, for the next Play.
            /// </summary>
            public void ChangeRendersEnable(List<bool> enable_)
            {
                rendersEnable = enable_;
                foreach (var d in renders)
                {
                    if (d != null)
                    {
                        if (d.VideoWindow != null)
                        {
                            d.VideoWindow.put_Visible(OABool.False);
                        }
                    }
                }

                PLAYSTATE state = PlayState;
                if (state == PLAYSTATE.STOPPED || state == PLAYSTATE.UNLOAD)
                {
                    return;
                }
                // The position is read before Play frees the graph it comes from.
                var sec = PlayPosition;
                var index = CurrentIndex;
                if (state == PLAYSTATE.PAUSED)
                {
                    Play(index, sec, true);
                }
                else
                {
                    Play(index, sec);
                }

                // Raised directly, because a reload at the same index and in the same state may
                // give Timer_Tick no change to report.
                StatusChanged?.Invoke(this, new EventArgs());
                MediaChanged?.Invoke(this, new EventArgs());

            }
            /// <summary>
            /// 音量を取得又は設定（単位パーセンテージ）
            /// </summary> 
            public double Volume
            {
                // Inverse of the setter: percent = 100·10^(dB/20). The default −6 dB reads about
                // 50.1, and anything at or below −100 dB reads 0.
                get
                {
                    double db = this.audioVolume;
                    if (db <= -100) return 0;
                    return 100.0 * Math.Pow(10, (db / 20.0));
                }
                set
                {
                    // Values outside 0–100 are ignored. 0 is stored as −100 dB, the floor that the
                    // getter treats as silence.
                    if (value < 0 || value > 100) return;

                    double db = value <= 0 ? -100 : 20.0 * Math.Log10(value / 100.0);

                    //記録
                    audioVolume = db;

                    SetVolumeDecibel(db);
                }
            }
            /// <summary>
            /// プレイリストを取得又は、設定する。
            /// </summary>
            public List<List<string>> PlayList
            {
                get { return playList; }
                set { playList = value; }
            }
            /// <summary>
            /// 再生リストの位置を取得する。
            /// </summary>
            public int CurrentIndex
            {
                get { return currentIndex; }
            }
            /// <summary>
            /// プーレイリストの数を取得
            /// </summary>
            public int Count
            {
                // Counts the front column only, so rear entries beyond its length cannot be
                // reached through Next.
                get { return (0 != playList.Count) ? playList[0].Count : 0; }
            }
            /// <summary>
            /// 中心位置
            /// </summary>
            public double CenterRateX
            {
                get { return centerX; }
                set { centerX = value; }
            }
            /// <summary>
            /// 中心位置
            /// </summary>
            public double CenterRateY
            {
                get { return centerY; }
                set { centerY = value; }
            }
            /// <summary>
            /// 倍率
            /// </summary>
            public int Multi
            {
                get { return multi; }
                set { multi = value; }
            }
            /// <summary>
            /// 再生中のファイルパスを取得する。
            /// </summary>
            public List<string> FilePath
            {
                // One path per column for currentIndex, with an empty string where the index is −1
                // or a column is shorter. With a front list of 3 and a rear list of 1 at index 2,
                // the result is {front[2], ""}.
                get
                {
                    List<string> rv = new List<string>();

                    for (int i = 0; i < playList.Count; i++)
                    {
                        if (0 <= currentIndex && currentIndex < playList[i].Count)
                        {
                            rv.Add(playList[i][currentIndex]);
                        }
                        else
                        {
                            rv.Add(string.Empty);
                        }
                    }
                    return rv;
                }
            }
            /// <summary>
            /// 再生状態を取得する。
            /// </summary>
            public PLAYSTATE PlayState
            {
                get
                {
                    // UNLOAD when the front list is empty, STOPPED when there is no graph, and
                    // otherwise the state cached by GetState or Play.
                    if (PlayList[0].Count == 0) return PLAYSTATE.UNLOAD;
                    if (graph == null || mediaControl == null) return PLAYSTATE.STOPPED;
                    return nowState;
                }
            }
            /// <summary>
            /// ムービーの再生状態変化に関するインターフェイスを取得する。
            /// </summary>
            public IMediaEventEx MediaEvent { get { return mediaEvent; } }
            /// <summary>
            /// フルスクリーン表示
            /// </summary>
            public bool FullScreen
            {
                get { return fullScreen; }
                set
                {
                    fullScreen = value;
                    if (fullScreen)
                    {

                        // The target is the panel picked by the last double-click (fullScrnIndex).
                        // Zoom and centre are saved here so SetFullScreen(false) can restore them
                        // after FullWindow resets them.
                        normalScrnControl = controls[fullScrnIndex];
                        normalMulti = multi;
                        normalRateX = centerX;
                        normalRateY = centerY;
                        if (fullWnd != null)
                        {
                            if (!fullWnd.IsDisposed)
                            {
                                fullWnd.Dispose();
                            }
                        }
                        // The previous window is disposed, and a new one is built for the panel
                        // chosen by the last double-click.
                        fullWnd = new FullWindow(this, controls[fullScrnIndex], fullScrnIndex);
                        fullWnd.Visible = false;
                        // The window covers the whole screen that contains the panel's position.
                        Rectangle rect = Screen.FromPoint(normalScrnControl.PointToScreen(normalScrnControl.Location)).Bounds;
                        fullWnd.Location = rect.Location;
                        fullWnd.Size = rect.Size;
                        // Modal: this returns only after the window closes. Its Shown handler
                        // moves the video there, and its FormClosing handler moves it back.
                        fullWnd.ShowDialog();

                    }
                    else
                    {
                        // This only hides the window. The draw target goes back to the panel
                        // through FullWindow's FormClosing handler.
                        fullWnd.Visible = false;
                    }
                }
            }
            /// <summary>
            /// リピート設定
            /// </summary>
            public REPEATMODE Repeat
            {
                get { return repeat; }
                set { repeat = value; }
            }
            /// <summary>
            /// VRendererの種類を設定
            /// 0:VMR9 1:直接指定 2:Default 3:Legacy 4:VMR7（反転時は十の位）
            /// </summary>
            public int VRenderModeFront
            {
                // Stop frees the graph, so the next Play builds a new one with the new renderer
                // choice.
                get { return vRenderFront; }
                set
                {
                    Stop();
                    vRenderFront = value;
                }
            }
            /// <summary>
            /// VRendererの種類を設定
            /// 0:VMR9 1:直接指定 2:Default 3:Legacy 4:VMR7（反転時は十の位）
            /// </summary>
            public int VRenderModeRear
            {
                get { return vRenderRear; }
                set
                {
                    Stop();
                    vRenderRear = value;    
                }
            }
            #endregion
            #region イベント
            /// <summary>
            /// MediaChanged and StatusChanged come from Timer_Tick, Play, ChangeRendersEnable and
            /// ClearPlayList. MediaErrorOccured comes from an exception in Play, and DoubleClicked
            /// from WndProc.
            /// </summary>
            public event EventHandler MediaChanged;
            public event EventHandler StatusChanged;
            public event EventHandler MediaErrorOccured;
            public event EventHandler DoubleClicked;
            #endregion
            #region コンストラクタ・デストラクタ
            /// <summary>
            /// Builds the per-panel lists, probes which optional filters load, starts the polling
            /// timer and creates a full-screen window for panel 0.
            /// </summary>
            public DSNP(List<Panel> controls_,string filterPath_="",
                int vrenderFront_=0,int vrenderRear_=0)
            {
                InitializeComponent();
                this.filterPath = filterPath_;
                this.vRenderFront = vrenderFront_;
                this.vRenderRear = vrenderRear_;
                // A Render with a throwaway FilterGraph only reports whether its filters load, and
                // is disposed at once.
                var tmpRender = new Render(new FilterGraph() as IFilterGraph, Render.TARGET.FRONT,filterPath,vRenderFront,vRenderRear);
                supportMultiScreen = tmpRender.SupportMultiScreen;
                supportFlip = tmpRender.SupportFlip;
                tmpRender.Dispose();
                tmpRender = null;

                this.FormBorderStyle = FormBorderStyle.None;
                this.TopLevel = false;
                this.BringToFront();
                this.BackColor = System.Drawing.Color.Black;

                controls = new List<Control>();
                renders = new List<Render>();
                rendersEnable = new List<bool>();
                // controls, renders, rendersEnable and playList all get one entry per panel and
                // share indexes from here on.
                for (int i = 0; i < controls_.Count; i++)
                {
                    controls.Add(controls_[i]);
                    renders.Add(null);
                    rendersEnable.Add(true);
                }

                playList = new List<List<string>>();
                for (int i = 0; i < controls_.Count; i++)
                {
                    playList.Add(new List<string>());
                }

                // The timer starts before any file is loaded. Until a graph exists, Timer_Tick
                // only reports state changes and returns.
                timer.Interval = TIMER_INTERVAL;
                timer.Tick += Timer_Tick;
                btimerStop = false;
                timer.Start();

                fullWnd = new FullWindow(this, controls[0], 0);

                this.Dock = System.Windows.Forms.DockStyle.None;
                this.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.Location = Point.Empty;

                speed = 1.0;
                audioVolume = -6.0;
                // Resizing this form calls SetDrawPosition for each render.
                SizeChanged+=DshowNetPlayer_Resize;
                this.Visible = true;

                Log.Write("DSNP :  [DirectShow.net] player constructor 完了");
            }
            /// <summary>
            /// btimerStop keeps any later Timer_Tick from restarting the timer. The graph is freed
            /// before the timer is disposed and the playlists are cleared.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                VideoPlayer.Log.Write("DSNP Dispose");
                btimerStop = true;
                FreeResource();
                timer.Stop();
                timer.Dispose();
                playList.Clear();

                base.Dispose(disposing);
            }
            /// <summary>
            /// The finalizer runs the same path through Dispose(false), including releasing the
            /// graph.
            /// </summary>
            ~DSNP()
            {
                Dispose(false);
            }
            #endregion
            #region プロパティメソッド
            /// <summary>
            /// 再生状態取得
            /// </summary>
            /// <returns>状態</returns>
            public PLAYSTATE GetState()
            {
                //ファイルが無い場合
                if (playList[0].Count == 0)
                {
                    // With an empty front list nothing can be loaded, so the cache becomes UNLOAD
                    // without querying the graph.
                    nowState = PLAYSTATE.UNLOAD;
                    return nowState;
                }
                //それ以外 内部状態を取得します
                if (graph == null || mediaControl == null)
                {
                    nowState = PLAYSTATE.STOPPED;
                    return nowState;
                }
                // The first query may block for 20 ms. If it does not return 0, for example
                // because the graph is still changing state, 5 ms queries repeat until one returns
                // 0 or 0.5 s has passed. The last state read is cached even after a timeout.
                var measure = new TimeCounter();
                measure.Start();

                double interval = 0.5f;
                FilterState state;

                // 初回のみ待ち時間を設ける
                if (this.mediaControl.GetState(STATE_LOAD_FIRST, out state) != 0)
                {
                    // のちは一定時間（この操作を行う間隔よりも短いことが肝要）待つ
                    while (measure.ElapsedSec() < interval)
                    {
                        if (this.mediaControl.GetState(STATE_LOAD_PITCH, out state) == 0) break;
                    }
                }

                // Relies on the matching member order described at PLAYSTATE.
                nowState = (PLAYSTATE)state;
                return nowState;
            }
            /// <summary>
            /// このオブジェクトを再生ウィンドウ指定に使用する
            /// </summary>
            public void SetDrawTarget()
            {
                // Attaches each render's window to the panel at the same index in controls.
                for (int i=0;i< renders.Count;i++)
                {
                    SetDrawTarget(controls[i],i);
                }
            }
            /// <summary>
            /// ctrl_を描画対象に指定
            /// </summary>
            public void SetDrawTarget(Control ctrl_,int index_=0)
            {
                // The control is recorded even when no render exists yet, so the next load draws
                // into it.
                if (ctrl_ == null) return;
                try
                {
                    controls[index_] = ctrl_;

                    if (renders[index_] == null) return;
                    // Makes the renderer window a child of ctrl_ that clips its children, and
                    // routes its mouse messages to DSNP's window, where WndProc turns a
                    // double-click into DoubleClicked. The returned HRESULTs are logged but not
                    // checked.
                    if (renders[index_].VideoWindow != null)
                    {
                        VideoPlayer.Log.Write("SetDrawTarget: VideoWindow{0}",index_);

                        //描画ターゲットオーナーを主ウィンドウに変更
                        int val = renders[index_].VideoWindow.put_Owner(ctrl_.Handle);
                        VideoPlayer.Log.Write("put_owner: 0x{0:X8}", val);
                        //描画ビデオウィンドウ子ウィンドウ化
                        val = renders[index_].VideoWindow.put_WindowStyle(DirectShowLib.WindowStyle.Child | DirectShowLib.WindowStyle.ClipChildren);
                        VideoPlayer.Log.Write("put_WindowStyle: 0x{0:X8}", val);
                        // マウスメッセージを受け取るために
                        val = renders[index_].VideoWindow.put_MessageDrain(this.Handle);
                        VideoPlayer.Log.Write("put_MessageDrain: 0x{0:X8}", val);
                    }
                }
                catch (Exception ex)
                {
                    VideoPlayer.Log.Write("SetDrawTarget :  描画ターゲットを指定できない : {0}", ex);
                    return;
                }
            }
            /// <summary>
            /// グラフの描画位置、サイズを設定
            /// </summary>
            public void SetDrawPosition()
            {
                // Each render is placed on its own. A null render, or one whose file is stopped,
                // returns early.
                for(int i=0;i<renders.Count;i++)
                {
                    SetDrawPosition(i);
                }

            }
            public void SetDrawPosition(int index_)
            {
                // Nothing is done until the render has a BasicVideo and VideoSize reports a size,
                // which happens only while the file is paused or playing.
                if (renders[index_] == null) return;
                if (renders[index_].BasicVideo == null) return;
                Size imgSize = VideoSize(index_);
                if (imgSize == Size.Empty) return;
                try
                {
                    if (renders[index_].BasicVideo == null)
                    {
                        return;
                    }
                    if (!fullScreen)
                    {

                        // Only the main panel of the current mode is zoomed and may be mirrored;
                        // the inset always shows the whole frame.
                        if (((index_ == 0) && ((playerScreen == PLAYERSCREEN.FRONT) || (playerScreen == PLAYERSCREEN.FRONT_REAR)))
                            || ((index_ == 1) && ((playerScreen == PLAYERSCREEN.REAR) || (playerScreen == PLAYERSCREEN.REAR_FRONT))))
                        {
                            //動画ウィンドウの表示座標を指定する
                            int w = imgSize.Width / multi;
                            int h = imgSize.Height / multi;
                            int c_x = (int)(imgSize.Width * centerX);
                            int c_y = (int)(imgSize.Height * centerY);

                            // Worked example for a 1920×1080 frame with multi 2 and a centre of
                            // 0.25, 0.5: w is 960, h is 540, c_x is 480 and c_y is 540, so left is
                            // max(0, 0) = 0 and top is 270.
                            int left = Math.Max(c_x - w / 2, 0);
                            int top = Math.Max(c_y - h / 2, 0);

                            //ビデオの左右を反転
                            if ((renders[index_].Target == Render.TARGET.FRONT 
                                && (reversed == REVERSESCREEN.FRONT || reversed == REVERSESCREEN.BOTH))
                                || (renders[index_].Target == Render.TARGET.REAR 
                                && (reversed == REVERSESCREEN.REAR || reversed == REVERSESCREEN.BOTH)))
                            {
                                // Mirrors the crop for a flipped render. The example above becomes
                                // left 1920 − 0 − 960 = 960, so the same part of the original
                                // picture is shown after the flip filter has mirrored it.
                                renders[index_].BasicVideo.SetSourcePosition(imgSize.Width - left - w, top, w, h);
                            }
                            else
                            {
                                renders[index_].BasicVideo.SetSourcePosition(left, top, w, h);
                            }
                        }
                        else
                        {
                            //動画ウィンドウの表示座標を指定する
                            //子画面ではビデオの左右を反転操作を反映させない
                            renders[index_].BasicVideo.SetSourcePosition(0, 0, imgSize.Width, imgSize.Height);
                        }

                        // Fits the cropped frame into the panel while keeping its aspect ratio.
                        // For 1920×1080 in 800×600, rateX is 0.417 and rateY 0.556; the smaller
                        // gives 800×450, placed at (0, 75) to centre it.
                        Size clientSize = controls[index_].Size;

                        //垂直もしくは水平でピッタリくるように倍率を合わせる
                        double rateX = (double)clientSize.Width / (double)imgSize.Width;
                        double rateY = (double)clientSize.Height / (double)imgSize.Height;
                        int w2 = (int)(Math.Min(rateX, rateY) * imgSize.Width);
                        int h2 = (int)(Math.Min(rateX, rateY) * imgSize.Height);

                        // The DSNP form itself is collapsed to zero size at the origin, because
                        // the video windows are children of the panels instead.
                        this.Location = Point.Empty;
                        this.Size = Size.Empty;
                        //動画の大きさを変更
                        renders[index_].BasicVideo.SetDestinationPosition(0, 0, w2, h2);

                        //描画位置を設定
                        renders[index_].VideoWindow.SetWindowPosition((clientSize.Width - w2) / 2, (clientSize.Height - h2) / 2, w2, h2);

                    }
                    else
                    {
                        //動画ウィンドウの表示座標を指定する(全画面ではビデオの左右を反転操作を反映させない)
                        renders[index_].BasicVideo.SetSourcePosition(0, 0, imgSize.Width, imgSize.Height);

                        // Full screen shows the whole frame. The window fills the screen at
                        // fullWnd's location, and the destination rectangle letterboxes the fitted
                        // picture within it.
                        Size wndSize = Screen.GetBounds(fullWnd.Location).Size;
                        double rateX = (double)wndSize.Width / (double)imgSize.Width;
                        double rateY = (double)wndSize.Height / (double)imgSize.Height;
                        int w2 = (int)(Math.Min(rateX, rateY) * imgSize.Width);
                        int h2 = (int)(Math.Min(rateX, rateY) * imgSize.Height);

                        //描画先を移動
                        renders[index_].BasicVideo.SetDestinationPosition((wndSize.Width - w2) / 2, (wndSize.Height - h2) / 2, w2, h2);

                        //ウィンドウの大きさ合わせ
                        renders[index_].VideoWindow.SetWindowPosition(0, 0, wndSize.Width, wndSize.Height);

                    }
                }
                catch (Exception e)
                {
                    VideoPlayer.Log.Write("SetDrawPosition :  Error catch exception : {0}", e);
                }
            }

            /// <summary>
            /// おのおのメディアに適した VideoSize を取得する
            /// </summary>
            public Size VideoSize(int index_ = 0)
            {
                // Empty when the render has no video interface, or when the file is stopped or
                // nothing is loaded. Otherwise the renderer reports the native video size.
                if (renders[index_] == null)
                {
                    return Size.Empty;
                }
                if (renders[index_].BasicVideo == null)
                {
                    return Size.Empty;
                }
                PLAYSTATE state = PlayState;
                if (state == PLAYSTATE.STOPPED || state == PLAYSTATE.UNLOAD)
                {
                    return Size.Empty;
                }
                else
                {
                    int width;
                    int height;
                    renders[index_].BasicVideo.GetVideoSize(out width, out height);
                    return new Size(width, height);
                }
            }

        public System.Drawing.Image GetPictureAsIs(string extProg = "")
            {
                // Renders that have video; there are two slots, so the count is 0, 1 or 2. With
                // none, the result is null.
                var availableRenders = renders.Where(d => d != null && d.BasicVideo != null).ToList();

                Render target;

                switch (availableRenders.Count)
                {
                    case 1:
                        target = availableRenders[0];
                        break;
                    case 2:
                        // With both present, the main render of the current mode is used:
                        // renders[0] for FRONT and FRONT_REAR, and renders[1] otherwise.
                        target = (playerScreen == PLAYERSCREEN.FRONT || playerScreen == PLAYERSCREEN.FRONT_REAR) ? renders[0] : renders[1];
                        break;
                    default:
                        return null;
                }


                Image image = null;
                try
                {
                    if (string.IsNullOrEmpty(extProg))
                    {
                        image = GetPictureDshowNet(target);
                    }
                    else
                    {
                        // extProg is resolved against the executable's folder, so a bare name means
                        // the program next to the executable. GetPictureDshowNet is used when that
                        // file is missing.
                        var imgDumpPath = Path.Combine(Application.StartupPath, extProg);
                        if (File.Exists(imgDumpPath))
                        {
                            // The position is the graph's current one. The zero width and height
                            // are passed on to the converter unchanged.
                            image = ImgDump.GetPicture(imgDumpPath, target.Reversed, target.FilePath, PlayPosition, 0, 0);
                        }
                        else
                        {
                            image = GetPictureDshowNet(target);
                        }
                    }

                    if (image == null)
                    {
                        return null;
                    }
                    return image;
                }
                catch (Exception e)
                {
                    Console.WriteLine("キャプチャ失敗 : {0}", e);
                    return null;
                }

            }

            /// <summary>
            /// キャプチャの取得
            /// </summary>
            /// <param name="extProg">外部プログラムを利用して取得する場合はプログラムへのpathを入力</param>
            /// <returns></returns>
            public System.Drawing.Image GetPicture(string extProg = "")
            {
                // Picks the render the same way GetPictureAsIs does, then crops the picture to the
                // zoomed area shown on screen.
                var availableRenders = renders.Where(d => d != null && d.BasicVideo != null).ToList();

                Render target;

                switch (availableRenders.Count)
                {
                    case 1:
                        target = availableRenders[0];
                        break;
                    case 2:
                        target = (playerScreen == PLAYERSCREEN.FRONT || playerScreen == PLAYERSCREEN.FRONT_REAR) ? renders[0] : renders[1];
                        break;
                    default:
                        return null;
                }


                Image image = null;
                try
                {
                    if (string.IsNullOrEmpty(extProg))
                    {
                        image = GetPictureDshowNet(target);
                    }
                    else
                    {
                        // Path.Combine returns extProg unchanged when it is an absolute path, so
                        // both absolute and relative forms work.
                        var imgDumpPath = Path.Combine(Application.StartupPath, extProg);
                        if (File.Exists(imgDumpPath))
                        {
                            image = ImgDump.GetPicture(imgDumpPath, target.Reversed, target.FilePath, PlayPosition, 0, 0);
                        }
                        else
                        {
                            image = GetPictureDshowNet(target);
                        }
                    }
                    
                    if (image == null)
                    {
                        return null;
                    }


                    // Same crop as SetDrawPosition: a 1280×720 picture with multi 2 and a centre
                    // of 0.5 gives w 640, h 360, left 320 and top 180.
                    int w = image.Width / multi;
                    int h = image.Height / multi;
                    int c_x = (int)(image.Width * centerX);
                    int c_y = (int)(image.Height * centerY);

                    int left = Math.Max(c_x - w / 2, 0);
                    int top = Math.Max(c_y - h / 2, 0);

                    //左右反転している場合は切り出し位置も反転させる
                    System.Drawing.Rectangle rect;
                    // The frame, from BasicVideo or the converter, is already flipped, so the crop
                    // is mirrored as on screen.
                    if (target.Reversed)
                    {
                        rect = new System.Drawing.Rectangle(image.Width - left - w, top, w, h);
                    }
                    else
                    {
                        rect = new System.Drawing.Rectangle(left, top, w, h);
                    }

                    // The result keeps the crop's size in source pixels, not the enlarged size
                    // shown on screen.
                    System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(w, h);

                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        g.DrawImage(
                            image,
                            new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                            rect,
                            System.Drawing.GraphicsUnit.Pixel
                            );
                    }
                    image.Dispose();

                    return bmp;
                }
                catch (Exception e)
                {
                    Console.WriteLine("キャプチャ失敗 : {0}", e);
                    return null;
                }
                finally
                {
                    if (image != null) image.Dispose();
                }

            }
            /// <summary>
            /// BasicVideoから現在のフレームを取得する
            /// </summary>
            private System.Drawing.Image GetPictureDshowNet(Render target_)
            {
                // GetCurrentImage is called twice: first with no buffer to learn the size in
                // bytes, then into a buffer of that size. The bytes form a packed DIB, that is a
                // header and pixels with no file header.
                try
                {
                    int bufferSize = 0;
                    IntPtr buffer = IntPtr.Zero;
                    target_.BasicVideo.GetCurrentImage(ref bufferSize, IntPtr.Zero);
                    Console.WriteLine("{0}", bufferSize);
                    buffer = Marshal.AllocCoTaskMem(bufferSize);
                    target_.BasicVideo.GetCurrentImage(ref bufferSize, buffer);
                    byte[] dib = new byte[bufferSize];
                    Marshal.Copy(buffer, dib, 0, bufferSize);
                    Marshal.FreeCoTaskMem(buffer);

                    //BITMAPFILEHEADERを付加する
                    byte[] header = new byte[14];
                    // A 14-byte file header turns the DIB into a .bmp stream that Image.FromStream
                    // can read: "BM" first, then the total size at offset 2.
                    header[0] = (byte)'B';
                    header[1] = (byte)'M';
                    Array.Copy(BitConverter.GetBytes(header.Length + dib.Length), 0, header, 2, 4);
                    // The pixel data offset of 54 is 14 plus the 40 bytes of a BITMAPINFOHEADER,
                    // the layout in which pixels follow the info header directly.
                    Array.Copy(BitConverter.GetBytes(54), 0, header, 10, 4);

                    using (var stream = new MemoryStream())
                    {
                        stream.Write(header, 0, header.Length);
                        stream.Write(dib, 0, dib.Length);
                        stream.Seek(0, SeekOrigin.Begin);
                        using (var loaded = Image.FromStream(stream))
                        {
                            // The copy does not depend on the stream, which is disposed when the
                            // method returns.
                            return new Bitmap(loaded);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("GetPictureDshowNet : {0}", e);
                    return null;
                }
            }
            #endregion
            #region 制御メソッド
            #region 再生位置制御
            /// <summary>
            /// 再生
            /// </summary>
            /// <returns>成否</returns>
            public bool Play()
            {
                // With no current index, the first item is played. An empty front list returns
                // false.
                if (currentIndex < 0)
                {
                    if (playList[0].Count > 0)
                    {
                        currentIndex = 0;
                        Play(currentIndex);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // A stopped item is reloaded from the start and a paused one is resumed
                    // through Pause; a playing item is left as it is.
                    switch (PlayState)
                    {
                        case PLAYSTATE.STOPPED:
                            return Play(currentIndex);
                        case PLAYSTATE.PAUSED:
                            return Pause();
                    }
                    return true;
                }
            }
            /// <summary>
            /// 一時停止
            /// </summary>
            /// <returns>成否</returns>
            public bool Pause()
            {
                // Toggles: paused becomes running and running becomes paused. In any other state
                // only the elapsed-time origin is reset.
                if (mediaControl == null)
                {
                    return false;
                }
                switch (PlayState)
                {
                    case PLAYSTATE.PAUSED:
                        //音量を再設定してから再開する
                        Volume = Volume;
                        mediaControl.Run();
                        break;
                    case PLAYSTATE.PLAYING:
                        mediaControl.Pause();
                        PlayPosition = PlayPosition;		//再生位置を再設定して、経過時間の起点を更新する
                        break;
                }
                // After either toggle, the origin of emulated fast playback is the current
                // position.
                dLastTime = PlayPosition;
                sw.Start();
                return true;
            }
            /// <summary>
            /// 指定インデックスの指定位置から再生
            /// </summary>
            /// <param name="index">プレイリストのインデックス</param>
            /// <param name="sec_">再生開始位置</param>
            /// <returns>成否</returns>
            public bool Play(int index, double sec_ = 0, bool pauseStart_ = false, bool noAudio_ = false)
            {
                // Negative indexes are refused. An index past the end of a column gives that
                // column an empty path.
                if (index < 0)
                {
                    return false;
                }

                // Stop frees the current graph before the new one is built.
                Stop();

                //再生リストインデックスに対応した動画を再生します。
                List<string> paths = new List<string>();

                // With front list {a, b}, rear list {x} and index 1, paths becomes {b, ""}.
                for (int i = 0; i < playList.Count; i++)
                {
                    if (index <= playList[i].Count - 1)
                    {
                        paths.Add(playList[i][index]);
                    }
                    else
                    {
                        paths.Add(string.Empty);
                    }
                }

                // The outcome of the load is not passed on: any index of 0 or more returns true.
                Play(paths, sec_, pauseStart_, noAudio_);

                return true;
            }
            /// <summary>
            /// 停止
            /// </summary>
            /// <returns>成否</returns>
            public bool Stop()
            {
                // Without a graph there is nothing to stop, and false is returned.
                if (mediaControl == null) return false;

                // The graph is freed rather than stopped in place, so the next Play rebuilds it.
                // The playlists and currentIndex are kept.
                FreeResource();

                PlayPosition = 0f;		//再生位置を戻す

                // Sent synchronously to DSNP's own window, where WndProc ends the message without
                // any action.
                SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, 9999, LPARAM_USER_STOP);

                return true;
            }
            /// <summary>
            /// コマ送り
            /// </summary>
            public bool Fwd()
            {
                    // Only a paused or playing file can step.
                    if (PlayState == PLAYSTATE.STOPPED || PlayState == PLAYSTATE.UNLOAD)
                    {
                        return false;
                    }

                if (mediaPosition == null) return false;
                if (mediaControl == null) return false;

                Render target;
                // Steps the main render of the current mode: renders[1] for REAR and REAR_FRONT,
                // and renders[0] otherwise.
                switch(playerScreen)
                {
                    case PLAYERSCREEN.REAR_FRONT:
                    case PLAYERSCREEN.REAR:
                        target = renders[1];
                        break;
                    default:
                        target = renders[0];
                        break;
                }
                if (target == null) return false;


                // Pauses first, so each call leaves the file paused one frame later.
                if (PlayState == PLAYSTATE.PLAYING)
                {
                    Pause();
                }


                // When LavVideoEnabled is true, the step is a seek by one frame time. At 25 fps
                // from 3.96 s, x is 4.0 up to rounding error; a value within 0.0001 below a whole
                // second is raised to that second.
                if (target.LavVideoEnabled == true)
                {
                    if (target.FrameTime > 0f)
                    {
                        double frametime = target.FrameTime;
                        double x = PlayPosition + frametime;
                        // 多くのフォーマットが整数に丸められているようなので、回避処理。ms切り上げ
                        var truncatedPosition = Math.Abs(Math.Ceiling(x) - x) <= 0.0001 ? Math.Ceiling(x) : x;
                        PlayPosition = truncatedPosition;
                        return true;
                    }
                    else
                    {
                        VideoPlayer.Log.Write("Fwd : フレームレート取得失敗");
                        return false;
                    }
                }
                else
                {
                    //フレームステップ中は音声を消す
                    SetVolumeDecibel(-100);
                    // Otherwise the graph's IVideoFrameStep steps one frame. Audio stays at −100
                    // dB until Volume is written again, as Pause does when it resumes.
                    _ = ((IVideoFrameStep)graph).Step(1, target.VideoWindow);
                    return true;
                }
            }


            /// <summary>
            /// コマ戻し
            /// </summary>
            public bool Bwd()
            {
                // Same preconditions and choice of render as Fwd.
                if (PlayState == PLAYSTATE.STOPPED || PlayState == PLAYSTATE.UNLOAD)
                {
                    return false;
                }

                if (mediaPosition == null) return false;
                if (mediaControl == null) return false;

                Render target;
                switch (playerScreen)
                {
                    case PLAYERSCREEN.REAR_FRONT:
                    case PLAYERSCREEN.REAR:
                        target = renders[1];
                        break;
                    default:
                        target = renders[0];
                        break;
                }
                if (target == null) return false;

                if (PlayState == PLAYSTATE.PLAYING)
                {
                    Pause();
                }

                if (target.LavVideoEnabled == true)
                {
                    if (target.FrameTime > 0f)
                    {
                        double frametime = target.FrameTime;
                        // Steps back by seeking. A result within 0.0001 above a whole second is
                        // cut down to it, so 4.04 − 0.04 at 25 fps gives 4.0.
                        double x = PlayPosition - frametime;
                        // 多くのフォーマットが整数に丸められているようなので、回避処理。ms切り捨て
                        var truncatedPosition = Math.Abs(Math.Truncate(x) - x) <= 0.0001 ? Math.Truncate(x) : x;
                        PlayPosition = truncatedPosition;
                        Console.WriteLine("Seek to {0}", PlayPosition);
                        return true;
                    }
                    else
                    {
                        VideoPlayer.Log.Write("Bwd :  フレームレート取得失敗");
                        return false;
                    }
                }
                else
                {
                    // Without that decoder, the step goes to a whole second: from 12.4 s to 12 s,
                    // and from exactly 12 s to 11 s. At 0 s the seek to −1 is clamped to 0.
                    double pos = PlayPosition;
                    if ((pos - (int)pos) > 0)
                    {
                        PlayPosition = (int)pos;
                    }
                    else
                    {
                        PlayPosition = (int)pos - 1;
                    }
                    return true;
                }
            }
            #endregion
            #region 再生リスト制御
            /// <summary>
            /// プレイリスト上の次の動画を再生
            /// </summary>
            /// <returns>成否</returns>
            public bool Next()
            {
                // At the last front entry nothing happens and false is returned.
                if (currentIndex >= Count - 1) return false;

                currentIndex++;
                Play(currentIndex);

                VideoPlayer.Log.Write("Next :  次ファイル : Index {0} に移動", currentIndex);
                return true;
            }
            /// <summary>
            /// プレイリスト上の前の動画を再生
            /// </summary>
            /// <returns>成否</returns>
            public bool Prev()
            {
                // Without a graph, moves back one item if there is one, then plays the current
                // item.
                if (mediaPosition == null)
                {
                    //グラフ再生中でないとき
                    if (currentIndex > 0)
                    {
                        currentIndex--;
                    }
                    Play(currentIndex);
                }
                else
                {
                    //グラフ再生中のとき
                    //マイナスインデックスの時は再生しない
                    if (currentIndex < 0 || mediaPosition == null) return false;

                    //最初から再生　かつ　最初の動画でなかった場合　前の動画に戻る
                    if (currentIndex > 0 && PlayPosition < 1)
                    {
                        currentIndex--;
                    }
                    // With a graph, less than 1 s into an item goes back to the previous one, and
                    // otherwise the current item restarts. At 0.6 s into item 3 this plays item 2;
                    // at 5 s it plays item 3 again.
                    Play(currentIndex);
                }
                return true;
            }
            /// <summary>
            /// 再生リストに指定のメディアを追加
            /// </summary>
            /// <param name="filePath">ファイルパス</param>
            /// <param name="clear">既存のリストをクリア</param>
            public void AddPlaylist(string filePath, bool clear = false, int index_ = 0)
            {
                // clear stops playback and empties every column; the path is then appended to
                // column index_, 0 for front and 1 for rear. Adding front a with index_ 0 and rear
                // x with index_ 1 pairs them as item 0.
                if (clear)
                {
                    ClearPlayList();
                }
                playList[index_].Add(filePath);
            }
            /// <summary>
            /// Playlistに指定のメディアを追加
            /// </summary> 
            /// <param name="filePath">パスのリスト</param>
            /// <param name="clear">既存のリストをクリア</param>
            public void AddPlaylist(List<string> filePath, bool clear = false, int index_ = 0)
            {
                if (clear)
                {
                    ClearPlayList();
                }
                // Appends in order to column index_. An item in one column is paired with the
                // other column by position.
                playList[index_].AddRange(filePath);
            }
            /// <summary>
            /// Playlistをクリア
            /// </summary>
            public void ClearPlayList()
            {
                // Stops playback, empties every column, sets currentIndex to −1 and raises both
                // events, so listeners see the unloaded state at once.
                Stop();
                foreach (List<string> playlist in playList)
                {
                    playlist.Clear();
                }
                currentIndex = -1;
                FreeResource();
                MediaChanged?.Invoke(this, new EventArgs());
                StatusChanged?.Invoke(this, new EventArgs());
            }
            #endregion
            #region メッセージプロシージャ
            /// <summary>
            /// メッセージプロシージャ
            /// </summary>
            /// <param name="m">メッセージ格納用</param>
            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    // Double-Click
                    case ((int)WM.WM_LBUTTONDBLCLK):
                        // Collects the visible panels under the cursor. Where the inset overlaps
                        // the main panel, both qualify.
                        List<int> list = new List<int>();
                        for (int i = 0; i < controls.Count; i++)
                        {
                            Control c = controls[i];
                            if (c.Visible)
                            {
                                if (c.ClientRectangle.Contains(c.PointToClient(Cursor.Position)))
                                {
                                    list.Add(i);
                                }
                            }
                        }
                        switch (list.Count)
                        {
                            // With no panel under the cursor, fullScrnIndex becomes −1.
                            case 0:
                                fullScrnIndex = -1;
                                break;
                            case 1:
                                fullScrnIndex = list[0];
                                break;
                            default:
                                // With several panels, the one with the lowest child index, which
                                // is the front of the z-order, wins. VideoPlayer.SetDrawPosition
                                // brings the inset to the front, so the inset is chosen.
                                int lastPos = 65535;
                                var parent = controls[0].Parent;
                                for (int i = 0; i < controls.Count; i++)
                                {
                                    //重なり順で最前面のコントロールを選ぶ
                                    int zindex = parent.Controls.GetChildIndex(controls[i]);
                                    VideoPlayer.Log.Write("control[{0}]  z-index : {1}", i, zindex);
                                    if (zindex < lastPos)
                                    {
                                        lastPos = zindex;
                                        fullScrnIndex = i;
                                        VideoPlayer.Log.Write("fullscreencnt = {0}", i);
                                    }
                                }
                                break;
                        }
                        // fullScrnIndex is updated before subscribers run, so a handler that sets
                        // FullScreen = true gets the panel that was clicked.
                        DoubleClicked?.Invoke(this, new EventArgs());
                        return;
                    // Takes one queued graph event per message, without waiting, and only logs it.
                    case ((int)WM.WM_GRAPHNOTIFY):     //再生状態変化
                        EventCode eventCode;
                        IntPtr param1;
                        IntPtr param2;
                        //イベントを取り出す
                        if (mediaEvent == null || mediaEvent.GetEvent(out eventCode, out param1, out param2, 0) < 0) return;

                        switch (eventCode)
                        {
                            case EventCode.DisplayChanged:
                                VideoPlayer.Log.Write("DisplayChanged {0}, {1}", param1, param2);
                                break;
                            case EventCode.VMRRenderDeviceSet:
                                VideoPlayer.Log.Write("VMRRenderDeviceSet {0}", (int)param1);
                                break;
                            case EventCode.VideoSizeChanged:
                                int param = (int)param1;
                                // The low 16 bits hold the width and the next 16 the height, so
                                // 0x04380780 is logged as 1920x1080.
                                int width = param & 0xFFFF;
                                int height = (param >> 16) & 0xFFFF;
                                VideoPlayer.Log.Write("VideoSizeChanged {0}x{1}", width, height);
                                break;
                            default:
                                try
                                {
                                    // A code with no enum name falls back to logging its number.
                                    string eventCodeName = Enum.GetName(typeof(EventCode), eventCode);
                                    VideoPlayer.Log.Write("GraphNotify : {0}", eventCodeName);
                                }
                                catch
                                {
                                    VideoPlayer.Log.Write("GraphNotify : {0}",eventCode);
                                }
                                break;
                        }
                        return;
                    // DSNP's own notification messages end here without further action.
                    case ((int)WM.WM_MEDIASTOP):       //再生終了
                        break;
                    case ((int)WM.WM_MEDIACHANGE):     //再生動画変更
                        break;
                    case ((int)WM.WM_STATUSCHANGE):    //状態変化
                        break;
                    default:
                        base.WndProc(ref m);
                        break;
                }
            }
            #endregion
            #endregion
            #region プライベートメソッド
            /// <summary>
            /// リソース占有の開放
            /// </summary>
            private void FreeResource()
            {
                //グラフのイベント停止
                mediaControl = null;
                // The notify window is cleared first, so no WM_GRAPHNOTIFY arrives for a graph
                // that is being torn down.
                if (mediaEvent != null)
                {
                    mediaEvent.SetNotifyWindow(IntPtr.Zero, 0, IntPtr.Zero);
                    mediaEvent = null;
                }
                mediaPosition = null;
                //レンダラーの解放
                for (int i = 0; i < renders.Count; i++)
                {
                    // Each Render removes its own filters from the shared graph and releases them.
                    if (renders[i] != null)
                    {
                        renders[i].Dispose();
                        renders[i] = null;
                    }
                }


                if (build != null)
                {
                    build.Abort();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(build);
                    build = null;
                }
                // The graph itself is only dropped here, together with the interfaces cast from it
                // above.
                graph = null;

                // Forces a full garbage collection after each release.
                GC.Collect();
            }
            /// <summary>
            /// Polls GetState in a busy loop until it returns state or timeOut ms pass, then logs
            /// the overrun. Each poll can wait inside GetState itself. Exceptions are logged and
            /// never reach the caller.
            /// </summary>
            public void WaitState(DSNP.PLAYSTATE state, int timeOut = STATE_LOAD_TIMEOUT)
            {
                try
                {
                    TimeCounter measure = new TimeCounter();
                    measure.Start();

                    double interval = timeOut * 0.001;

                    while (measure.ElapsedSec() < interval)
                    {
                        if (state == this.GetState()) return;
                    }

                    VideoPlayer.Log.Write("WaitStete :  Error overtime : {0} [sec]",
                        measure.ElapsedSec());
                    return;
                }
                catch (Exception e)
                {
                    VideoPlayer.Log.Write("WaitStete :  Error catch exception : {0}", e);
                    return;
                }
            }
            /// <summary>
            /// 全画面表示
            /// </summary>
            /// <param name="full">全画面表示するか</param>
            private void SetFullScreen(bool full, int index_)
            {
                // With full, the render moves to the full-screen panel with the zoom reset to 1 at
                // the centre. Otherwise it returns to its panel with the saved zoom.
                if (full)
                {
                    SetDrawTarget(fullWnd.PanelPlayer, index_);
                    multi = 1;
                    centerX = centerY = 0.5f;
                    SetDrawPosition(index_);
                }
                else
                {
                    SetDrawTarget(normalScrnControl,index_);
                    multi = normalMulti;
                    centerX = normalRateX;
                    centerY = normalRateY;
                    SetDrawPosition(index_);
                }
                PLAYSTATE state = PlayState;
                // The panel at index_ is shown only while a file is paused or playing.
                controls[index_].Visible = (state == PLAYSTATE.PAUSED || state == PLAYSTATE.PLAYING);
            }
            /// <summary>
            /// 音量をdBで指定する
            /// </summary>
            /// <param name="db"></param>
            private void SetVolumeDecibel(double db)
            {

                // Above 4×, every render's audio is set to −10000, which is silence in
                // IBasicAudio's hundredths of a dB, and db is ignored.
                if (speed > 4)
                {
                    foreach (var render in renders)
                    {
                        if (render != null)
                        {
                            if (render.BasicAudio != null)
                            {
                                render.BasicAudio.put_Volume(-10000);
                            }
                        }
                    }
                    return;
                }

                // Renders that have audio, in slot order. With one, it gets the volume; with two,
                // only the main one gets it and the other is muted.
                var availableRenders = renders.Where(d => d != null && d.HasAudio).ToList();
                switch (availableRenders.Count)
                {
                    case 1:
                        // IBasicAudio takes hundredths of a dB, so −6 dB becomes −600.
                        availableRenders[0].BasicAudio.put_Volume((int)(db * 100.0));
                        break;
                    case 2:
                        //0:フロントメイン 1:リアメイン
                        if (playerScreen == PLAYERSCREEN.FRONT_REAR)
                        {
                            // In FRONT_REAR the first render with audio, the front one, is heard;
                            // in every other mode the second one is.
                            availableRenders[1].BasicAudio.put_Volume(-10000);
                            availableRenders[0].BasicAudio.put_Volume((int)(db * 100.0));
                        }
                        else
                        {
                            availableRenders[0].BasicAudio.put_Volume(-10000);
                            availableRenders[1].BasicAudio.put_Volume((int)(db * 100.0));
                        }
                        break;
                }
            }
            #endregion
            #region プライベートイベントハンドラ
            /// <summary>
            /// タイマーイベントハンドラ、状態変化確認、再生終了確認
            /// </summary>
            private void Timer_Tick(object sender, EventArgs e)
            {
                // The timer is stopped on entry and restarted in finally, so a slow tick, or a
                // Play started from it, never overlaps another tick.
                timer.Stop();
                try
                {
                    // Queries the graph every tick, which refreshes the cache that PlayState and
                    // the rest of the class read.
                    var state = GetState();
                    // MediaChanged fires once for each new index while a file is listed.
                    if (previous != currentIndex && state != PLAYSTATE.UNLOAD)
                    {
                        Log.Write("Timer_Tick :  DSNP send MediaChanged message");
                        previous = currentIndex;
                        MediaChanged?.Invoke(this, new EventArgs());
                    }
                    if (state != previousState)
                    {
                        previousState = state;
                        Log.Write("Timer_Tick :  DSNP send StatusChanged message");
                        StatusChanged?.Invoke(this, new EventArgs());
                    }

                    // Without a graph or any render there is nothing to watch, and the emulation
                    // origin is reset.
                    if (graph == null || mediaPosition == null || renders.Where(d => d != null).Count() == 0)
                    {
                        dLastTime = 0.0d;
                        return;
                    }
                    // MediaLength is 0 when nothing is listed; both the end check and the
                    // emulation need a positive duration.
                    double duration = MediaLength;
                    if (duration > 0)
                    {
                        double pos = PlayPosition;
                        double rate;
                        // rate is the rate the graph actually runs at, which is 1.0 after a
                        // refused fast rate.
                        mediaPosition.get_Rate(out rate);
                        // End of file means the position has reached the duration while the file
                        // is playing.
                        if (PlayState == PLAYSTATE.PLAYING && duration <= pos)
                        {
                            if (currentIndex == playList[0].Count - 1)//リストの最後の動画
                            {
                                Log.Write("Timer_Tick :  DSNP send MediaStop message (last file)");


                                // wParam of WM_MEDIASTOP is the index that just finished.
                                // ALL_REPEAT restarts from item 0, and ONE_REPEAT replays the last
                                // item.
                                switch (repeat)
                                {
                                    // ALL hides the video windows and stops at the end of the
                                    // list, as ONE does.
                                    case (REPEATMODE.ALL):
                                        SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, currentIndex, LPARAM_LIST_LAST);
                                        foreach (var render in renders)
                                        {
                                            if (render != null)
                                            {
                                                render.VideoWindow.put_Visible(OABool.False);
                                            }
                                        }
                                        Stop();
                                        break;
                                    case (REPEATMODE.ALL_REPEAT):
                                        SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, currentIndex, LPARAM_LIST_LAST);
                                        Play(0);
                                        break;
                                    case (REPEATMODE.ONE):
                                        SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, currentIndex, LPARAM_LIST_LAST);
                                        foreach (var render in renders)
                                        {
                                            if (render != null)
                                            {
                                                render.VideoWindow.put_Visible(OABool.False);
                                            }
                                        }
                                        Stop();
                                        break;
                                    case (REPEATMODE.ONE_REPEAT):
                                        SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, currentIndex, LPARAM_LIST_LAST);
                                        Play(currentIndex);
                                        break;
                                }

                            }
                            else　//リストの最後の動画以外
                            {
                                Log.Write("Timer_Tick :  DSNP send MediaStop message (next file)");

                                // Not the last item: ALL and ALL_REPEAT move to the next item,
                                // ONE_REPEAT replays, and ONE pauses at the end.
                                switch (repeat)
                                {
                                    case (REPEATMODE.ALL):
                                    case (REPEATMODE.ALL_REPEAT):
                                        SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, currentIndex, LPARAM_FILE_LAST);
                                        Next();
                                        break;
                                    case (REPEATMODE.ONE_REPEAT):
                                        SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, currentIndex, LPARAM_FILE_LAST);
                                        Play(currentIndex);
                                        break;
                                    case (REPEATMODE.ONE):
                                        SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, currentIndex, LPARAM_FILE_LAST);
                                        if (this.PlayState == PLAYSTATE.PLAYING)
                                        {
                                            Pause();
                                        }
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // Emulated fast playback, used when the graph runs slower than
                            // requested. Example: with an origin of 10 s, 1.5 s since sw started
                            // and speed 8, elapsed is 22 s, so a real position below 21.65 s is
                            // moved to 22 s.
                            if (speed > rate && state == PLAYSTATE.PLAYING)
                            {
                                //経過時間＝起点位置＋経過秒×再生速度

                                double elapsed = dLastTime + (sw.ElapsedSec() * speed);
                                //見掛け上の再生終端に到達したら、再生位置を終端に設定する
                                if ((dLastTime < duration - SEEK_MARGIN) && (duration - SEEK_MARGIN) <= elapsed)
                                {
                                    // When the computed position first crosses the end minus 0.05
                                    // s, the file is moved to that point and runs out from there
                                    // at the graph's own rate.
                                    PlayPosition = duration - SEEK_MARGIN;
                                }
                                else
                                {
                                    //実際の再生位置が見掛け上の経過時間より遅れていれば再設定する
                                    if (PlayPosition + SEEK_MINIMUM < elapsed)
                                    {
                                        // Seeking through PlayPosition also resets the origin to
                                        // the new position.
                                        PlayPosition = elapsed;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Play sets btimerStop while it runs and clears it at its end, so the timer
                    // stays off only after Dispose.
                    if (btimerStop == false)
                    {
                        timer.Start();
                    }
                }
            }
            /// <summary>
            /// リサイズイベントハンドラ
            /// </summary>
            private void DshowNetPlayer_Resize(object sender, EventArgs e)
            {
                SetDrawPosition();
            }

            /// <summary>
            /// 指定ファイルを再生
            /// </summary>
            /// <param name="paths_">再生ファイル</param>
            /// <param name="sec_">再生開始位置</param>
            /// <param name="pauseStart_">一時停止状態から再生</param>
            /// <param name="noAudio_">音声なし</param>
            /// <returns>再生成功</returns>
            private bool Play(List<string> paths_, double sec_ = 0, bool pauseStart_ = false, bool noAudio_ = false)
            {
                //エラー時指定
                if (paths_ == null || paths_.Count == 0) return false;
                // currentIndex becomes the first position of the front path in the front list, or
                // −1 for an empty path. With a duplicated path, the earlier index is taken.
                currentIndex = string.IsNullOrEmpty(paths_[0]) ? -1 : playList[0].IndexOf(paths_[0]);


                //Render振り分け
                Render.TARGET target1;
                Render.TARGET target2;

                // target1 is the Render.TARGET for the main slot and target2 for the other slot.
                switch (playerScreen)
                {
                    case PLAYERSCREEN.REAR_FRONT:
                    case PLAYERSCREEN.REAR:

                        // In the rear modes with no rear file, the front file moves to slot 1 and
                        // is built as a FRONT target, so it fills the rear panel, which is the
                        // main one. Example: {a, ""} becomes {"", a}.
                        if (string.IsNullOrEmpty(paths_[1]))
                        {
                            //Renderはtarget1 -> target2を描画するため、target2がない場合はpathを入れ替えてtarget1に描画する
                            paths_[1] = paths_[0];
                            paths_[0] = string.Empty;

                            target1 = Render.TARGET.FRONT;
                            target2 = Render.TARGET.REAR;
                        }
                        else
                        {
                            target1 = Render.TARGET.REAR;
                            target2 = Render.TARGET.FRONT;
                        }
                        break;
                    default:
                        target1 = Render.TARGET.FRONT;
                        target2 = Render.TARGET.REAR;
                        break;
                }

                try
                {
                    //リソースの解放
                    FreeResource();


                    //統合グラフの作成
                    graph = (IFilterGraph)((new FilterGraph()));
                    // All three control interfaces are casts of the same graph object, which both
                    // renders join.
                    mediaPosition = graph as IMediaPosition;
                    mediaControl = graph as IMediaControl;
                    mediaEvent = (mediaControl as IMediaEventEx);
                    int hr = 0;

                    int id1;
                    int id2;
                    // id1 is the slot of the main panel in this mode, and id2 is the other slot.
                    switch (playerScreen)
                    {
                        case PLAYERSCREEN.REAR_FRONT:
                        case PLAYERSCREEN.REAR:
                            //renders[1] が動画のメイン描画になる
                            id1 = 1;
                            id2 = 0;
                            break;
                        default:
                            //renders[0] が動画のメイン描画になる
                            id1 = 0;
                            id2 = 1;
                            break;
                    }
                    // The main render is built only if its slot is enabled and its file exists. A
                    // failed Load frees it again.
                    if (rendersEnable[id1] && !string.IsNullOrEmpty(paths_[id1])
                        && File.Exists(paths_[id1]))
                    {
                        renders[id1] = new Render(graph, target1, filterPath, vRenderFront, vRenderRear);

                        bool reverse;
                        
                        // Whether to flip is decided per render, from its Target and the
                        // REVERSESCREEN mode.
                        switch (reversed)
                        {
                            case REVERSESCREEN.FRONT:
                                reverse = renders[id1].Target == Render.TARGET.FRONT;
                                break;
                            case REVERSESCREEN.REAR:
                                reverse = renders[id1].Target == Render.TARGET.REAR;
                                break;
                            case REVERSESCREEN.BOTH:
                                reverse = true;
                                break;
                            default:
                                reverse = false;
                                break;
                        }

                        renders[id1].Reversed = reverse;
                        hr = renders[id1].Load(paths_[id1], noAudio_);

                        if (0 != hr)
                        {
                            renders[id1].Free();
                            renders[id1] = null;
                        }
                    }

                    // Without a main render the load returns false without raising
                    // MediaErrorOccured. The finally block below still runs and restarts the
                    // timer.
                    if (renders[id1] == null)
                    {
                        FreeResource();
                        return false;
                    }

                    // The inset render is optional: a missing file, a disabled slot or a failed
                    // Load leaves its slot null, and playback goes on.
                    if (rendersEnable[id2] && File.Exists(paths_[id2]))
                    {
                        renders[id2] = new Render(graph, target2, filterPath, vRenderFront, vRenderRear);

                        bool reverse;
                        switch (reversed)
                        {
                            case REVERSESCREEN.FRONT:
                                reverse = renders[id2].Target == Render.TARGET.FRONT;
                                break;
                            case REVERSESCREEN.REAR:
                                reverse = renders[id2].Target == Render.TARGET.REAR;
                                break;
                            case REVERSESCREEN.BOTH:
                                reverse = true;
                                break;
                            default:
                                reverse = false;
                                break;
                        }

                        renders[id2].Reversed = reverse;
                        hr = renders[id2].Load(paths_[id2], noAudio_);

                        if (0 != hr)
                        {
                            renders[id2].Free();
                            renders[id2] = null;
                        }
                    }

                    // Every panel stays hidden until the finally block shows the ones that have a
                    // render.
                    foreach (var control in controls)
                    {
                        control.Visible = false;
                    }

                    // The timer is held off while the graph starts, so Timer_Tick never acts on a
                    // half-built graph.
                    btimerStop = true;
                    timer.Stop();

                    // From here on, graph events post WM_GRAPHNOTIFY to this window.
                    mediaEvent.SetNotifyWindow(this.Handle, (int)WM.WM_GRAPHNOTIFY, IntPtr.Zero);
                    Log.Write("Play : 再生速度設定");
                    // Audio is muted during preroll; the finally block restores audioVolume.
                    SetVolumeDecibel(-100.0d);
                    foreach (var render in renders)
                    {
                        if (render != null)
                        {
                            if (render.VideoWindow != null)
                            {
                                render.VideoWindow.put_Visible(OABool.False);
                                //一度ずらしてあげることでフレームが止まらなくなるらしい
                                render.VideoWindow.put_WindowState(DirectShowLib.WindowState.ForceMinimize);
                                render.VideoWindow.put_WindowState(DirectShowLib.WindowState.ShowMinNoActive);
                            }
                        }
                    }

                    // Pausing makes the graph cue its first frames.
                    mediaControl.Pause();

                    var state = FilterState.Stopped;

                    waitSw.Restart();
                    while (true)
                    {
                        // Each round waits up to 100 ms in GetState, plus 50 ms of sleep. The loop
                        // leaves on Paused or after VIDEO_LOAD_TIMEOUT, 3 s, and playback goes on
                        // in either case.
                        hr = mediaControl.GetState(100, out state);
                        Log.Write("GetState: 0x{0:X8}", hr);
                        if (hr == 0)
                        {
                            Log.Write("FilterState: {0}", state);
                            if (state == FilterState.Paused)
                            {
                                Log.Write("Rendering Completed.");
                                break;
                            }
                        }
                        // 3秒経ったらタイムアウト
                        if (waitSw.ElapsedMilliseconds > VIDEO_LOAD_TIMEOUT)
                        {
                            Log.Write("GetState Timeout! Break and go next");
                            break;
                        }
                        Log.Write("GetState incompleted. Wait next cycle");
                        Thread.Sleep(50);
                    }
                    waitSw.Stop();
                    // Refreshes the cached state. MediaChanged then reports the new file, whose
                    // video size is now known.
                    GetState();

                    //動画規格が確定するはずなので、各所に伝達
                    MediaChanged?.Invoke(this, new EventArgs());

                    //ウィンドウ制御
                    SetDrawTarget();
                    Log.Write("Play : SetDrawTarget 完了");
                    SetDrawPosition();
                    Log.Write("Play : SetDrawPosition 完了");

                    //再生開始モードで再生処理を分岐
                    if (pauseStart_)
                    {
                        // A paused start runs the graph until PLAYING, pauses it again and only
                        // then seeks, so the file ends up paused at sec_.
                        Log.Write("Play : Puase状態で開始");
                        mediaControl.Run();
                        WaitState(PLAYSTATE.PLAYING, VIDEO_LOAD_TIMEOUT);
                        mediaControl.Pause();
                        WaitState(PLAYSTATE.PAUSED, VIDEO_LOAD_TIMEOUT);
                        Log.Write("Play : 指定位置にシーク");
                        if (sec_ > 0)
                        {
                            // Seeks directly, so the SEEK_MARGIN clamp of PlayPosition does not
                            // apply here. A sec_ of 0 or less keeps the start.
                            mediaPosition.put_CurrentPosition(sec_);
                        }
                        nowState = PLAYSTATE.PAUSED;
                    }
                    else
                    {
                        Log.Write("Play : Play状態で開始");
                        mediaControl.Run();
                        WaitState(PLAYSTATE.PLAYING, VIDEO_LOAD_TIMEOUT);
                        Log.Write("Play : 指定位置にシーク");
                        if (sec_ > 0)
                        {
                            mediaPosition.put_CurrentPosition(sec_);
                        }
                        nowState = PLAYSTATE.PLAYING;

                    }

                    //再生開始後に経過時間の計測を開始する
                    sw.Start();
                    // Emulated fast playback measures from this position.
                    dLastTime = PlayPosition;
                    return true;
                }
                catch
                {
                    // Any exception while building or starting raises MediaErrorOccured and frees
                    // the graph, and false is returned.
                    MediaErrorOccured?.Invoke(this, new EventArgs());
                    FreeResource();
                    return false;
                }
                finally
                {
                    // Runs on success and on failure alike: it restores the caller's volume and
                    // applies the rate again, which may fall back to 1.0 and emulate. It then
                    // restarts the timer and shows the panels that have a render.
                    Log.Write("Play : 音量設定");
                    SetVolumeDecibel(audioVolume);
                    Log.Write("Play : 再生速度設定");
                    Rate = speed;
                    btimerStop = false;
                    timer.Start();
                    // renders and controls share indexes, so a panel is shown only when its render
                    // exists.
                    for(int i=0;i< controls.Count; i++)
                    {
                        if(!(renders[i]==null))
                        {
                            controls[i].Visible = true;
                        }
                    }
                }
            }
            #endregion

            /// <summary>
            /// Layout defaults only; the constructor overrides the border, docking and location.
            /// </summary>
            private void InitializeComponent()
            {
                this.SuspendLayout();
                this.ClientSize = new System.Drawing.Size(284, 236);
                this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                this.Name = "DshowNetPlayer";
                this.ResumeLayout(false);
            }

            /// <summary>
            /// 全画面表示用ウィンドウ
            /// </summary>
            private class FullWindow : Form, IMessageFilter
            {
                /// <summary>
                /// The owning DSNP, called back when the window is shown, closed or resized.
                /// </summary>
                private readonly DSNP parent;
                /// <summary>
                /// Slot of the render moved into this window, passed to the parent's SetFullScreen
                /// and SetDrawPosition.
                /// </summary>
                private readonly int playerIndex;
                /// <summary>
                /// Panel filling the window, which becomes the render's draw target.
                /// </summary>
                private Panel pnlFull = new Panel();

                /// <summary>
                /// Only WM_KEYDOWN and WM_LBUTTONDOWN are acted on, in PreFilterMessage.
                /// </summary>
                private enum WM : int
                {
                    WM_KEYDOWN = 0x0100,
                    WM_KEYUP = 0x0101,
                    WM_LBUTTONDOWN = 0x0201,
                    WM_LBUTTONUP = 0x0202,
                    WM_LBUTTONDBLCLK = 0x0203,
                    WM_RBUTTONDOWN = 0x0204,
                    WM_RBUTTONUP = 0x0205,
                    WM_RBUTTONDBLCLK = 0x0206,
                    WM_MBUTTONDOWN = 0x0207,
                    WM_MBUTTONUP = 0x0208,
                    WM_MBUTTONDBLCLK = 0x0209,
                    WM_MOUSEWHEEL = 0x020A,
                    WM_MOUSEHWHEEL = 0x020E,
                    WM_PARENTNOTIFY = 0x0210,
                }

                /// <summary>
                /// c_ is not stored. DSNP.FullScreen sets the window's position and size before
                /// showing it.
                /// </summary>
                public FullWindow(DSNP parent, Control c_, int index_ = 0)
                {
                    this.BackColor = System.Drawing.Color.Black;
                    this.FormBorderStyle = FormBorderStyle.None;
                    this.StartPosition = FormStartPosition.Manual;
                    this.ShowInTaskbar = false;
                    this.ShowIcon = false;
                    this.parent = parent;
                    this.playerIndex = index_;
                    this.Controls.Add(pnlFull);
                    pnlFull.Dock = DockStyle.Fill;
                    this.FormClosing += new FormClosingEventHandler(FullWindow_FormClosing);
                    this.SizeChanged += new EventHandler(FullWindow_Resized);
                    this.Click += new EventHandler(FullWindow_Click);
                    this.Shown += new EventHandler(FullWindow_Shown);
                    // Filters messages for the whole UI thread, not only for this window, until
                    // Dispose removes the filter.
                    Application.AddMessageFilter(this);
                }

                public Panel PanelPlayer
                {
                    get { return pnlFull; }
                    set { pnlFull = value; }
                }

                /// <summary>
                /// キー押下・左クリックで全画面を閉じる
                /// </summary>
                public bool PreFilterMessage(ref Message m)
                {
                    // While the window is visible, any key press or left click anywhere in the
                    // application closes full screen. Returning true keeps the message from
                    // reaching its target.
                    if (!this.Visible) return false;
                    switch (m.Msg)
                    {
                        case (int)WM.WM_KEYDOWN:
                        case (int)WM.WM_LBUTTONDOWN:
                            Close();
                            return true;
                    }
                    return false;
                }

                /// <summary>
                /// Only calls base; DSNP sets the location and size.
                /// </summary>
                protected override void OnVisibleChanged(EventArgs e)
                {
                    base.OnVisibleChanged(e);
                }

                private void FullWindow_Shown(object sender, EventArgs e)
                {
                    // Runs once the modal window is on screen and moves the render into it.
                    parent.SetFullScreen(true, playerIndex);
                }

                private void FullWindow_FormClosing(object sender, FormClosingEventArgs e)
                {
                    // The window is hidden first, then the parent's flag is cleared, and the video
                    // moves back to its panel with the saved zoom.
                    this.Visible = false;
                    parent.FullScreen = false;
                    parent.SetFullScreen(false, playerIndex);
                }

                private void FullWindow_Resized(object sender, EventArgs e)
                {
                    // Redraws only this window's slot.
                    parent.SetDrawPosition(playerIndex);
                }

                private void FullWindow_Click(object sender, EventArgs e)
                {
                    Close();
                }

                protected override void Dispose(bool disposing)
                {
                    // The filter is removed only when disposing is true.
                    if (disposing) Application.RemoveMessageFilter(this);
                    base.Dispose(disposing);
                }
            }
        }
        /// <summary>
        /// QuartzTypeLib実装によるプレイヤー
        /// </summary>
        public class QTLP : Form
        {
            #region Consts
            /// <summary>
            /// lParam values of WM_MEDIASTOP, with the same meanings as in DSNP.
            /// </summary>
            private const int LPARAM_LIST_LAST = 0;		// リストの最後に達した
            private const int LPARAM_FILE_LAST = 1;		// ファイルの最後に達した
            private const int LPARAM_USER_STOP = 2;		// ユーザー操作でファイルが終端した

            private const int EC_COMPLETE = 0x01;	// The graph has completed.  Normal completion.
            private const int EC_USERABORT = 0x02;	/* The user indicated that playback should be
                                                    terminated.  If an application receives
                                                    this, EC_COMPLETE or EC_ERRORABORT may never
                                                    be received and the application needs to
                                                    be prepared to tear down the graph. */
            private const int WS_CHILD = 0x40000000;	// 描画ビデオウィンドウ子ウィンドウ化
            private const int WS_CLIP_CHILDREN = 0x02000000;    //ウィンドウ画像更新を制限
                                                                 //親画像の強制再描画中、
                                                                 //この子ウィンドウへの描画をブロックして、
                                                                 //ウィンドウ更新のループを防ぐ

            public enum WindowStyle
            {
                WS_HSCROLL = 0x00100000,
                WS_VSCROLL = 0x00200000,
                WS_DLGFRAME = 0x00400000,
                WS_BORDER = 0x00800000,
                WS_CAPTION = 0x00C00000,
                WS_CHILD = 0x40000000
            }

            /// <summary>
            /// Longest wait, in ms, for the graph to reach PAUSED after Play starts it.
            /// </summary>
            private const int VIDEO_LOAD_TIMEOUT = 5000;
            private const int STATE_LOAD_TIMEOUT = 500;
            private const int TIMER_INTERVAL = 30;  //30ms = 約33fps
            private const double SEEK_MARGIN = 0.05;
            private const double SEEK_MINIMUM = 0.35;

            /// <summary>
            /// Class id passed to Marshal.GetTypeFromCLSID to create each graph in Play and in
            /// GetVideoLength.
            /// </summary>
            private static readonly Guid clsidFilgraphManager = new Guid("E436EBB3-524F-11CE-9F53-0020AF0BA770");

            /// <summary>
            /// Same order as VideoPlayer.PLAYSTATE; GetState casts the graph's integer state
            /// straight into it.
            /// </summary>
            public enum PLAYSTATE
            {
                STOPPED,
                PAUSED,
                PLAYING,
                UNLOAD,
            }
            public enum WM : uint
            {
                WM_LBUTTONDOWN = 0x0201,        //鼠标左键按下的消息
                WM_LBUTTONUP = 0x0202,        //鼠标左键抬起的消息
                WM_LBUTTONDBLCLK = 0x0203,      //双击左键的消息



                WM_APP = 0x8000,			// アプリケーション定義のメッセージ

                WM_GRAPHNOTIFY,    // グラフの再生状態変更
                WM_MEDIASTOP,	   // 再生終了時
                WM_MEDIACHANGE,	   // 再生動画が変わった
                WM_STATUSCHANGE,	// グラフの再生状態が変わった
            }
            public enum REPEATMODE
            {
                ALL,
                ALL_REPEAT,
                ONE,
                ONE_REPEAT
            }
            #endregion
            #region TimeFuncDLL
            /// <summary>
            /// Same stopwatch as DSNP's TimeCounter.
            /// </summary>
            private class TimeCounter
            {
                [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
                public static extern bool QueryPerformanceCounter(ref Int64 lpPerformanceCount);

                [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
                public static extern bool QueryPerformanceFrequency(ref Int64 lpFrequency);

                private Int64 startCounter = 0;

                /// <summary>
                /// 測定開始
                /// </summary>
                public void Start()
                {
                    QueryPerformanceCounter(ref startCounter);
                }

                /// <summary>
                /// Startを実行してからの時間[秒]を取得
                /// </summary>
                public double ElapsedSec()
                {
                    try
                    {
                        Int64 endCounter = 0;
                        QueryPerformanceCounter(ref endCounter);
                        Int64 pccFreq = 0;
                        QueryPerformanceFrequency(ref pccFreq);
                        return (double)(endCounter - startCounter) / (double)pccFreq;
                    }
                    catch
                    {
                        return TIMER_INTERVAL * 0.001;
                    }
                }
            }
            #endregion
            #region DShow変数
            /// <summary>
            /// The graph object. The interfaces below are casts of it made in Play, and
            /// FreeResource clears them.
            /// </summary>
            private QuartzTypeLib.FilgraphManager filterGraphManager = null;          // 動画ファイル再生管理
            private QuartzTypeLib.IBasicVideo basicVideo = null;                      // 動画表示サイズなど
            private QuartzTypeLib.IBasicAudio basicAudio = null;                      // 音声を調べる
            private QuartzTypeLib.IMediaPosition mediaPosition = null;                // 再生位置記録
            private QuartzTypeLib.IMediaEventEx mediaEvent = null;                    // 再生状態変化取得
            private QuartzTypeLib.IMediaControl mediaControl = null;                  // 再生制御
            private QuartzTypeLib.IVideoWindow videoWindow = null;                    // 描画先コントロール
            #endregion
            #region 変数
            /// <summary>
            /// Same stop-and-restart pattern as DSNP's timer.
            /// </summary>
            private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            private FullWindow fullWnd = null;
            /// <summary>
            /// A single list of paths; QTLP has no rear column.
            /// </summary>
            private List<string> playList;                              // プレイリスト
            /// <summary>
            /// Starts at 0, and ClearPlayList sets it back to 0.
            /// </summary>
            private int currentIndex;                                   // 再生リストの位置

            /// <summary>
            /// Panel that the video window belongs to. SetDrawTarget records it, and SetFullScreen
            /// swaps it for the full-screen panel and back.
            /// </summary>
            private Control control = null;                             // 描画先コントロール
            private Control normalScrnControl = null;                   // 描画先コントロール

            private double normalRateX = 0.5;                           // 真ん中の描画位置
            private double normalRateY = 0.5;                           // 真ん中の描画位置
            private int normalMulti = 1;                                // 描画倍率

            /// <summary>
            /// Requested rate and volume in dB, with the same meaning as in DSNP.
            /// </summary>
            private double speed = 1.0;                                 // 再生速度
            private double audioVolume = -6.0;                          // 音量(-60 < db < 20, 0で下げ一杯)
            private bool fullScreen = false;                            // フルスクリーン

            private double dLastTime = 0.0d;                            // 時間取得用

            private int previous = -1;
            private PLAYSTATE previousState = PLAYSTATE.UNLOAD;
            private PLAYSTATE nowState = PLAYSTATE.UNLOAD;
            private bool btimerStop = false;

            private REPEATMODE repeat;

            private double centerX = 0.5;
            private double centerY = 0.5;
            private int multi = 1;

            private TimeCounter sw = new TimeCounter();

            [DllImport("user32.dll", EntryPoint = "SendMessageA")]
            private static extern int SendMessage(int hwnd, int msg, int wParam, int lParam);
            #endregion
            #region プロパティ
            #region プロパティ変数
            /// <summary>
            /// 動画の終端（デバイスは−）
            /// </summary>
            public double MediaLength
            {
                // Seconds, from the graph; 0 without one.
                get
                {
                    if (mediaPosition != null)
                    {
                        return mediaPosition.Duration;
                    }
                    else
                    {
                        return 0.00f;
                    }
                }
            }
            /// <summary>
            /// メディアの再生位置
            /// </summary>
            public double PlayPosition
            {
                get
                {
                    if (mediaPosition != null)
                    {
                        return mediaPosition.CurrentPosition;
                    }
                    return 0.00f;
                }
                set
                {
                    // Clamped as in DSNP: with a 60 s length, 75 becomes 59.95.
                    if (mediaPosition != null)
                    {
                        //異常値指定時エラー停止を回避する
                        double setPos = Math.Max(0, Math.Min(this.MediaLength - SEEK_MARGIN, value));

                        //再生開始位置を指定
                        mediaPosition.CurrentPosition = setPos;

                        //経過時間算定の起点を再設定
                        dLastTime = setPos;
                        sw.Start();
                    }
                }
            }
            /// <summary>
            /// メディアの再生速度
            /// </summary>
            public double Rate
            {
                get { return speed; }

                // Through the interop wrapper, a refused rate shows up as an exception rather than
                // a return code. A refused rate above 1.0 is retried at 1.0.
                set
                {
                    speed = value;
                    if (mediaPosition != null)
                    {
                        while (true)
                        {
                            try
                            {
                                mediaPosition.Rate = speed;
                            }
                            catch (Exception e)
                            {
                                //設定できない速度の場合は等速で再試行する
                                Console.WriteLine(e);
                                if (speed <= 1.0f) return;
                                speed = 1.0f;
                                continue;
                            }
                            break;
                        }
                    }
                    //設定速度で再生できなかった場合、見掛け上の経過時間で再生位置を進めるため
                    //経過時間算定の起点をここで再設定する
                    if (speed < value)
                    {
                        // The requested rate is kept in speed, but Timer_Tick emulates it only
                        // above 4×.
                        speed = value;
                        dLastTime = PlayPosition;
                        sw.Start();
                    }
                }
            }
            /// <summary>
            /// 音量を取得又は設定（単位パーセンテージ）
            /// </summary> 
            public double Volume
            {
                // Percentage view of audioVolume; see SetVolumePercentage and GetVolumePercentage.
                get
                {
                    return GetVolumePercentage();
                }

                set
                {
                    SetVolumePercentage(value);
                }
            }
            /// <summary>
            /// プレイリストを取得又は、設定する。
            /// </summary>
            public List<string> PlayList
            {
                get { return playList; }
                set { playList = value; }
            }
            /// <summary>
            /// 再生リストの位置を取得、設定する。
            /// </summary>
            public int CurrentIndex
            {
                get { return currentIndex; }
                set { currentIndex = value; }
            }
            /// <summary>
            /// プーレイリストの数を取得
            /// </summary>
            public int Count
            {
                // One entry per file.
                get { return playList.Count; }
            }
            /// <summary>
            /// 中心位置
            /// </summary>
            public double CenterRateX
            {
                get { return centerX; }
                set { centerX = value; }
            }
            /// <summary>
            /// 中心位置
            /// </summary>
            public double CenterRateY
            {
                get { return centerY; }
                set { centerY = value; }
            }
            /// <summary>
            /// 倍率
            /// </summary>
            public int Multi
            {
                get { return multi; }
                set { multi = value; }
            }
            /// <summary>
            /// 再生中のファイルパスを取得する。
            /// </summary>
            public string FilePath
            {
                get
                {
                    // Empty for an empty list; otherwise the path at currentIndex.
                    if (playList.Count == 0) { return string.Empty; }
                    else return playList[currentIndex];
                }
            }
            /// <summary>
            /// 再生状態を取得する。
            /// </summary>
            public PLAYSTATE PlayState
            {
                get
                {
                    // UNLOAD whenever no graph exists, even when the list is filled; DSNP reports
                    // STOPPED in that case.
                    if (filterGraphManager == null || mediaControl == null) { return PLAYSTATE.UNLOAD; }
                    return nowState;
                }
            }
            /// <summary>
            /// ムービーの再生状態変化に関するインターフェイスを取得する。
            /// </summary>
            public QuartzTypeLib.IMediaEventEx MediaEvent { get { return mediaEvent; } }
            /// <summary>
            /// フルスクリーン表示
            /// </summary>
            public bool FullScreen
            {
                get { return fullScreen; }
                set
                {
                    fullScreen = value;
                    if (fullScreen)
                    {

                        normalScrnControl = control;
                        normalMulti = multi;
                        normalRateX = centerX;
                        normalRateY = centerY;
                        // The window is reused until it is disposed. ShowDialog blocks until it
                        // closes.
                        if (fullWnd == null || fullWnd.IsDisposed) fullWnd = new FullWindow(this);
                        fullWnd.Visible = false;
                        fullWnd.ShowDialog();

                    }
                    else
                    {
                        // Hiding the window resizes it in OnVisibleChanged; its FormClosing
                        // handler moves the video back.
                        fullWnd.Visible = false;
                    }
                }
            }
            /// <summary>
            /// リピート設定
            /// </summary>
            public REPEATMODE Repeat
            {
                get { return repeat; }
                set { repeat = value; }
            }
            #endregion
            #endregion
            #region コンストラクタ・デストラクタ
            /// <summary>
            /// Adds itself as a non-top-level child of control_ and starts the polling timer before
            /// any file is loaded.
            /// </summary>
            public QTLP(Control control_)
            {
                InitializeComponent();
                this.FormBorderStyle = FormBorderStyle.None;
                this.TopLevel = false;

                this.BringToFront();
                this.BackColor = System.Drawing.Color.Black;
                control_.Controls.Add(this);
                playList = new List<string>();

                this.timer.Interval = TIMER_INTERVAL;
                this.timer.Tick += new EventHandler(Timer_Tick);
                btimerStop = false;
                timer.Start();

                fullWnd = new FullWindow(this);

                control = control_;

                this.Dock = System.Windows.Forms.DockStyle.None;
                this.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.Location = Point.Empty;
                // Starts at the full panel size; SetDrawPosition later shrinks the form to the
                // fitted video area.
                this.Size = control.Size;
                speed = 1.0;
                audioVolume = -6.0;

                this.SizeChanged += DSPlayer_Resize;
                this.Visible = true;

                Log.Write("QTLP :  [QuartzTypeLib] player constructor 完了");
            }
            /// <summary>
            /// The timer is stopped before the graph is freed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                btimerStop = true;
                timer.Stop();
                timer.Dispose();
                this.FreeResource();
                playList.Clear();

                base.Dispose(disposing);
            }
            ~QTLP()
            {
                Dispose(false);
            }
            #endregion
            #region イベント

            public event EventHandler MediaChanged = null;
            public event EventHandler StatusChanged = null;
            public event EventHandler MediaErrorOccured = null;
            public event EventHandler DoubleClicked = null;
            #endregion
            #region プロパティメソッド
            /// <summary>
            /// 再生状態取得
            /// </summary>
            /// <returns>状態</returns>
            public PLAYSTATE GetState()
            {
                //グラフが無い場合
                if (filterGraphManager == null || mediaControl == null)
                {
                    // UNLOAD without a graph.
                    nowState = PLAYSTATE.UNLOAD;
                    return nowState;
                }
                else
                {
                    try
                    {
                        int state;
                        // Waits up to 500 ms. An exception also gives UNLOAD.
                        filterGraphManager.GetState(STATE_LOAD_TIMEOUT, out state);
                        nowState = (PLAYSTATE)state;
                        return nowState;
                    }
                    catch
                    {
                        nowState = PLAYSTATE.UNLOAD;
                        return nowState;
                    }
                }
            }
            /// <summary>
            /// このオブジェクトを再生ウィンドウ指定に使用する
            /// </summary>
            public void SetDrawTarget(Control ctrl)
            {
                // Makes the video window a child of ctrl and routes its mouse messages to this
                // form, where WndProc raises DoubleClicked. Failures are logged.
                try
                {
                    control = ctrl;
                    //描画ターゲットオーナーを主ウィンドウに変更
                    videoWindow.Owner = (int)ctrl.Handle;
                    //描画ビデオウィンドウ子ウィンドウ化
                    videoWindow.WindowStyle = WS_CHILD;
                    // マウスメッセージを受け取るために
                    videoWindow.MessageDrain = (int)(this.Handle);
                    videoWindow.SetWindowForeground(0);
                }
                catch (Exception ex)
                {
                    VideoPlayer.Log.Write("SetDrawTarget :  描画ターゲットを指定できない : {0}", ex);
                    return;
                }
            }
            /// <summary>
            /// グラフの描画位置、サイズを設定
            /// </summary>
            public void SetDrawPosition()
            {
                // With no video, or while stopped, there is nothing to place.
                if (basicVideo == null)
                {
                    return;
                }
                Size imgSize = VideoSize();
                if (imgSize == Size.Empty)
                {
                    return;
                }

                // Same zoom crop as DSNP, but QTLP never mirrors it.
                int w = imgSize.Width / multi;
                int h = imgSize.Height / multi;
                int c_x = (int)(imgSize.Width * centerX);
                int c_y = (int)(imgSize.Height * centerY);
                int left = Math.Max(c_x - w / 2, 0);
                int top = Math.Max(c_y - h / 2, 0);

                try
                {
                    if (basicVideo == null)
                    {
                        return;
                    }
                    basicVideo.SetSourcePosition(left, top, w, h);
                    if (!fullScreen)
                    {
                        //垂直もしくは水平でピッタリくるように倍率を合わせる
                        double rateX = (double)control.Width / imgSize.Width;
                        double rateY = (double)control.Height / imgSize.Height;
                        int w2 = (int)(Math.Min(rateX, rateY) * imgSize.Width);
                        int h2 = (int)(Math.Min(rateX, rateY) * imgSize.Height);

                        // Unlike DSNP, this form itself is resized to the fitted rectangle and
                        // centred in the panel, and the video window takes the same position and
                        // size.
                        this.Location = new Point((control.Width - w2) / 2, (control.Height - h2) / 2);
                        this.Size = new Size(w2, h2);
                        //動画の大きさを変更
                        basicVideo.SetDestinationPosition(0, 0, this.Size.Width, this.Size.Height);

                        //描画位置を設定
                        videoWindow.SetWindowPosition(this.Location.X, this.Location.Y, this.Size.Width, this.Height);
                    }
                    else
                    {
                        // Full screen keeps the crop computed above; SetFullScreen makes that crop
                        // the whole frame by setting multi to 1.
                        Size wndSize = Screen.GetBounds(fullWnd.Location).Size;
                        double rateX = (double)wndSize.Width / imgSize.Width;
                        double rateY = (double)wndSize.Height / imgSize.Height;
                        int w2 = (int)(Math.Min(rateX, rateY) * imgSize.Width);
                        int h2 = (int)(Math.Min(rateX, rateY) * imgSize.Height);

                        //描画先を移動
                        basicVideo.SetDestinationPosition((wndSize.Width - w2) / 2, (wndSize.Height - h2) / 2, w2, h2);

                        //ウィンドウの大きさ合わせ
                        videoWindow.SetWindowPosition(0, 0, wndSize.Width, wndSize.Height);
                    }

                }
                catch (Exception ex)
                {
                    VideoPlayer.Log.Write("SetDrawPosition :  Error catch exception : {0}", ex);
                }
            }

            /// <summary>
            /// おのおのメディアに適した VideoSize を取得する
            /// </summary>
            public Size VideoSize()
            {
                // Empty with no video, while stopped or unloaded, or when the graph throws.
                if (basicVideo == null)
                {
                    return Size.Empty;
                }
                PLAYSTATE state = PlayState;
                if (state == PLAYSTATE.STOPPED || state == PLAYSTATE.UNLOAD)
                {
                    return Size.Empty;
                }
                try
                {
                    int width;
                    int height;
                    (filterGraphManager as QuartzTypeLib.IBasicVideo).GetVideoSize(out width, out height);
                    return new Size(width, height);

                }
                catch
                {
                    return Size.Empty;
                }
            }
            /// <summary>
            /// キャプチャの取得
            /// </summary>
            /// <returns></returns>
            public System.Drawing.Image GetPicture()
            {
                // Needs a converter program with the fixed name in the executable's folder;
                // without it the result is null. The picture is never flipped.
                if (basicVideo == null)
                {
                    return null;
                }

                Image image = null;
                try
                {
                    string path = Path.Combine(Application.StartupPath, "ThumCreate.exe");
                    if (File.Exists(path))
                    {

                        image = ImgDump.GetPicture(path, false, FilePath, PlayPosition, 0, 0);
                    }
                    else
                    {
                        return null;
                    }

                    //外部プログラムからのキャプチャに失敗した場合、何も返さないでリターン
                    if (image == null)
                    {
                        return null;
                    }

                    // Same crop as DSNP's GetPicture, without mirroring.
                    int w = image.Width / multi;
                    int h = image.Height / multi;
                    int c_x = (int)(image.Width * centerX);
                    int c_y = (int)(image.Height * centerY);
                    int left = Math.Max(c_x - w / 2, 0);
                    int top = Math.Max(c_y - h / 2, 0);
                    Rectangle rect = new Rectangle(left, top, w, h);

                    System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(w, h);

                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        g.DrawImage(
                            image,
                            new Rectangle(0, 0, bmp.Width, bmp.Height),
                            rect,
                            System.Drawing.GraphicsUnit.Pixel
                            );
                    }
                    image.Dispose();

                    return bmp;
                }
                catch (Exception e)
                {
                    Console.WriteLine("キャプチャ失敗 : {0}", e);
                    return null;
                }
                finally
                {
                    if (image != null) image.Dispose();
                }

            }
            #endregion
            #region 制御メソッド
            #region 再生位置制御
            /// <summary>
            /// 再生
            /// </summary>
            /// <returns>成否</returns>
            public bool Play()
            {
                // With no graph, the item at index 0 is played. An empty list returns false.
                if (filterGraphManager == null)
                {
                    if (playList.Count > 0)
                    {
                        currentIndex = 0;
                        return Play(playList[currentIndex], 0);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    switch (PlayState)
                    {
                        // A stopped file restarts the current item from 0; a paused one resumes.
                        case PLAYSTATE.STOPPED:
                            return Play(currentIndex, 0);
                        case PLAYSTATE.PAUSED:
                            return Pause();
                    }
                    return true;
                }
            }
            /// <summary>
            /// 一時停止
            /// </summary>
            /// <returns>成否</returns>
            public bool Pause()
            {
                // Toggles between paused and running. After either, the emulation origin is reset.
                if (filterGraphManager == null)
                {
                    return false;
                }
                switch (PlayState)
                {
                    case PLAYSTATE.PAUSED:
                        filterGraphManager.Run();
                        break;
                    case PLAYSTATE.PLAYING:
                        filterGraphManager.Pause();
                        break;
                }
                dLastTime = PlayPosition;
                sw.Start();
                return true;
            }
            /// <summary>
            /// 指定インデックスの指定位置から再生
            /// </summary>
            /// <param name="index">プレイリストのインデックス</param>
            /// <param name="pos">再生開始位置</param>
            /// <param name="pauseStart_">一時停止状態から再生</param>
            /// <param name="noAudio_">音声なし</param>
            /// <returns>成否</returns>
            public bool Play(int index, double pos = 0, bool pauseStart_ = false, bool noAudio_ = false)
            {
                // An index at or past the end of the list is refused.
                if (playList.Count <= index) { return false; }
                return Play(playList[index], pos, pauseStart_, noAudio_);
            }
            /// <summary>
            /// 停止
            /// </summary>
            /// <returns>成否</returns>
            public bool Stop()
            {
                // Stops the graph, rewinds it, hides the video window and drops the audio and
                // video interfaces, so Timer_Tick and SetDrawPosition do nothing until the next
                // Play. The graph itself lives on until FreeResource.
                if (filterGraphManager == null || mediaPosition == null)
                {
                    return false;
                }
                filterGraphManager.Stop();
                PlayPosition = 0.0;
                if (videoWindow != null)
                {
                    videoWindow.Visible = 0;
                }
                basicAudio = null;
                basicVideo = null;
                SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, 9999, LPARAM_USER_STOP);
                return true;
            }
            /// <summary>
            /// コマ送り
            /// </summary>
            public bool Fwd()
            {
                // Only a paused or playing file that has video can step.
                if (mediaPosition == null) return false;
                if (mediaControl == null || basicVideo == null)
                {
                    return false;
                }

                if (PlayState == PLAYSTATE.STOPPED || PlayState == PLAYSTATE.UNLOAD)
                {
                    return false;
                }
                if (PlayState == PLAYSTATE.PLAYING)
                {
                    Pause();
                }
                // AvgTimePerFrame is in seconds, 0.04 at 25 fps. The seek goes through the clamped
                // PlayPosition.
                PlayPosition += basicVideo.AvgTimePerFrame;
                return true;
            }
            /// <summary>
            /// コマ戻し
            /// </summary>
            public bool Bwd()
            {
                if (mediaPosition == null) return false;
                if (mediaControl == null || basicVideo == null)
                {
                    return false;
                }

                if (PlayState == PLAYSTATE.STOPPED || PlayState == PLAYSTATE.UNLOAD)
                {
                    return false;
                }
                if (PlayState == PLAYSTATE.PLAYING)
                {
                    Pause();
                }
                PlayPosition -= basicVideo.AvgTimePerFrame;
                return true;
            }
            #endregion
            #region 再生リスト制御
            /// <summary>
            /// プレイリスト上の次の動画を再生
            /// </summary>
            /// <returns>成否</returns>
            public bool Next()
            {
                // Skips empty entries: from index 0 in {a, "", c} it plays c. At the last entry
                // the index stays the same and the item is replayed.
                if (mediaPosition == null)
                {
                    return false;
                }
                //パスが空でない次のファイルまで進める
                while (currentIndex < playList.Count - 1)
                {
                    currentIndex++;
                    if (string.IsNullOrEmpty(playList[currentIndex])) continue;
                    break;
                }
                Play(currentIndex);
                VideoPlayer.Log.Write("Next :  次ファイルt: Index {0} に移動", currentIndex);
                return true;
            }
            /// <summary>
            /// プレイリスト上の前の動画を再生
            /// </summary>
            /// <returns>成否</returns>
            public bool Prev()
            {
                // Same rules as DSNP.Prev: less than 1 s into an item goes back one item, and
                // otherwise the item restarts.
                if (mediaPosition == null)
                {
                    //グラフ再生中でないとき
                    if (currentIndex > 0)
                    {
                        currentIndex--;
                    }
                    Play(currentIndex);
                }
                else
                {
                    //グラフ再生中のとき
                    //マイナスインデックスの時は再生しない
                    if (currentIndex < 0 || mediaPosition == null) return false;

                    //最初から再生　かつ　最初の動画でなかった場合　前の動画に戻る
                    if (currentIndex > 0 && PlayPosition < 1)
                    {
                        currentIndex--;
                    }
                    Play(currentIndex);
                }
                return true;
            }
            /// <summary>
            /// Playlistに指定のメディアを追加
            /// </summary>
            /// <param name="filePath">ファイルパス</param>
            /// <param name="clear">既存のリストをクリア</param>
            public void AddPlaylist(string filePath, bool clear = false)
            {
                // With clear, playback stops and the list is emptied first.
                if (clear)
                {
                    ClearPlayList();
                }
                playList.Add(filePath);
            }
            /// <summary>
            /// Playlistに指定のメディアを追加
            /// </summary>
            /// <param name="filePath">パスのリスト</param>
            /// <param name="clear">既存のリストをクリア</param>
            public void AddPlaylist(List<string> filePath, bool clear = false)
            {
                if (clear)
                {
                    ClearPlayList();
                }
                playList.AddRange(filePath);
            }
            /// <summary>
            /// Playlistをクリア
            /// </summary>
            public void ClearPlayList()
            {
                // Resets the change trackers, so the next load is reported as a new file.
                this.Stop();
                playList.Clear();
                previous = -1;
                previousState = PLAYSTATE.UNLOAD;
                currentIndex = 0;
                FreeResource();
                // Both messages go to QTLP's own window, where WndProc ends them.
                SendMessage((int)this.Handle, (int)WM.WM_MEDIACHANGE, 9999, 0);
                SendMessage((int)this.Handle, (int)WM.WM_STATUSCHANGE, 9999, 0);
            }
            #endregion
            #region フィルタメッセージプロシージャ
            /// <summary>
            /// メッセージプロシージャ
            /// </summary>
            /// <param name="m">メッセージ格納用</param>
            protected override void WndProc(ref Message m)
            {
                // A double-click that arrives through the video window's message drain becomes
                // DoubleClicked; the custom messages end here.
                switch (m.Msg)
                {
                    // Double-Click
                    case ((int)WM.WM_LBUTTONDBLCLK):
                        DoubleClicked?.Invoke(this, new EventArgs());
                        return;

                    case ((int)WM.WM_GRAPHNOTIFY):     // 再生状態変化
                    case ((int)WM.WM_MEDIASTOP):       // 再生終了
                    case ((int)WM.WM_MEDIACHANGE):     // 再生動画変更
                    case ((int)WM.WM_STATUSCHANGE):    // 状態変化
                        break;
                    default:
                        base.WndProc(ref m);
                        break;
                }
            }
            #endregion
            #endregion
            #region プライベートメソッド
            /// <summary>
            /// リソース占有の開放
            /// </summary>
            private void FreeResource()
            {
                //グラフの開放
                if (filterGraphManager != null)
                {
                    // Stop runs while the graph still exists, before the field is cleared.
                    Stop();
                    filterGraphManager = null;
                }
                basicVideo = null;
                basicAudio = null;
                videoWindow = null;
                //グラフのイベント停止
                if (mediaEvent != null)
                {
                    // Event notification is detached before the interface is dropped.
                    mediaEvent.SetNotifyWindow(0, 0, 0);
                }
                mediaEvent = null;
                mediaPosition = null;

                GC.Collect();
            }
            /// <summary>
            /// Polls GetState, which can wait up to 500 ms per call, until the state matches or
            /// timeOut ms pass. Nothing is logged on a timeout.
            /// </summary>
            public void WaitState(QTLP.PLAYSTATE state, int timeOut = STATE_LOAD_TIMEOUT)
            {
                TimeCounter measure = new TimeCounter();
                measure.Start();

                double interval = timeOut * 0.001;

                while (measure.ElapsedSec() < interval)
                {
                    if (state == this.GetState()) return;
                }
            }
            /// <summary>
            /// 全画面表示
            /// </summary>
            /// <param name="full">全画面表示するか</param>
            private void SetFullScreen(bool full)
            {
                // Same as DSNP.SetFullScreen, but for the single control. At the end, control is
                // the panel the video is now drawn into.
                if (full)
                {
                    SetDrawTarget(fullWnd.PanelPlayer);
                    multi = 1;
                    centerX = centerY = 0.5f;
                    SetDrawPosition();
                }
                else
                {
                    SetDrawTarget(normalScrnControl);
                    multi = normalMulti;
                    centerX = normalRateX;
                    centerY = normalRateY;
                    SetDrawPosition();
                }
                PLAYSTATE state = PlayState;
                control.Visible = (state == PLAYSTATE.PAUSED || state == PLAYSTATE.PLAYING);
            }
            /// <summary>
            /// 音量を%で指定する
            /// </summary>
            /// <param name="percent"></param>
            private void SetVolumePercentage(double percent)
            {
                // Out-of-range values are ignored. 0 becomes −100 dB, and 50 becomes about −6.02
                // dB.
                if (percent < 0 || percent > 100) return;

                double db = percent <= 0 ? -100 : 20.0 * Math.Log10(percent / 100.0);

                //記録
                audioVolume = db;

                SetVolumeDecibel(audioVolume);
            }
            /// <summary>
            /// 音量をdBで指定する
            /// </summary>
            /// <param name="db"></param>
            private void SetVolumeDecibel(double db)
            {
                //記録
                audioVolume = db;

                //音量設定（1/100 dB単位で指定する）
                if (basicAudio != null)
                {
                    // The value is stored even when there is no audio interface, so the next Play
                    // applies it. −6 dB becomes −600. Only NotImplementedException is caught.
                    try
                    {
                        basicAudio.Volume = (int)(audioVolume * 100);
                    }
                    catch (NotImplementedException ex)
                    {
                        VideoPlayer.Log.Write(ex.Message);
                    }
                }
            }
            /// <summary>
            /// 音量を%で取得する
            /// </summary>
            private double GetVolumePercentage()
            {
                // At or below −100 dB this reads 0; −6 dB reads about 50.1.
                double db = this.audioVolume;

                if (db <= -100) return 0;

                return 100.0 * Math.Pow(10, (db / 20.0));
            }
            #endregion
            #region プライベートイベントハンドラ
            /// <summary>
            /// Like DSNP.Timer_Tick, except that SetDrawPosition also runs on each status change,
            /// and end of file is checked whatever the state.
            /// </summary>
            private void Timer_Tick(object sender, EventArgs e)
            {
                timer.Stop();
                try
                {
                    var state = GetState();
                    if (previous != currentIndex && state != PLAYSTATE.UNLOAD)
                    {
                        Log.Write("Timer_Tick :  QTLP send MediaChanged message");
                        previous = currentIndex;
                        MediaChanged?.Invoke(this, new EventArgs());
                    }
                    if (state != previousState)
                    {
                        previousState = state;
                        Log.Write("Timer_Tick :  QTLP send StatusChanged message");
                        SetDrawPosition();
                        StatusChanged?.Invoke(this, new EventArgs());
                    }

                    if (filterGraphManager == null || mediaPosition == null || basicVideo == null)
                    {
                        dLastTime = 0.0d;
                        return;
                    }
                    // Read directly from the graph; the end and emulation checks need it to be
                    // positive.
                    double duration = mediaPosition.Duration;
                    if (duration > 0)
                    {
                        double pos = PlayPosition;
                        if (duration <= pos)
                        {
                            if (currentIndex == playList.Count - 1)//リストの最後の動画
                            {
                                // wParam here is always 9999, whereas DSNP sends the finished
                                // index.
                                SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, 9999, LPARAM_LIST_LAST);
                                Log.Write("Timer_Tick :  QTLP send MediaStop message (last file)");

                                // At the last item, ALL and ONE stop, ALL_REPEAT goes back to item
                                // 0 and ONE_REPEAT replays.
                                switch (repeat)
                                {
                                    case REPEATMODE.ALL_REPEAT:
                                        Play(0);
                                        break;
                                    case REPEATMODE.ONE_REPEAT:
                                        Play(currentIndex);
                                        break;
                                    case REPEATMODE.ALL:
                                    case REPEATMODE.ONE:
                                        this.Stop();
                                        break;
                                }

                            }
                            else　//リストの最後の動画以外
                            {
                                SendMessage((int)this.Handle, (int)WM.WM_MEDIASTOP, 9999, LPARAM_FILE_LAST);
                                Log.Write("Timer_Tick :  QTLP send MediaStop message (next file)");

                                switch (repeat)
                                {
                                    case (REPEATMODE.ALL):
                                    case (REPEATMODE.ALL_REPEAT):
                                        Next();
                                        break;
                                    case (REPEATMODE.ONE_REPEAT):
                                        Play(currentIndex);
                                        break;
                                    case (REPEATMODE.ONE):
                                        if (this.PlayState == PLAYSTATE.PLAYING)
                                        {
                                            Pause();
                                        }
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // Emulation runs only above 4×, whether or not the graph accepted the
                            // rate. Example: with an origin of 30 s, 0.5 s later at 8×, elapsed is
                            // 34 s, so a real position below 33.65 s is moved to 34 s.
                            if (speed > 4.0f && state == PLAYSTATE.PLAYING)
                            {
                                //経過時間＝起点位置＋経過秒×再生速度

                                double elapsed = dLastTime + (sw.ElapsedSec() * speed);
                                if (dLastTime < duration - SEEK_MARGIN)
                                {
                                    if (elapsed < duration - SEEK_MARGIN)
                                    {
                                        //実際の再生位置が見掛け上の経過時間より遅れていれば再設定する
                                        if (pos + SEEK_MINIMUM < elapsed) PlayPosition = elapsed;
                                    }
                                    else
                                    {
                                        //見掛け上の再生終端に到達したら、再生位置を終端に設定する
                                        PlayPosition = duration - SEEK_MARGIN;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (btimerStop == false)
                    {
                        timer.Start();
                    }
                }
            }
            private void DSPlayer_Resize(object sender, EventArgs e)
            {
                SetDrawPosition();
            }

            /// <summary>
            /// 動画の長さを取得する。
            /// </summary>
            /// <param name="path_">対象ファイルパス</param>
            /// <returns>取得した長さ</returns>
            private double GetVideoLength(string path_)
            {
                // Builds a separate graph only to read the duration. Any failure gives 0.
                try
                {
                    QuartzTypeLib.FilgraphManager mgr = (QuartzTypeLib.FilgraphManager)Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(clsidFilgraphManager));
                    mgr.RenderFile(path_);
                    double length = (mgr as QuartzTypeLib.IMediaPosition).Duration;
                    GC.Collect();
                    return length;

                }
                catch
                {
                    return 0;
                }
            }
            /// <summary>
            /// 指定ファイルを再生
            /// </summary>
            /// <param name="path_">再生ファイル</param>
            /// <param name="pos">再生開始位置</param>
            /// <param name="pauseStart_">一時停止状態から再生</param>
            /// <param name="noAudio_">音声なし</param>
            /// <returns>再生成功</returns>
            private bool Play(string path_, double pos, bool pauseStart_ = false, bool noAudio_ = false)
            {
                //指定ファイルのインデックスを再生インデックスにする
                if (playList.IndexOf(path_) >= 0)
                {
                    // The first matching entry becomes the current index, even when the path
                    // appears more than once.
                    currentIndex = playList.IndexOf(path_);

                    try
                    {
                        // The panel stays hidden until the finally block, whatever the result.
                        control.Visible = false;
                        //リソースの解放
                        FreeResource();

                        //統合グラフの作成
                        filterGraphManager = ((QuartzTypeLib.FilgraphManager)(Activator.CreateInstance(System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(clsidFilgraphManager))));
                        // RenderFile lets the graph choose every filter for the file.
                        filterGraphManager.RenderFile(path_);
                        //各種インターフェイスの取得
                        if ((mediaControl = filterGraphManager as QuartzTypeLib.IMediaControl) == null)
                        {
                            VideoPlayer.Log.Write("Play :  mediaControlの生成に失敗");

                        }
                        if ((mediaEvent = filterGraphManager as QuartzTypeLib.IMediaEventEx) == null)
                        {
                            VideoPlayer.Log.Write("Play :  mediaEventの生成に失敗");

                        }
                        if ((mediaPosition = filterGraphManager as QuartzTypeLib.IMediaPosition) == null)
                        {
                            VideoPlayer.Log.Write("Play :  mediaPositionの生成に失敗");

                        }

                        // The video and window interfaces are casts of the graph.
                        videoWindow = filterGraphManager as QuartzTypeLib.IVideoWindow;
                        basicVideo = filterGraphManager as QuartzTypeLib.IBasicVideo;

                        // With noAudio_, the audio interface stays null, so volume writes no
                        // longer reach the graph, although the graph still renders the audio.
                        if (!noAudio_)
                        {
                            basicAudio = filterGraphManager as QuartzTypeLib.IBasicAudio;
                        }
                        else
                        {
                            basicAudio = null;
                        }

                        // The timer is held off while the graph starts.
                        btimerStop = true;
                        timer.Stop();

                        //描画先指定
                        SetDrawTarget(control);

                        //メッセージ受け取るように指示
                        mediaEvent.SetNotifyWindow((int)this.Handle, (int)WM.WM_GRAPHNOTIFY, 0);

                        // Volume and rate are applied before the first Run.
                        SetVolumeDecibel(audioVolume);

                        Rate = speed;

                        // Run followed by Pause prerolls the first frame. MediaChanged is raised
                        // before waiting up to 5 s for PAUSED.
                        filterGraphManager.Run();
                        mediaControl.Pause();

                        MediaChanged?.Invoke(this, new EventArgs());

                        WaitState(PLAYSTATE.PAUSED, VIDEO_LOAD_TIMEOUT);

                        SetDrawPosition();

                        // Without pauseStart_ the graph runs again. nowState is set only here; in
                        // the paused case it comes from GetState.
                        if (!pauseStart_)
                        {
                            mediaControl.Run();
                            nowState = PLAYSTATE.PLAYING;
                        }


                        //再生開始後に経過時間の計測を開始する
                        sw.Start();
                        // The seek goes through the clamp, and its result becomes the emulation
                        // origin.
                        this.PlayPosition = pos;
                        dLastTime = PlayPosition;
                        return true;
                    }
                    catch
                    {
                        // Any exception frees the graph and raises MediaErrorOccured.
                        FreeResource();

                        MediaErrorOccured?.Invoke(this, new EventArgs());
                        return false;
                    }
                    finally
                    {
                        // Always restarts the timer and shows the panel.
                        btimerStop = false;
                        timer.Start();
                        control.Visible = true;
                    }
                }
                else
                {
                    // A path that is not in the list only frees the current graph.
                    FreeResource();
                    return false;
                }
            }
            #endregion

            private void InitializeComponent()
            {
                this.SuspendLayout();
                this.ClientSize = new System.Drawing.Size(284, 236);
                this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                this.Name = "DshowNetPlayer";
                this.ResumeLayout(false);
            }

            /// <summary>
            /// 全画面表示用ウィンドウ
            /// </summary>
            private class FullWindow : Form, IMessageFilter
            {
                /// <summary>
                /// The owning QTLP, called back when the window is shown, closed or resized.
                /// </summary>
                private readonly QTLP parent;
                private Panel pnlFull = new Panel();

                private enum WM : int
                {
                    WM_KEYDOWN = 0x0100,
                    WM_KEYUP = 0x0101,
                    WM_LBUTTONDOWN = 0x0201,
                    WM_LBUTTONUP = 0x0202,
                    WM_LBUTTONDBLCLK = 0x0203,
                    WM_RBUTTONDOWN = 0x0204,
                    WM_RBUTTONUP = 0x0205,
                    WM_RBUTTONDBLCLK = 0x0206,
                    WM_MBUTTONDOWN = 0x0207,
                    WM_MBUTTONUP = 0x0208,
                    WM_MBUTTONDBLCLK = 0x0209,
                    WM_MOUSEWHEEL = 0x020A,
                    WM_MOUSEHWHEEL = 0x020E,
                    WM_PARENTNOTIFY = 0x0210,
                }

                /// <summary>
                /// Registers an application-wide message filter that stays until the window is
                /// disposed.
                /// </summary>
                public FullWindow(QTLP parent)
                {
                    this.BackColor = System.Drawing.Color.Black;
                    this.FormBorderStyle = FormBorderStyle.None;
                    this.StartPosition = FormStartPosition.Manual;
                    this.ShowInTaskbar = false;
                    this.ShowIcon = false;
                    this.parent = parent;
                    this.Controls.Add(pnlFull);
                    pnlFull.Dock = DockStyle.Fill;
                    this.FormClosing += new FormClosingEventHandler(FullWindow_FormClosing);
                    this.SizeChanged += new EventHandler(FullWindow_Resized);
                    this.Click += new EventHandler(FullWindow_Click);
                    this.Shown += new EventHandler(FullWindow_Shown);
                    Application.AddMessageFilter(this);
                }

                public Panel PanelPlayer
                {
                    get { return pnlFull; }
                    set { pnlFull = value; }
                }

                /// <summary>
                /// キー押下・左クリックで全画面を閉じる
                /// </summary>
                public bool PreFilterMessage(ref Message m)
                {
                    // Same rule as DSNP's window: a key press or left click anywhere closes full
                    // screen while it is visible.
                    if (!this.Visible) return false;
                    switch (m.Msg)
                    {
                        case (int)WM.WM_KEYDOWN:
                        case (int)WM.WM_LBUTTONDOWN:
                            Close();
                            return true;
                    }
                    return false;
                }

                /// <summary>
                /// プレイヤーのある画面全体に合わせる
                /// </summary>
                protected override void OnVisibleChanged(EventArgs e)
                {
                    // On every show and hide, the window takes the bounds of the screen that
                    // contains the QTLP form.
                    base.OnVisibleChanged(e);
                    Rectangle rect = Screen.FromControl(parent).Bounds;
                    this.Location = rect.Location;
                    this.Size = rect.Size;
                }

                private void FullWindow_Shown(object sender, EventArgs e)
                {
                    // Moves the video into the full-screen panel once the window is shown.
                    parent.SetFullScreen(true);
                }

                private void FullWindow_FormClosing(object sender, FormClosingEventArgs e)
                {
                    // Same order as DSNP's window: hide, clear the flag, then move the video back.
                    this.Visible = false;
                    parent.FullScreen = false;
                    parent.SetFullScreen(false);
                }

                private void FullWindow_Resized(object sender, EventArgs e)
                {
                    parent.SetDrawPosition();
                }

                private void FullWindow_Click(object sender, EventArgs e)
                {
                    Close();
                }

                protected override void Dispose(bool disposing)
                {
                    if (disposing) Application.RemoveMessageFilter(this);
                    base.Dispose(disposing);
                }
            }
        }
        /// <summary>
        /// 外部プログラムによるキャプチャ画像取得
        /// </summary>
        public static class ImgDump
        {
            static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

            /// <summary>
            /// キャプチャ画像取得
            /// </summary>
            /// <param name="exePath_">コンバーターのパスを指定。</param>
            /// <param name="filePath_">対象ファイル。</param>
            /// <param name="position_">再生位置</param>
            /// <param name="width_">幅</param>
            /// <param name="height_">高さ</param>
            /// <returns></returns>
            public static System.Drawing.Image GetPicture(string exePath_, bool reversed_, string filePath_, double position_, int width_, int height_)
            {
                // Returns null when the converter is missing or there is no source path.
                if (File.Exists(exePath_) == false || string.IsNullOrEmpty(filePath_)) return null;
                // The source path is made absolute for the converter, and the output goes to a BMP
                // file in the temp folder, named from the current time.
                var srcPath = Path.GetFullPath(filePath_);

                //出力先を一時フォルダーに時刻付きのファイル名で指定する
                var dstPath = Path.Combine(Path.GetTempPath(), "temp_" + DateTime.Now.ToString("HHMMssff") + ".BMP");

                //外部プログラムを起動してキャプチャ画像を出力させる
                using (var p = new System.Diagnostics.Process())
                {
                    // The converter is started directly rather than through the shell, with no
                    // window.
                    p.StartInfo.FileName = exePath_;

                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = false;

                    // Invariant culture keeps the decimal point, so a position of 12.5 with width
                    // and height 0 ends the argument line with 12.5 0 0. Both paths are quoted.
                    p.StartInfo.Arguments = string.Format(CultureInfo.InvariantCulture,
                        "\"{0}\" \"{1}\" {2} {3} {4}", srcPath, dstPath, position_, width_, height_);

                    VideoPlayer.Log.Write("argument: {0}", p.StartInfo.Arguments);

                    //プロセスの立ち上げ開始
                    p.Start();
                    //終了を待つ
                    p.WaitForExit();
                }
                // WaitForExit above has no timeout, so this runs only after the converter exits. A
                // missing output file throws here, and null is returned.
                try
                {
                    //出力された画像の読み込み
                    Image image;
                    using (var stream = File.OpenRead(dstPath))
                    using (var loaded = Image.FromStream(stream))
                    {
                        // Flips horizontally when asked. DSNP passes the render's Reversed, so the
                        // picture matches the renderer's flipped frame.
                        if (reversed_)
                        {
#pragma warning disable CA1416
                            loaded.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        }
#pragma warning restore CA1416

                        // GDI+ reads the stream for as long as the image lives, so a copy that does
                        // not depend on it is returned.
                        image = new Bitmap(loaded);
                    }
                    // The copy was made inside the using blocks, so it stays valid after the
                    // stream closes.
                    return image;
                }
                catch (Exception e)
                {
                    VideoPlayer.Log.Write("GetPictureImgDump: {0}", e);
                    return null;
                }
                finally
                {
                    // The temporary file is deleted in every case; a failure to delete is only
                    // logged.
                    try
                    {
                        //ファイルの削除
                        File.Delete(dstPath);
                    }
                    catch (Exception e)
                    {
                        VideoPlayer.Log.Write("GetPictureImgDump: {0}", e);
                    }
                }
            }
        }
        /// <summary>
        /// Dshow.Net再生のObjectFactory
        /// </summary>
        public class Render : IDisposable
        {
            /// <summary>
            /// Chooses whether a Render uses the front or the rear renderer setting, and which
            /// REVERSESCREEN members flip it.
            /// </summary>
            public enum TARGET
            {
                FRONT,
                REAR,
            }
            /// <summary>
            /// Friendly names that DshowUtil.CreateFilter matches exactly within the category
            /// dshow_filter_guid.
            /// </summary>
            private const string SOURCE = "File Source (Async.)";
            private const string LAV_VIDEO = "LAV Video Decoder";
            private const string GDCL_SPLITTER = "GDCL Mpeg-4 Demultiplexor";
            private const string MDTV_VIDEO = "Microsoft DTV-DVD Video Decoder";
            private const string MDTV_AUDIO = "Microsoft DTV-DVD Audio Decoder";
            private const string V_RENDERER = "Video Renderer";
            private const string A_RENDERER = "DirectSound Device";
            private const string ROTATE_DALVITRO = "Image Effects (DsFilterJKC)";
            private const string FLIP_DALVITRO = "Flip Image (DsFilterJKC)";
            /// <summary>
            /// dshow_filter_guid is the category that is searched; the other ids are class ids that
            /// LoadFilter uses only when creating a filter from a local file.
            /// </summary>
            private static readonly Guid dshow_filter_guid = new Guid("{083863F1-70DE-11D0-BD40-00A0C911CE86}");
            private static readonly Guid gdcl_splitter_guid = new Guid("{025BE2E4-1787-4DA4-A585-C5B2B9EEB57C}");
            private static readonly Guid lav_video_guid = new Guid("{EE30215D-164F-4A92-A4EB-9D4C13390F9F}");
            private static readonly Guid mdtv_video_guid = new Guid("{212690FB-83E5-4526-8FD7-74478B7939CD}");
            private static readonly Guid mdtv_audio_guid = new Guid("{E1F1A0B8-BEEE-490D-BA7C-066C40B5E2B9}");
            private static readonly Guid jkc_flip_guid = new Guid("{e0e78b9f-8264-43a7-8b7b-0818ca050f0f}");
            private const string COLORCONV = "Color Space Converter";
            /// <summary>
            /// Relative paths resolve against the process's current directory, which need not be
            /// the executable's folder.
            /// </summary>
            private const string lav_video_path = @".\lavvideo\LAVVideo.ax";
            private const string gdcl_splitter_path = @".\mp4demux.dll";
            private const string jkc_flip_path = @"DsFilterJKC.AX";
            /// <summary>
            /// The graph belongs to DSNP. Free removes this Render's filters from it but never
            /// releases the graph itself.
            /// </summary>
            private readonly IFilterGraph graph;
            private readonly IGraphBuilder build;
            private IBaseFilter source;
            private IBaseFilter splitter;
            private IBaseFilter vCodec;
            private IBaseFilter aCodec;
            private IBaseFilter vRender;
            private IBaseFilter aRender;
            private IBaseFilter rotate;
            private IBasicVideo basicVideo;
            private IBasicAudio basicAudio;
            private IVideoWindow videoWindow;
            private IPin splitterAudioOutPin;
            private readonly TARGET target;
            private bool reversed;
            private readonly int vRenderer;
            /// <summary>
            /// Modules loaded from local filter files, kept so that ReleaseComLoader can unload
            /// them.
            /// </summary>
            private readonly List<LibraryModule> modules = new List<LibraryModule>();
            /// <summary>
            /// −1 until Load reads a file, and 0 if the frame rate could not be parsed; FrameTime
            /// then falls back to the renderer.
            /// </summary>
            private double frameRate = -1;
            /// <summary>
            /// Default folder for the flip filter's file, replaced by a non-empty filterPath_.
            /// </summary>
            private readonly string filterPath = @".\";

            /// <summary>
            /// Loads the splitter, a video decoder and the flip filter once per Render, before any
            /// file is opened. Load later adds them to the graph.
            /// </summary>
            public Render(IFilterGraph graph_, TARGET target_, string filterPath_ = "", int vRenderFront_ = 0, int vRenderRear_ = 0)
            {
                graph = graph_;
                target = target_;
                build = (graph as IGraphBuilder);
                // The setting for this Render's target; Load reads one digit of it.
                vRenderer = (target == TARGET.FRONT) ? vRenderFront_ : vRenderRear_;

                if (!string.IsNullOrEmpty(filterPath_))
                {
                    filterPath = filterPath_;
                }

                source = null;
                splitter = null;
                vCodec = null;
                aCodec = null;
                rotate = null;

                LoadFilter(out splitter, GDCL_SPLITTER, gdcl_splitter_path, gdcl_splitter_guid);
                LoadFilter(out vCodec, LAV_VIDEO, lav_video_path, lav_video_guid);
                // Without the LAV_VIDEO decoder, the MDTV_VIDEO decoder is tried from the
                // registration only, since the empty path never exists.
                if (vCodec == null)
                {
                    LavVideoEnabled = false;
                    VideoPlayer.Log.Write("Cannot load {0}. Use {1} altenatively.", LAV_VIDEO, MDTV_VIDEO);
                    LoadFilter(out vCodec, MDTV_VIDEO, string.Empty, mdtv_video_guid);
                }
                else
                {
                    LavVideoEnabled = true;
                }

                // Only the flip filter's fallback file is looked for under filterPath.
                LoadFilter(out rotate, ROTATE_DALVITRO, System.IO.Path.Combine(filterPath, jkc_flip_path), jkc_flip_guid);
            }
            /// <summary>
            /// デストラクタ
            /// </summary>
            ~Render()
            {
                // Runs the full Dispose, logging and COM releases included, when Dispose was never
                // called.
                Dispose();
            }

            /// <summary>
            /// リソースの解放
            /// </summary>
            public void Dispose()
            {
                // Free runs first, so the filters are released before ReleaseComLoader unloads the
                // modules LoadFilter recorded. Finalization is then suppressed.
                VideoPlayer.Log.Write("Render ({0}) Dispose", target);
                Free();
                ReleaseComLoader();
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Tries the filter registered under filterName_ first, and then the file filterPath_
            /// by class id. On failure filter_ is null, and anything half created is released and
            /// unloaded.
            /// </summary>
            public void LoadFilter(out IBaseFilter filter_, string filterName_, string filterPath_, Guid filterGuid_)
            {
                LibraryModule module = null;
                if ((filter_ = DshowUtil.CreateFilter(dshow_filter_guid, filterName_)) != null)
                {
                    VideoPlayer.Log.Write("{0}をregsvr32経由でロード : 成功", filterName_);
                }
                else
                {
                    VideoPlayer.Log.Write("{0}をregsvr32経由でロード : 失敗", filterName_);
                    try
                    {
                        if (File.Exists(filterPath_))
                        {
                            module = LibraryModule.LoadModule(filterPath_);
                            filter_ = ComHelper.CreateInstance(module, filterGuid_) as IBaseFilter; // CLR method
                            // A module is recorded only on success; the catch below unloads one
                            // whose filter failed.
                            modules.Add(module);
                            VideoPlayer.Log.Write("{0}をローカルファイルからロード : 成功", filterName_);
                        }
                        else
                        {
                            filter_ = null;
                            VideoPlayer.Log.Write("{0}をローカルファイルからロード : 失敗", filterName_);
                        }
                    }
                    catch (Exception e)
                    {
                        VideoPlayer.Log.Write("Filterのロードに失敗: {0}", e);
                        if (filter_ != null)
                        {
                            filter_.Stop();
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(filter_);
                            filter_ = null;
                        }
                        if (module != null)
                        {
                            LibraryModule.UnloadModule(module);
                            module.Dispose();
                            module = null;
                        }
                    }
                }
            }

            /// <summary>
            /// True when the LAV_VIDEO decoder loaded; DSNP then steps frames by seeking one
            /// FrameTime.
            /// </summary>
            public bool LavVideoEnabled { get; internal set; }

            public TARGET Target { get { return target; } }
            public string FilePath { get; set; }
            /// <summary>
            /// 描画を担うインターフェイスの取得・操作
            /// </summary>
            public IBasicVideo BasicVideo
            {
                get { return basicVideo; }
                set { basicVideo = value; }
            }

            /// <summary>
            /// 音声を担うインターフェイスの取得・操作
            /// </summary>
            public IBasicAudio BasicAudio
            {
                get { return basicAudio; }
                set { basicAudio = value; }
            }
            /// <summary>
            /// 描画ウィンドウを取得・操作するインターフェイスの取得・操作
            /// </summary>
            public IVideoWindow VideoWindow
            {
                get { return videoWindow; }
                set { videoWindow = value; }
            }

            /// <summary>
            /// True once Load has set an audio interface.
            /// </summary>
            public bool HasAudio => basicAudio != null;

            public bool Reversed
            {
                get { return reversed; }
                set { reversed = value; }
            }

            /// <summary>
            /// True when the manual chain can be built; otherwise Load falls back to RenderFile.
            /// </summary>
            public bool SupportMultiScreen => splitter != null && vCodec != null;

            public bool SupportFlip => rotate != null;
            /// <summary>
            /// 1フレームあたりの時間[秒]
            /// </summary>
            public double FrameTime
            {
                // Uses the parsed frame rate when it is known: 29.97 fps gives about 0.0334 s.
                // Otherwise it uses the renderer's average frame time, or 0 when that call fails
                // or there is no video.
                get
                {
                    if (frameRate > 0)
                    {
                        return 1.0 / frameRate;
                    }
                    else if (basicVideo != null)
                    {
                        double time;
                        if (basicVideo.get_AvgTimePerFrame(out time) == 0)
                        {
                            return time;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
            }

            /// <summary>
            /// ファイル読み込み
            /// </summary>
            /// <param name="path_"></param>
            /// <returns></returns>
            public int Load(string path_, bool noAudio_ = false)
            {
                // Builds source → splitter → video decoder → optional flip filter → renderer, plus
                // audio, when the splitter and video decoder loaded; otherwise RenderFile builds
                // the graph. Returns 0 or −1, and a failed AddFilter throws.
                int hr;
                bool bFail = false;
                #region LAV Video mode
                {
                    using (MediaInfo.MediaInfo info = new MediaInfo.MediaInfo())
                    {
                        // MediaInfo reads the file's frame rate and audio formats before the graph
                        // is built.
                        info.Open(path_);
                        double rate;
                        // "29.970" parses to 29.97; a missing or unparsable value gives 0.
                        if (double.TryParse(info.Get(StreamKind.Video, 0, "FrameRate"),
                            NumberStyles.Number, CultureInfo.InvariantCulture, out rate))
                        {
                            frameRate = rate;
                        }
                        else
                        {
                            frameRate = 0;
                        }
                        // The audio decoder is loaded only when audio is wanted and the file lists
                        // AAC audio. Otherwise the splitter connects to the audio renderer
                        // directly.
                        if (noAudio_)
                        {
                            aCodec = null;
                        }
                        else if (info.Get(StreamKind.General, 0, "Audio_Format_List").IndexOf("AAC") >= 0)
                        {
                            LoadFilter(out aCodec, MDTV_AUDIO, string.Empty, mdtv_audio_guid);
                        }
                        else
                        {
                            aCodec = null;
                        }
                        info.Close();
                    }


                    // Filters are added in order, and any AddFilter failure throws, which
                    // DSNP.Play catches as a media error.
                    if (splitter != null && vCodec != null)
                    {
                        // Add the Splitter to the graph
                        if ((hr = graph.AddFilter(splitter, null)) != 0)
                        {
                            throw new Exception("Play : Splitterの登録に失敗");
                        }
                        // Add the Codec to the graph
                        if ((hr = graph.AddFilter(vCodec, null)) != 0)
                        {
                            throw new Exception("Play : Video Codecの登録に失敗");
                        }
                        if (aCodec != null)
                        {
                            if ((hr = graph.AddFilter(aCodec, null)) != 0)
                            {
                                throw new Exception("Play : Audio Codecの登録に失敗");
                            }
                        }

                        VideoPlayer.Log.Write("Play :  [Splitter/Video Codec/Audio Codec] の登録を確認");

                        // The source filter is found by friendly name like the others; if it is
                        // missing, Load throws.
                        hr = DshowUtil.CreateAndAddFilter(graph, dshow_filter_guid, SOURCE, out source);
                        if (hr != 0)
                        {
                            throw new Exception("Play : ファイルソースの生成に失敗");
                        }
                        if (source != null)
                        {
                            (source as IFileSourceFilter).Load(path_, null);
                        }
                        //反転時は十の位、それ以外は一の位でレンダラーを選択する
                        switch ((Reversed && rotate != null) ? vRenderer / 10 : vRenderer % 10)
                        {
                            // Digit 0, and any other value outside 1–4, takes the default branch.
                            // The tens digit counts only when Reversed is set and the flip filter
                            // loaded.
                            case 1:
                                VideoPlayer.Log.Write("Vrender (直接指定)");
                                vRender = DshowUtil.CreateFilter(dshow_filter_guid, V_RENDERER);
                                break;
                            case 2:
                                VideoPlayer.Log.Write("Vrender default");
                                vRender = new VideoRendererDefault() as IBaseFilter;
                                break;
                            case 3:
                                VideoPlayer.Log.Write("Vrender Legacy");
                                vRender = new VideoRenderer() as IBaseFilter;
                                break;
                            case 4:
                                VideoPlayer.Log.Write("Vrender VMR7");
                                vRender = new VideoMixingRenderer() as IBaseFilter;
                                break;
                            default:
                                VideoPlayer.Log.Write("Vrender VMR9");
                                vRender = new VideoMixingRenderer9() as IBaseFilter;
                                break;
                        }
                        graph.AddFilter(vRender, null);
                        VideoPlayer.Log.Write("Play :  ビデオレンダラ 生成完了");

                        // Each connection failure is noted in bFail and building continues; any
                        // failure leads to Free and −1 below.
                        VideoPlayer.Log.Write("Play :  source -> splitter 接続");
                        if ((hr = DshowUtil.ConnectFilter(build, source, splitter)) != 0)
                        {
                            bFail = true;
                        }
                        VideoPlayer.Log.Write("Play :  splitter -> vCodec 接続");
                        if ((hr = DshowUtil.ConnectFilter(build, splitter, vCodec)) != 0)
                        {
                            bFail = true;
                        }
                        // With Reversed and the flip filter available, the flip filter sits
                        // between the video decoder and the renderer.
                        if (Reversed && rotate != null)
                        {
                            if ((hr = graph.AddFilter(rotate, null)) != 0)
                            {
                                throw new Exception("Play : DsFilterJKCの登録に失敗");
                            }
                            VideoPlayer.Log.Write("Play : vCodec -> rotate 接続");
                            if ((hr = DshowUtil.ConnectFilter(build, vCodec, rotate)) != 0)
                            {
                                bFail = true;
                            }
                            VideoPlayer.Log.Write("Play : rotate -> vRender 接続");
                            if ((hr = DshowUtil.ConnectFilter(build, rotate, vRender)) != 0)
                            {
                                bFail = true;
                            }
                        }
                        else
                        {
                            VideoPlayer.Log.Write("Play :  vCodec -> vRender 接続");
                            if ((hr = DshowUtil.ConnectFilter(build, vCodec, vRender)) != 0)
                            {
                                bFail = true;
                            }
                        }

                        if (!bFail)
                        {
                            // The video interfaces come from the renderer filter, not from the
                            // graph, so each Render controls its own window.
                            videoWindow = vRender as IVideoWindow;
                            basicVideo = vRender as IBasicVideo;

                            // The first unconnected audio output of the splitter. If there is
                            // none, the file has no audio and audio is skipped.
                            splitterAudioOutPin = DshowUtil.GetVideoAudioPin(splitter, DirectShowLib.MediaType.Audio, DirectShowLib.PinDirection.Output, false);

                            if (splitterAudioOutPin != null)
                            {
                                try
                                {
                                    // If the audio renderer cannot be created, video playback
                                    // still goes on.
                                    aRender = (IBaseFilter)new DSoundRender(); //CLR method
                                    hr = graph.AddFilter(aRender, A_RENDERER);
                                    VideoPlayer.Log.Write("Play :  [{0}] グラフ登録 : {1:X8}", A_RENDERER, hr);

                                    VideoPlayer.Log.Write("Play :  オーディオレンダラー 生成完了");
                                }
                                catch (Exception e)
                                {
                                    aRender = null;
                                    VideoPlayer.Log.Write("オーディオレンダラーの生成に失敗 {0}", e);
                                }

                                if (aRender != null)
                                {
                                    if (aCodec != null)
                                    {
                                        VideoPlayer.Log.Write("Play :  splitter -> aCodec 接続");
                                        // The results of the audio connections are not checked.
                                        hr = DshowUtil.ConnectFilter(build, splitter, aCodec);
                                        VideoPlayer.Log.Write("Play :  aCodec -> aRenderer 接続");
                                        hr = DshowUtil.ConnectFilter(build, aCodec, aRender);
                                    }
                                    else
                                    {
                                        VideoPlayer.Log.Write("Play : splliter -> aRenderer 接続");
                                        hr = DshowUtil.ConnectFilter(build, splitter, aRender);
                                        basicAudio = aRender as IBasicAudio;
                                    }
                                    basicAudio = aRender as IBasicAudio;
                                }
                                else
                                {
                                    VideoPlayer.Log.Write("オーディオレンダラーが取得できないため音声の接続をスキップ");
                                    basicAudio = null;
                                }
                            }
                            else
                            {
                                VideoPlayer.Log.Write("Play :  音声なしのため splitter -> aCodec 接続をスキップ");
                                basicAudio = null;
                            }
                            // FilePath is recorded only on this path; ImgDump capture reads it.
                            FilePath = path_;
                            VideoPlayer.Log.Write("Play :  接続完了");
                            return 0;
                        }
                        else
                        {
                            // Free removes every filter added so far from the graph.
                            this.Free();
                            return -1;
                        }
                    }
                }
                #endregion


                // Fallback: the graph picks every filter itself. Reversed and the renderer setting
                // are not applied, and the video and audio interfaces are those of the graph.
                if ((build.RenderFile(path_, path_)) == 0)
                {
                    // ビデオの表示サイズ取得用
                    basicVideo = build as IBasicVideo;
                    basicAudio = build as IBasicAudio;
                    videoWindow = basicVideo as IVideoWindow;
                    VideoPlayer.Log.Write("Play :  RenderFileで再生を試行");
                }
                else
                {
                    VideoPlayer.Log.Write("Play :  RenderFile構築失敗: {0}", path_ + Environment.NewLine);
                    return -1;
                }
                return 0;
            }
            /// <summary>
            /// フィルタリソースの開放
            /// </summary>
            public void Free()
            {
                // Stops the filter if needed, disconnects its first input pin, removes it from the
                // graph and releases the COM object. Errors are caught and logged.
                void removeFilter(IBaseFilter filt_, string name_)
                {
                    try
                    {
                        if (filt_ != null)
                        {
                            int hr;
                            FilterState state;
                            filt_.GetState(1000, out state);

                            if (state != FilterState.Stopped)
                            {
                                hr = filt_.Stop();
                                VideoPlayer.Log.Write("Stop {0} : 0x{1:X8}", name_, hr);
                            }
                            // connected_ true returns the first input pin, whether it is connected
                            // or not.
                            IPin pinIn = DshowUtil.GetPin(filt_, PinDirection.Input, true);

                            if (pinIn != null)
                            {
                                hr = graph.Disconnect(pinIn);
                                VideoPlayer.Log.Write("Disconnect {0} : 0x{1:X8}", name_, hr);
                                pinIn = null;
                            }

                            hr = graph.RemoveFilter(filt_);
                            VideoPlayer.Log.Write("RemoveFilter {0} : 0x{1:X8}", name_, hr);
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(filt_);
                        }
                    }
                    catch (InvalidComObjectException)
                    {
                        Console.WriteLine(@"リリーズ済みのCOMオブジェクトを再度解放しようとした");
                    }
                    catch (Exception e)
                    {
                        VideoPlayer.Log.Write("removeFilterでエラー : {0}", e);
                    }
                }

                VideoPlayer.Log.Write("Render Free({0}) Called.", target);

                // Makes FrameTime fall back to the renderer until the next Load.
                frameRate = -1;

                try
                {
                    // The window is hidden and the audio muted before the interfaces are dropped.
                    if (videoWindow != null)
                    {
                        videoWindow.put_Visible(DirectShowLib.OABool.False);
                        videoWindow = null;
                    }
                    if (basicAudio != null)
                    {
                        basicAudio.put_Volume(-10000);
                        basicAudio = null;
                    }
                }
                catch (InvalidComObjectException)
                {
                    Console.WriteLine(@"リリーズ済みのCOMオブジェクトを再度解放しようとした");
                }
                catch (Exception ex)
                {
                    VideoPlayer.Log.Write("Render Freeでエラー : {0}", ex);
                }
                if (basicVideo != null)
                {

                    basicVideo = null;
                }

                // Filters are removed renderer first and source last. Every field is then cleared,
                // so a second Free finds nothing to remove.
                if (graph != null)
                {
                    removeFilter(vRender, V_RENDERER);
                    removeFilter(vCodec, "Video Codec");
                    removeFilter(rotate, "Rotate Filter");
                    removeFilter(aRender, "Audio Renderer");
                    removeFilter(aCodec, "Audio Codec");
                    removeFilter(splitter, "Splitter");
                    removeFilter(source, "Source Filter");


                    vRender = null;
                    vCodec = null;
                    rotate = null;
                    aRender = null;
                    aCodec = null;
                    splitter = null;
                    source = null;
                }
                if (splitterAudioOutPin != null)
                {
                    splitterAudioOutPin = null;
                }


                this.FilePath = string.Empty;
                GC.Collect();
            }
            /// <summary>
            /// Unloads every module LoadFilter loaded. Entries become null, so a second call does
            /// nothing.
            /// </summary>
            public void ReleaseComLoader()
            {
                VideoPlayer.Log.Write("Render ReleaseComLoader({0}) Called.", target);
                for (int i = 0; i < modules.Count; i++)
                {
                    if (modules[i] != null)
                    {
                        LibraryModule.UnloadModule(modules[i]);
                        modules[i].Dispose();
                        modules[i] = null;
                    }
                }
            }
        }

        /// <summary>
        /// DirectShowを扱うユーティリティ
        /// </summary>
        public class DshowUtil
        {
            /// <summary>
            /// フィルタを生成してグラフに登録する
            /// </summary>
            /// <param name="graph_"></param>
            /// <param name="filter_guid_"></param>
            /// <param name="filter_name_"></param>
            /// <param name="filter_"></param>
            /// <returns></returns>
            public static int CreateAndAddFilter(IFilterGraph graph_, Guid filter_guid_, string filter_name_, out IBaseFilter filter_)
            {
                // Returns the AddFilter HRESULT, or −1 when no filter with that name exists.
                filter_ = CreateFilter(filter_guid_, filter_name_);
                if (filter_ != null)
                {
                    var hr = graph_.AddFilter(filter_, null);
                    VideoPlayer.Log.Write("CreateAndAddFilter :  [{0}] の生成と登録 : {1:X8}", filter_name_, hr);
                    return hr;
                }
                else
                {
                    VideoPlayer.Log.Write("CreateAndAddFilter :  フィルタ[{0}] が見つからない", filter_name_);
                    return -1;
                }
            }
            /// <summary>
            /// フィルタの生成
            /// </summary>
            /// <param name="category_">カテゴリー</param>
            /// <param name="friendlyname_">名称</param>
            /// <returns>生成されたフィルタ。成功しない場合は null 。</returns>
            public static IBaseFilter CreateFilter(Guid category_, string friendlyname_)
            {
                // Walks the devices of category_ and binds the first one whose name equals
                // friendlyname_ and that binds without error. Returns null if none does.
                object filterObj = null;
                Guid iid = typeof(IBaseFilter).GUID;
                foreach (DsDevice device in DirectShowLib.DsDevice.GetDevicesOfCat(category_))
                {
                    if (device.Name != null && device.Name.CompareTo(friendlyname_) == 0)
                    {
                        try
                        {
                            device.Mon.BindToObject(null, null, ref iid, out filterObj);
                            Log.Write("CreateFilter :  [{0}] Found.", device.Name);
                        }
                        catch(Exception)
                        {
                            Log.Write("CreateFilter :  [{0}] Found. But File Not Found.", device.Name);
                            // A failed bind moves on to the next device with the same name.
                            continue;
                        }
                        break;
                    }
                }
                if (filterObj == null)
                {
                    Log.Write(string.Format("CreateFilter :  [{0}] Not Found.", friendlyname_));
                    return null;
                }
                return (IBaseFilter)filterObj;
            }
            /// <summary>
            /// hResultが0以外なら例外を投げる
            /// </summary>
            public static void ThrowException(int hresult_)
            {
                // Any non-zero HRESULT throws, including positive success codes.
                if (hresult_ != 0)
                    throw new Exception(string.Format("ThrowException :  hResultが0以外の値 0x{0:X} を返しました: ", hresult_));
            }

            /// <summary>
            /// One line per filter in the graph: its class id, then its name.
            /// </summary>
            public static string GetLoadedFilters(IFilterGraph graph_)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                IEnumFilters enumFilters;
                graph_.EnumFilters(out enumFilters);
                IBaseFilter[] filters = new IBaseFilter[1];
                while (enumFilters.Next(filters.Length, filters, System.IntPtr.Zero) == 0)
                {
                    FilterInfo filterInfo;
                    filters[0].QueryFilterInfo(out filterInfo);
                    Guid classId;
                    filters[0].GetClassID(out classId);
                    sb.AppendLine(string.Format("{0} : {1}", classId, filterInfo.achName));
                    filters[0] = null;
                }
                filters = null;
                return sb.ToString();
            }

            /// <summary>
            /// MediaTypeからAudio/Videoを選んで返す
            /// </summary>
            public static IPin GetVideoAudioPin(IBaseFilter filter_, Guid mType_, DirectShowLib.PinDirection pinDirection_, bool connected_ = false)
            {
                // When several pins match, the last one wins.
                IPin pinResult = null;
                IPin[] pins = GetPins(filter_, pinDirection_, connected_);
                for (int i = 0; i < pins.Length; i++)
                {
                    AMMediaType mediaType = GetPinMediaType(pins[i]);
                    if (mediaType != null)
                    {
                        if (mediaType.majorType == mType_)
                        {
                            pinResult = pins[i];
                        }
                    }
                    DsUtils.FreeAMMediaType(mediaType);
                    pins[i] = null;
                }
                return pinResult;
            }

            /// <summary>
            /// 指定方向のピンを取得
            /// </summary>
            public static IPin GetPin(IBaseFilter filter_, PinDirection pinDirection_, bool connected_ = false)
            {
                // connected_ true returns the first pin in that direction; false returns the first
                // one not yet connected. The result is null when no pin qualifies.
                IPin[] pins = new IPin[1];
                IEnumPins enumPins;
                filter_.EnumPins(out enumPins);
                while (enumPins.Next(pins.Length, pins, System.IntPtr.Zero) == 0)
                {
                    PinDirection pd;
                    pins[0].QueryDirection(out pd);
                    if (pd == pinDirection_)
                    {
                        if (connected_)
                        {
                            break;
                        }
                        else
                        {
                            IPin ppPin;
                            pins[0].ConnectedTo(out ppPin);
                            if (ppPin == null)
                            {
                                break;
                            }
                            else
                            {
                                ppPin = null;
                            }

                        }
                    }
                    pins[0] = null;
                }
                enumPins = null;

                return pins[0];
            }
            public static AMMediaType GetPinMediaType(IPin pin_)
            {
                // Returns the last media type that the pin enumerates.
                AMMediaType mediaType = null;
                IEnumMediaTypes enumMediaTypes;
                pin_.EnumMediaTypes(out enumMediaTypes);
                AMMediaType[] types = new AMMediaType[1];
                while (enumMediaTypes.Next(1, types, System.IntPtr.Zero) == 0)
                {
                    mediaType = types[0];
                    DsUtils.FreeAMMediaType(types[0]);
                    types[0] = null;
                }
                return mediaType;
            }

            /// <summary>
            /// connected_ true returns every pin in that direction; false returns only the
            /// unconnected ones.
            /// </summary>
            public static IPin[] GetPins(IBaseFilter filter_, PinDirection pinDirection_, bool connected_)
            {
                IEnumPins enumPins;
                filter_.EnumPins(out enumPins);
                IPin[] pins = new IPin[1];
                var list = new List<IPin>();
                while (enumPins.Next(pins.Length, pins, System.IntPtr.Zero) == 0)
                {
                    PinDirection pd;
                    pins[0].QueryDirection(out pd);
                    if (pd == pinDirection_)
                    {
                        IPin ppPin;
                        pins[0].ConnectedTo(out ppPin);
                        
                        if (connected_ || (ppPin == null))
                        {
                            list.Add(pins[0]);
                        }
                        ppPin = null;
                    }
                    pins[0] = null;
                }
                enumPins = null;
                pins = null;
                pins = list.ToArray();
                list.Clear();
                list = null;
                return pins;
            }


            /// <summary>
            /// Connects the first free output of output_ to the first free input of input_. Returns
            /// −1 if either filter has none.
            /// </summary>
            public static int ConnectFilter(IGraphBuilder builder_, IBaseFilter output_, IBaseFilter input_)
            {
                int hr = -1;
                IPin outPin = GetPin(output_, PinDirection.Output); //filter of Out
                IPin inPin = GetPin(input_, PinDirection.Input);    //filter of Input
                if ((inPin != null) && (outPin != null))
                {
                    hr = DshowUtil.ConnectPins(builder_, outPin, inPin);
                }
                inPin = null;
                outPin = null;
                return hr;
            }

            public static int ConnectPins(IGraphBuilder builder_, IPin outPin_, IPin inPin_)
            {

                // ConnectDirect allows no intermediate filters. On failure the input pin is
                // disconnected and Connect, which may insert converters, is tried instead.
                int hr = builder_.ConnectDirect(outPin_, inPin_, null);
                if (hr != 0)
                {
                    VideoPlayer.Log.Write("ConnectPins :  ConnectDirect失敗(0x{0:X8})、Connectで試行", hr);
                    // ConnectDirectがエラーを返したらとりあえずConnectを試す
                    builder_.Disconnect(inPin_);
                    hr = builder_.Connect(outPin_, inPin_);
                }
                VideoPlayer.Log.Write("ConnectPins : 0x{0:X8}", hr);
                return hr;
            }
        }
    }

}
