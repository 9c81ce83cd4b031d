// Stand-in for DirectShowLib (assembly DirectShowLib-2005) and for the Windows DirectShow runtime
// behind it, which do not exist on Linux. Only the types and members that src/ calls are here.
// See shared/STANDINS.md and README.md.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DirectShowLib
{
    #region 列挙型・構造体
    public enum FilterState
    {
        Stopped,
        Paused,
        Running
    }

    public enum PinDirection
    {
        Input,
        Output
    }

    public enum OABool
    {
        False = 0,
        True = -1
    }

    [Flags]
    public enum WindowStyle
    {
        ClipChildren = 0x02000000,
        Child = 0x40000000
    }

    public enum WindowState
    {
        ShowMinNoActive = 7,
        ForceMinimize = 11
    }

    public enum EventCode
    {
        Complete = 0x01,
        VideoSizeChanged = 0x0A,
        DisplayChanged = 0x16,
        VMRRenderDeviceSet = 0x53
    }

    /// <summary>
    /// ピンのメジャータイプ
    /// </summary>
    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        public static readonly Guid Stream = new Guid("E436EB83-524F-11CE-9F53-0020AF0BA770");
    }

    public class AMMediaType
    {
        public Guid majorType;
    }

    public struct FilterInfo
    {
        public string achName;
    }

    public static class DsUtils
    {
        /// <summary>
        /// 解放すべきアンマネージドメモリは持たない
        /// </summary>
        public static void FreeAMMediaType(AMMediaType mediaType_)
        {
        }
    }
    #endregion

    #region デバイス列挙
    /// <summary>
    /// インストール済みフィルタの一覧。DSHOW_MISSING_FILTERS（; 区切り）に挙げた名前は除く
    /// </summary>
    public class DsDevice
    {
        private static readonly Guid legacyFilterCategory = new Guid("083863F1-70DE-11D0-BD40-00A0C911CE86");

        public string Name { get; private set; }
        public Moniker Mon { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid category_)
        {
            // In this stub every category except the legacy filter category yields an empty array,
            // unlike DirectShow, which enumerates whatever filters are registered in that
            // category.
            if (category_ != legacyFilterCategory)
            {
                return new DsDevice[0];
            }
            var missing = (Environment.GetEnvironmentVariable("DSHOW_MISSING_FILTERS") ?? string.Empty)
                .Split(';').Select(s => s.Trim());
            return Filter.InstalledNames.Except(missing)
                .Select(n => new DsDevice { Name = n, Mon = new Moniker(n) }).ToArray();
        }
    }

    /// <summary>
    /// BindToObject でその名前のフィルタを新しく作る
    /// </summary>
    public class Moniker
    {
        private readonly string name;

        internal Moniker(string name_)
        {
            name = name_;
        }

        public void BindToObject(object bindCtx_, object toLeft_, ref Guid iid_, out object result_)
        {
            // In this stub the bind context and iid_ are ignored and a new Filter is always
            // returned, unlike DirectShow, which returns the object for the requested interface or
            // fails with E_NOINTERFACE.
            result_ = Filter.Create(name);
        }
    }
    #endregion

    #region インターフェイス
    public interface IBaseFilter
    {
        int GetState(int msTimeout_, out FilterState state_);
        int Stop();
        int EnumPins(out IEnumPins enum_);
        int QueryFilterInfo(out FilterInfo info_);
        int GetClassID(out Guid classId_);
    }

    public interface IPin
    {
        int QueryDirection(out PinDirection direction_);
        int ConnectedTo(out IPin pin_);
        int EnumMediaTypes(out IEnumMediaTypes enum_);
    }

    public interface IEnumPins
    {
        int Next(int count_, IPin[] pins_, IntPtr fetched_);
    }

    public interface IEnumFilters
    {
        int Next(int count_, IBaseFilter[] filters_, IntPtr fetched_);
    }

    public interface IEnumMediaTypes
    {
        int Next(int count_, AMMediaType[] types_, IntPtr fetched_);
    }

    public interface IFileSourceFilter
    {
        int Load(string fileName_, AMMediaType mediaType_);
    }

    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter filter_, string name_);
        int RemoveFilter(IBaseFilter filter_);
        int EnumFilters(out IEnumFilters enum_);
        int ConnectDirect(IPin out_, IPin in_, AMMediaType mediaType_);
        int Disconnect(IPin pin_);
    }

    public interface IGraphBuilder : IFilterGraph
    {
        int Connect(IPin out_, IPin in_);
        int RenderFile(string file_, string playList_);
        int Abort();
    }

    public interface IMediaControl
    {
        int Run();
        int Pause();
        int Stop();
        int GetState(int msTimeout_, out FilterState state_);
    }

    public interface IMediaPosition
    {
        int get_Duration(out double length_);
        int get_CurrentPosition(out double time_);
        int put_CurrentPosition(double time_);
        int get_Rate(out double rate_);
        int put_Rate(double rate_);
    }

    public interface IMediaEventEx
    {
        int GetEvent(out EventCode code_, out IntPtr param1_, out IntPtr param2_, int msTimeout_);
        int SetNotifyWindow(IntPtr hwnd_, int msg_, IntPtr instanceData_);
    }

    public interface IVideoFrameStep
    {
        int Step(int frames_, object stepObject_);
    }

    public interface IBasicVideo
    {
        int get_AvgTimePerFrame(out double time_);
        int GetVideoSize(out int width_, out int height_);
        int GetCurrentImage(ref int bufferSize_, IntPtr dibImage_);
        int SetSourcePosition(int left_, int top_, int width_, int height_);
        int SetDestinationPosition(int left_, int top_, int width_, int height_);
    }

    public interface IBasicAudio
    {
        int put_Volume(int volume_);
    }

    public interface IVideoWindow
    {
        int put_Owner(IntPtr owner_);
        int put_WindowStyle(WindowStyle style_);
        int put_MessageDrain(IntPtr drain_);
        int put_Visible(OABool visible_);
        int put_WindowState(WindowState state_);
        int SetWindowPosition(int left_, int top_, int width_, int height_);
    }
    #endregion

    #region HRESULT
    internal static class HResult
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_POINTER = unchecked((int)0x80004003);
        public const int E_ABORT = unchecked((int)0x80004004);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int VFW_E_NOT_CONNECTED = unchecked((int)0x80040209);
        public const int VFW_E_ALREADY_CONNECTED = unchecked((int)0x80040204);
        public const int VFW_E_NO_ACCEPTABLE_TYPES = unchecked((int)0x80040207);
        public const int VFW_E_NOT_IN_GRAPH = unchecked((int)0x8004025F);
        public const int VFW_E_WRONG_STATE = unchecked((int)0x80040227);
        public const int VFW_E_NOT_FOUND = unchecked((int)0x80040216);
    }

    /// <summary>
    /// IEnumPins / IEnumFilters / IEnumMediaTypes の共通実装
    /// </summary>
    internal class Enumerator : IEnumPins, IEnumFilters, IEnumMediaTypes
    {
        private readonly List<object> items;
        private int next = 0;

        public Enumerator(IEnumerable<object> items_)
        {
            items = items_.ToList();
        }

        private int Fill(Array dst_, int count_)
        {
            int n = 0;
            while (n < count_ && next < items.Count)
            {
                dst_.SetValue(items[next++], n++);
            }
            return n == count_ ? HResult.S_OK : HResult.S_FALSE;
        }

        /// <summary>
        /// In this stub fetched_ is never written, unlike DirectShow, which stores the number of
        /// items actually fetched when that pointer is not null.
        /// </summary>
        int IEnumPins.Next(int count_, IPin[] pins_, IntPtr fetched_) => Fill(pins_, count_);
        int IEnumFilters.Next(int count_, IBaseFilter[] filters_, IntPtr fetched_) => Fill(filters_, count_);
        int IEnumMediaTypes.Next(int count_, AMMediaType[] types_, IntPtr fetched_) => Fill(types_, count_);
    }
    #endregion
}
