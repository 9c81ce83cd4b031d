/*
 * Checks where LogWriter output goes. A VideoPlayer with FILE output writes its constructor line
 * to FILE_NAME in the given folder, CONSOLE writes lines to Console.Out, and NONE writes nothing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DsPlayer
{
    /// <summary>
    /// 2. Log
    /// </summary>
    public class LogWriterTests
    {
        [Fact]
        public void VideoPlayerWritesItsLogToTheFileInTheChosenFolder()
        {
            var folder = Path.Combine(Clips.Folder, "log");
            var path = Path.Combine(folder, LogWriter.FILE_NAME);
            // Deleting the old log makes sure the text found comes from this construction.
            if (File.Exists(path)) File.Delete(path);
            using (var form = new Form())
            using (var player = new VideoPlayer(new Panel { Parent = form }, LogWriter.OUTPUT_DEST.FILE, folder))
            {
                Assert.Contains("VideoPlayer :  Constructor 完了", File.ReadAllText(path));
            }
        }

        [Fact]
        public void ConsoleGetsFormattedAndPlainMessagesAndNoneGetsNothing()
        {
            var saved = Console.Out;
            var console = new StringWriter();
            Console.SetOut(console);
            try
            {
                new LogWriter(LogWriter.OUTPUT_DEST.CONSOLE, null).Write("hr 0x{0:X8}", 5);
                new LogWriter(LogWriter.OUTPUT_DEST.CONSOLE, null).Write("{not a format}");
                new LogWriter(LogWriter.OUTPUT_DEST.NONE, null).Write("hidden");
            }
            finally
            {
                Console.SetOut(saved);
            }
            // The arguments are formatted, so 5 with X8 gives 00000005. Text with no arguments is
            // written as is, braces included, and NONE adds nothing. Carriage returns are stripped
            // so the line ending does not matter.
            Assert.Equal("hr 0x00000005\n{not a format}\n", console.ToString().Replace("\r", ""));
        }
    }
}
