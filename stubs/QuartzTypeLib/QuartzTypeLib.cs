// Stand-in for Interop.QuartzTypeLib, the interop assembly that Windows makes from quartz.dll.
// Declarations only, of the members that QTLP calls: Mono cannot create a COM class from a CLSID,
// so nothing here is ever created. See shared/STANDINS.md and README.md.
namespace QuartzTypeLib
{
    #region インターフェイス
    public interface IMediaControl
    {
        void Run();
        void Pause();
        void Stop();
        void GetState(int msTimeout_, out int state_);
        void RenderFile(string fileName_);
    }

    /// <summary>
    /// フィルタグラフマネージャ（既定のインターフェイスは IMediaControl）
    /// </summary>
    public interface FilgraphManager : IMediaControl
    {
    }

    public interface IMediaPosition
    {
        double Duration { get; }
        double CurrentPosition { get; set; }
        double Rate { get; set; }
    }

    public interface IMediaEventEx
    {
        void SetNotifyWindow(int hwnd_, int msg_, int instanceData_);
    }

    public interface IBasicVideo
    {
        double AvgTimePerFrame { get; }
        void GetVideoSize(out int width_, out int height_);
        void SetSourcePosition(int left_, int top_, int width_, int height_);
        void SetDestinationPosition(int left_, int top_, int width_, int height_);
    }

    public interface IBasicAudio
    {
        int Volume { get; set; }
    }

    public interface IVideoWindow
    {
        int Owner { get; set; }
        int WindowStyle { get; set; }
        int MessageDrain { get; set; }
        int Visible { get; set; }
        void SetWindowForeground(int focus_);
        void SetWindowPosition(int left_, int top_, int width_, int height_);
    }
    #endregion
}
