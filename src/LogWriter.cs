/*
 * Sends each Write call as one line to the console, to DsPlayer.log in a given folder, or nowhere,
 * by the destination fixed at construction. Writes are serialized by a lock so lines from several
 * threads don't interleave. In FILE mode the log is opened and appended on every call, so nothing
 * stays open between writes.
 */
using System;
using System.IO;

namespace DsPlayer
{
    /// <summary>
    /// デバッグログの出力先を選んで書き込む
    /// </summary>
    public class LogWriter
    {
        #region 定義
        /// <summary>
        /// ログの出力先
        /// </summary>
        public enum OUTPUT_DEST
        {
            NONE,
            CONSOLE,
            FILE,
        }

        /// <summary>
        /// FILE のとき、指定フォルダーに作るログファイルの名前
        /// </summary>
        public const string FILE_NAME = "DsPlayer.log";
        #endregion
        #region 変数
        private readonly OUTPUT_DEST dest;
        private readonly string filePath = null;
        private readonly object sync = new object();
        #endregion
        #region コンストラクタ
        /// <summary>
        /// ログの出力先を指定する
        /// </summary>
        /// <param name="dest_">出力先</param>
        /// <param name="filesPath_">FILE のときログファイルを置くフォルダー</param>
        public LogWriter(OUTPUT_DEST dest_, string filesPath_)
        {
            dest = dest_;
            if (dest == OUTPUT_DEST.FILE)
            {
                // The folder is created up front, which does nothing if it exists. A bad or null
                // folder therefore fails in the constructor rather than on the first write.
                Directory.CreateDirectory(filesPath_);
                filePath = Path.Combine(filesPath_, FILE_NAME);
            }
        }
        #endregion
        #region メソッド
        /// <summary>
        /// 1 行書き込む。引数がなければ format_ をそのまま書く
        /// </summary>
        public void Write(string format_, params object[] args_)
        {
            if (dest == OUTPUT_DEST.NONE) return;
            // With no arguments the text is written raw, so braces are not parsed. For example,
            // Write("{x}") prints {x}, while Write("{0}", 5) prints 5.
            string message = (args_ == null || args_.Length == 0) ? format_ : string.Format(format_, args_);
            lock (sync)
            {
                if (dest == OUTPUT_DEST.CONSOLE)
                {
                    Console.WriteLine(message);
                }
                else
                {
                    // Only FILE reaches this branch, because NONE returned earlier and CONSOLE is
                    // handled above.
                    File.AppendAllText(filePath, message + Environment.NewLine);
                }
            }
        }
        #endregion
    }
}
