// Stand-in for DirectShow's filter graph manager (FilterGraph): filters and connections, the
// clock of a running graph, end-of-stream events to the notify window, frame steps, and RenderFile.
// See shared/STANDINS.md and README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace DirectShowLib
{
    /// <summary>
    /// フィルタグラフマネージャ
    /// </summary>
    public class FilterGraph : IGraphBuilder, IMediaControl, IMediaPosition, IMediaEventEx, IVideoFrameStep,
        IBasicVideo, IBasicAudio, IVideoWindow
    {
        #region 変数
        private readonly List<Filter> filters = new List<Filter>();
        private FilterState state = FilterState.Stopped;
        /// <summary>
        /// 最後に時計を止めた、またはシークした位置
        /// </summary>
        private double basePosition = 0;
        private double rate = 1.0;
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// 再生中に終端を見張るタイマー
        /// </summary>
        private readonly Timer endTimer = new Timer { Interval = 30 };
        private bool completed = false;
        private readonly Queue<EventCode> events = new Queue<EventCode>();
        private Control notifyWindow = null;
        private int notifyMessage = 0;
        #endregion

        public FilterGraph()
        {
            endTimer.Tick += EndTimer_Tick;
        }

        #region 時計
        /// <summary>
        /// 読み込まれたファイルのうち最も長いものの長さ
        /// </summary>
        internal double Duration => filters.Select(f => f.Media?.Duration ?? 0).DefaultIfEmpty(0).Max();

        /// <summary>
        /// 現在位置。再生中は実時間×速度で進み、長さで止まる
        /// </summary>
        internal double Position
        {
            get
            {
                double elapsed = state == FilterState.Running ? clock.Elapsed.TotalSeconds * rate : 0;
                return Math.Max(0, Math.Min(Duration, basePosition + elapsed));
            }
        }

        /// <summary>
        /// 現在位置を起点に時計を取り直す
        /// </summary>
        private void Restart(double position_)
        {
            basePosition = Math.Max(0, Math.Min(Duration, position_));
            clock.Restart();
        }

        private void ChangeState(FilterState state_)
        {
            Restart(Position);
            var from = state;
            state = state_;
            foreach (var filter in filters.ToList())
            {
                filter.state = state_;
                filter.OnStateChanged(from);
            }
            completed = false;
            endTimer.Enabled = state_ == FilterState.Running;
        }

        private void EndTimer_Tick(object sender_, EventArgs e_)
        {
            if (filters.Count == 0)
            {
                endTimer.Stop();
                return;
            }
            if (completed || Position < Duration) return;

            // 終端に達したら EC_COMPLETE をキューに入れ、通知ウィンドウにメッセージを送る
            completed = true;
            endTimer.Stop();
            events.Enqueue(EventCode.Complete);
            var target = notifyWindow;
            if (target != null && target.IsHandleCreated)
            {
                int msg = notifyMessage;
                // In this stub the message is delivered by calling the control's WndProc with both
                // parameters zero. DirectShow instead posts it to any window handle and passes
                // instanceData_ as lParam. Here only a WinForms control in this process can
                // receive it.
                target.BeginInvoke(new Action(() => VideoWindow.Send(target, msg, IntPtr.Zero, IntPtr.Zero)));
            }
        }
        #endregion

        #region IFilterGraph / IGraphBuilder
        public int AddFilter(IBaseFilter filter_, string name_)
        {
            var filter = filter_ as Filter;
            if (filter == null) return HResult.E_POINTER;
            if (filter.graph != null) return HResult.E_INVALIDARG;
            filter.graph = this;
            filter.graphName = name_ ?? filter.name;
            filter.state = state;
            filters.Add(filter);
            return HResult.S_OK;
        }

        public int RemoveFilter(IBaseFilter filter_)
        {
            var filter = filter_ as Filter;
            if (filter == null || !filters.Contains(filter)) return HResult.VFW_E_NOT_FOUND;
            foreach (var pin in filter.pins)
            {
                Disconnect(pin);
            }
            filters.Remove(filter);
            filter.graph = null;
            filter.OnRemoved();
            return HResult.S_OK;
        }

        public int EnumFilters(out IEnumFilters enum_)
        {
            enum_ = new Enumerator(filters);
            return HResult.S_OK;
        }

        /// <summary>
        /// 空いている出力ピンと、空いている同じメジャータイプの入力ピンをつなぐ
        /// </summary>
        public int ConnectDirect(IPin out_, IPin in_, AMMediaType mediaType_)
        {
            var pinOut = out_ as Pin;
            var pinIn = in_ as Pin;
            if (pinOut == null || pinIn == null) return HResult.E_POINTER;
            if (pinOut.owner.graph != this || pinIn.owner.graph != this) return HResult.VFW_E_NOT_IN_GRAPH;
            if (pinOut.direction != PinDirection.Output || pinIn.direction != PinDirection.Input) return HResult.E_INVALIDARG;
            if (pinOut.connected != null || pinIn.connected != null) return HResult.VFW_E_ALREADY_CONNECTED;
            if (pinOut.majorType != pinIn.majorType) return HResult.VFW_E_NO_ACCEPTABLE_TYPES;

            pinOut.connected = pinIn;
            pinIn.connected = pinOut;
            pinIn.owner.OnInputConnected();
            return HResult.S_OK;
        }

        public int Connect(IPin out_, IPin in_)
        {
            // This stub connects only directly and ignores any media type. DirectShow's Connect
            // inserts intermediate filters when the pins cannot connect directly; here a
            // major-type mismatch just fails.
            return ConnectDirect(out_, in_, null);
        }

        public int Disconnect(IPin pin_)
        {
            var pin = pin_ as Pin;
            if (pin == null) return HResult.E_POINTER;
            if (pin.connected == null) return HResult.S_FALSE;
            pin.connected.connected = null;
            pin.connected = null;
            return HResult.S_OK;
        }

        /// <summary>
        /// ソース、スプリッタ、レンダラーを自前で組み立てる
        /// </summary>
        public int RenderFile(string file_, string playList_)
        {
            // In this stub playList_ is ignored and the graph is always source, splitter, then one
            // renderer per splitter output: the video renderer for video, DirectSound for
            // everything else. DirectShow instead chooses filters from the registry.
            var source = new SourceFilter();
            int hr = source.Load(file_, null);
            if (hr != HResult.S_OK) return hr;
            var splitter = new SplitterFilter();
            AddFilter(source, file_);
            AddFilter(splitter, null);
            Connect(source.pins[0], splitter.pins[0]);
            foreach (var pin in splitter.pins.Where(p => p.direction == PinDirection.Output).ToList())
            {
                Filter render = pin.majorType == MediaType.Video ? (Filter)new VideoRenderer() : new DSoundRender();
                AddFilter(render, null);
                Connect(pin, render.pins[0]);
            }
            return HResult.S_OK;
        }

        public int Abort()
        {
            // In this stub this does nothing, unlike DirectShow, where it cancels a RenderFile in
            // progress.
            return HResult.S_OK;
        }
        #endregion

        #region IMediaControl
        public int Run()
        {
            ChangeState(FilterState.Running);
            return HResult.S_OK;
        }

        public int Pause()
        {
            ChangeState(FilterState.Paused);
            return HResult.S_OK;
        }

        public int Stop()
        {
            ChangeState(FilterState.Stopped);
            return HResult.S_OK;
        }

        /// <summary>
        /// In this stub state changes are instant, so msTimeout_ is ignored and an intermediate
        /// state is never reported, unlike DirectShow.
        /// </summary>
        public int GetState(int msTimeout_, out FilterState state_)
        {
            state_ = state;
            return HResult.S_OK;
        }
        #endregion

        #region IMediaPosition
        public int get_Duration(out double length_)
        {
            length_ = Duration;
            return HResult.S_OK;
        }

        public int get_CurrentPosition(out double time_)
        {
            time_ = Position;
            return HResult.S_OK;
        }

        public int put_CurrentPosition(double time_)
        {
            Restart(time_);
            completed = false;
            endTimer.Enabled = state == FilterState.Running;
            return HResult.S_OK;
        }

        public int get_Rate(out double rate_)
        {
            rate_ = rate;
            return HResult.S_OK;
        }

        /// <summary>
        /// 0 より大きく 4 以下の速度だけを受け付ける
        /// </summary>
        public int put_Rate(double rate_)
        {
            if (rate_ <= 0 || rate_ > 4) return HResult.E_INVALIDARG;
            Restart(Position);
            rate = rate_;
            return HResult.S_OK;
        }
        #endregion

        #region IMediaEventEx
        public int GetEvent(out EventCode code_, out IntPtr param1_, out IntPtr param2_, int msTimeout_)
        {
            param1_ = IntPtr.Zero;
            param2_ = IntPtr.Zero;
            // In this stub msTimeout_ is ignored and an empty queue returns E_ABORT at once,
            // unlike DirectShow, which waits up to the timeout.
            if (events.Count == 0)
            {
                code_ = 0;
                return HResult.E_ABORT;
            }
            code_ = events.Dequeue();
            return HResult.S_OK;
        }

        public int SetNotifyWindow(IntPtr hwnd_, int msg_, IntPtr instanceData_)
        {
            notifyWindow = hwnd_ == IntPtr.Zero ? null : Control.FromHandle(hwnd_);
            notifyMessage = msg_;
            return HResult.S_OK;
        }
        #endregion

        #region IVideoFrameStep
        /// <summary>
        /// 一時停止中に、stepObject_ のレンダラーの映像で frames_ コマ進める
        /// </summary>
        public int Step(int frames_, object stepObject_)
        {
            var media = ((stepObject_ as VideoRenderer) ?? FirstVideoRenderer)?.Media;
            if (state != FilterState.Paused) return HResult.VFW_E_WRONG_STATE;
            if (media == null || media.FrameRate <= 0) return HResult.E_FAIL;
            // In this stub the step only moves the clock and queues no EC_STEP_COMPLETE, unlike
            // DirectShow, which sends that event when the step finishes.
            Restart(basePosition + frames_ / media.FrameRate);
            return HResult.S_OK;
        }
        #endregion

        #region RenderFile で作ったレンダラーへの委譲
        private VideoRenderer FirstVideoRenderer => filters.OfType<VideoRenderer>().FirstOrDefault();
        private DSoundRender FirstAudioRenderer => filters.OfType<DSoundRender>().FirstOrDefault();

        public int get_AvgTimePerFrame(out double time_)
        {
            time_ = 0;
            return FirstVideoRenderer?.get_AvgTimePerFrame(out time_) ?? HResult.E_NOINTERFACE;
        }

        public int GetVideoSize(out int width_, out int height_)
        {
            width_ = height_ = 0;
            return FirstVideoRenderer?.GetVideoSize(out width_, out height_) ?? HResult.E_NOINTERFACE;
        }

        public int GetCurrentImage(ref int bufferSize_, IntPtr dibImage_)
        {
            return FirstVideoRenderer?.GetCurrentImage(ref bufferSize_, dibImage_) ?? HResult.E_NOINTERFACE;
        }

        public int SetSourcePosition(int left_, int top_, int width_, int height_)
        {
            return FirstVideoRenderer?.SetSourcePosition(left_, top_, width_, height_) ?? HResult.E_NOINTERFACE;
        }

        public int SetDestinationPosition(int left_, int top_, int width_, int height_)
        {
            return FirstVideoRenderer?.SetDestinationPosition(left_, top_, width_, height_) ?? HResult.E_NOINTERFACE;
        }

        public int put_Volume(int volume_)
        {
            return FirstAudioRenderer?.put_Volume(volume_) ?? HResult.E_NOINTERFACE;
        }

        public int put_Owner(IntPtr owner_)
        {
            return FirstVideoRenderer?.put_Owner(owner_) ?? HResult.E_NOINTERFACE;
        }

        public int put_WindowStyle(WindowStyle style_)
        {
            return FirstVideoRenderer?.put_WindowStyle(style_) ?? HResult.E_NOINTERFACE;
        }

        public int put_MessageDrain(IntPtr drain_)
        {
            return FirstVideoRenderer?.put_MessageDrain(drain_) ?? HResult.E_NOINTERFACE;
        }

        public int put_Visible(OABool visible_)
        {
            return FirstVideoRenderer?.put_Visible(visible_) ?? HResult.E_NOINTERFACE;
        }

        public int put_WindowState(WindowState state_)
        {
            return FirstVideoRenderer?.put_WindowState(state_) ?? HResult.E_NOINTERFACE;
        }

        public int SetWindowPosition(int left_, int top_, int width_, int height_)
        {
            return FirstVideoRenderer?.SetWindowPosition(left_, top_, width_, height_) ?? HResult.E_NOINTERFACE;
        }
        #endregion
    }
}
