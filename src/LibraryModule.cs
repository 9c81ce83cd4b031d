/*
 * Wraps a Win32 module handle from LoadLibrary. LoadModule is the only way to construct one,
 * because the constructor is private. GetProcedure looks up exports by name, as ComHelper does for
 * DllGetClassObject. UnloadModule and Dispose both release the module with FreeLibrary and zero
 * the handle, so later unload or Dispose calls do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace DsPlayer
{
    /// <summary>
    /// フィルタの DLL ファイルを直接ロードしたモジュール（Windows の LoadLibrary / FreeLibrary）
    /// </summary>
    public class LibraryModule : IDisposable
    {
        #region kernel32
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName_);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr module_);

        /// <summary>
        /// CharSet.Ansi is used because GetProcAddress takes export names only as ANSI strings.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module_, string procName_);
        #endregion
        #region 変数
        private IntPtr handle;
        #endregion
        #region メソッド
        private LibraryModule(IntPtr handle_)
        {
            handle = handle_;
        }

        /// <summary>
        /// DLL をロードする。失敗すれば例外
        /// </summary>
        public static LibraryModule LoadModule(string path_)
        {
            IntPtr h = LoadLibrary(path_);
            if (h == IntPtr.Zero)
            {
                // SetLastError = true on the import is what makes GetLastWin32Error return
                // LoadLibrary's error code here. The path becomes the exception message.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), path_);
            }
            return new LibraryModule(h);
        }

        /// <summary>
        /// DLL をアンロードする
        /// </summary>
        public static void UnloadModule(LibraryModule module_)
        {
            // Null or already-freed modules are ignored, so calling this twice is harmless.
            if (module_ != null && module_.handle != IntPtr.Zero)
            {
                FreeLibrary(module_.handle);
                // Clearing the handle keeps a second call from calling FreeLibrary again and
                // dropping the DLL's load count twice.
                module_.handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 関数のアドレスを取得する。見つからなければ IntPtr.Zero
        /// </summary>
        internal IntPtr GetProcedure(string name_)
        {
            return GetProcAddress(handle, name_);
        }

        /// <summary>
        /// アンロードしていなければアンロードする
        /// </summary>
        public void Dispose()
        {
            UnloadModule(this);
        }
        #endregion
    }
}
