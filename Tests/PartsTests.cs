/*
 * Checks the two helper classes. DLog.Log with argument 0 writes to the console, 1 appends to a
 * file named after the day, 2 writes to both, and a negative argument throws. Utils pads with
 * zeros, truncates, and stops reading at the first zero byte.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class PartsTests
    {
        /// <summary>
        /// Opens with FileShare.ReadWrite so the read does not fail while the log still holds the
        /// file open for writing.
        /// </summary>
        static string ReadShared(string strPath)
        {
            using( StreamReader oReader = new StreamReader(new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) )
            {
                return oReader.ReadToEnd();
            }
        }

        [Fact]
        public void LogWritesToConsoleFileOrBoth()
        {
            TextWriter oConsole = Console.Out;
            StringWriter oOut = new StringWriter();
            Console.SetOut(oOut);
            try
            {
                new DLog.Log(0).WriteLog("console {0}", 0);
                SockBaseTests.EnterTempDir();
                // The short date's slashes are replaced so the name stays a single file name and
                // not a path.
                string strFile = DateTime.Now.ToShortDateString().Replace('/', '-') + ".log";
                // The existing line proves that argument 1 appends to the file rather than
                // overwriting it.
                File.WriteAllText(strFile, "before\n");
                new DLog.Log(1).WriteLog("file {0}", 1);
                Assert.Matches(@"^before\n\[.+\] file 1\r?\n$", ReadShared(strFile));

                // A fresh directory means the file read at the next assert holds only the line
                // written with argument 2.
                SockBaseTests.EnterTempDir();
                new DLog.Log(2).WriteLog("both {0}", 2);
                Assert.Matches(@"^\[.+\] both 2\r?\n$", ReadShared(strFile));
                // The console shows the lines from arguments 0 and 2 but not 1.
                Assert.Matches(@"^\[.+\] console 0\r?\n\[.+\] both 2\r?\n$", oOut.ToString());
            }
            finally
            {
                Console.SetOut(oConsole);
            }
            Assert.ThrowsAny<Exception>(() => new DLog.Log(-1));
        }

        [Fact]
        public void UtilsPadsTruncatesAndStopsAtZero()
        {
            DUtils.Utils oUtils = new DUtils.Utils();
            // "ab" into 4 bytes gives 97, 98, 0, 0; "abcdef" into 3 gives only the first three
            // bytes.
            Assert.Equal(new byte[] { 97, 98, 0, 0 }, oUtils.StringToByteArray("ab", 4));
            Assert.Equal(new byte[] { 97, 98, 99 }, oUtils.StringToByteArray("abcdef", 3));
            // Conversion ends at the zero byte, so the 99 after it is dropped.
            Assert.Equal("ab", oUtils.ByteArrayToString(new byte[] { 97, 98, 0, 99 }));
            Assert.Equal("abc", oUtils.ByteArrayToString(new byte[] { 97, 98, 99 }));
        }
    }
}
