// Stand-in for the managed MediaInfo wrapper, which no registry here serves. It hands on to
// libmediainfo (Debian's libmediainfo0v5) through its MediaInfoA_* functions, so every value is
// read from the file. See shared/STANDINS.md and README.md.
using System;
using System.Runtime.InteropServices;

namespace MediaInfo
{
    /// <summary>
    /// Only General, Video and Audio exist in this stub; the MediaInfo wrapper's StreamKind also
    /// has Text, Other, Image and Menu. The three values here are 0, 1 and 2, as in the wrapper.
    /// </summary>
    public enum StreamKind
    {
        General,
        Video,
        Audio
    }

    /// <summary>
    /// libmediainfo のハンドルを 1 つ持つ
    /// </summary>
    public class MediaInfo : IDisposable
    {
        #region libmediainfo
        private const string LIBRARY = "libmediainfo.so.0";

        [DllImport(LIBRARY)]
        private static extern IntPtr MediaInfoA_New();

        [DllImport(LIBRARY)]
        private static extern void MediaInfoA_Delete(IntPtr handle_);

        [DllImport(LIBRARY)]
        private static extern UIntPtr MediaInfoA_Open(IntPtr handle_, IntPtr fileName_);

        [DllImport(LIBRARY)]
        private static extern void MediaInfoA_Close(IntPtr handle_);

        [DllImport(LIBRARY)]
        private static extern IntPtr MediaInfoA_Get(IntPtr handle_, UIntPtr streamKind_, UIntPtr streamNumber_,
            IntPtr parameter_, UIntPtr infoKind_, UIntPtr searchKind_);
        #endregion

        private IntPtr handle;

        public MediaInfo()
        {
            handle = MediaInfoA_New();
        }

        /// <summary>
        /// ファイルを開く。開けなければ 0
        /// </summary>
        public int Open(string fileName_)
        {
            return (int)WithUtf8(fileName_, p => MediaInfoA_Open(handle, p)).ToUInt32();
        }

        /// <summary>
        /// 値を文字列で取得する。ファイルにない値は ""
        /// </summary>
        public string Get(StreamKind streamKind_, int streamNumber_, string parameter_)
        {
            // infoKind 1 = Text、searchKind 0 = Name
            var result = WithUtf8(parameter_, p => MediaInfoA_Get(handle, (UIntPtr)(uint)streamKind_,
                (UIntPtr)(uint)streamNumber_, p, (UIntPtr)1u, UIntPtr.Zero));
            return FromUtf8(result);
        }

        public void Close()
        {
            MediaInfoA_Close(handle);
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                MediaInfoA_Delete(handle);
                handle = IntPtr.Zero;
            }
        }

        #region UTF-8 文字列
        private static T WithUtf8<T>(string text_, Func<IntPtr, T> call_)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text_ + "\0");
            var buffer = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                return call_(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static string FromUtf8(IntPtr text_)
        {
            if (text_ == IntPtr.Zero) return string.Empty;
            int length = 0;
            while (Marshal.ReadByte(text_, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(text_, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        #endregion
    }
}
