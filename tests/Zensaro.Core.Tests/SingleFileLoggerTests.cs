/*
 * Tests SingleFileLogger against real files: each test builds a logger on a path in its own
 * temporary folder, writes through it, then reads the folder back. The checks cover line layout,
 * the header, size rotation, refused settings, unwritable paths, the lock fallback and the text
 * helpers. The file-name patterns asserted here fix the naming scheme for rotated, note and
 * alternative files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using Zensaro.Core.Common;
using Zensaro.Core.Logging.Base;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   //the size-check counters in SingleFileLoggerBase are static

namespace Zensaro.Core.Tests
{
    public class SingleFileLoggerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh, uniquely named folder,
        /// and Dispose deletes it with everything inside.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string _logPath;

        public SingleFileLoggerTests()
        {
            _logPath = Path.Combine(_folder, "app.log");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void WritesAMessageLineThroughILogger()
        {
            ILogger logger = new SingleFileLogger(_logPath);
            logger.Write("a\tb" + Environment.NewLine + "c", Category.General, Severity.Info);

            string line = Assert.Single(File.ReadAllLines(_logPath));
            // Time to the millisecond, then message, category and severity, tab-separated; the tab
            // and the line break inside the message each became one space, keeping the entry on
            // one line.
            Assert.Matches(@"^\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\ta b c\tGeneral\tInfo$", line);
        }

        [Fact]
        public void WritesAnExceptionWithItsInnerExceptionFirst()
        {
            SingleFileLogger logger = new SingleFileLogger(_logPath);
            // A null exception is ignored, and the file is not even created.
            logger.Write(null, Severity.Error, "ctx");
            Assert.False(File.Exists(_logPath));

            logger.Write(Record.Exception(ThrowOuter), Severity.Warning, "ctx");

            string[][] lines = File.ReadAllLines(_logPath).Select(l => l.Split('\t')).ToArray();
            // One line per exception in the chain, innermost first; column 1 is its message (only
            // the outermost gets the context prefix), column 2 the word Exception in place of a
            // category, column 3 the severity.
            Assert.Equal(2, lines.Length);
            Assert.Equal(new[] { "inner", "Exception", "Warning" }, lines[0][1..4]);
            Assert.Equal(new[] { "ctx - outer", "Exception", "Warning" }, lines[1][1..4]);
            Assert.All(lines, l => Assert.Contains("ThrowOuter", l[4]));   //the stack trace, its line breaks turned into spaces
        }

        private static void ThrowOuter()
        {
            try
            {
                ThrowInner();
            }
            catch (Exception Ex)
            {
                throw new ApplicationException("outer", Ex);
            }
        }

        private static void ThrowInner()
        {
            throw new InvalidOperationException("inner");
        }

        [Fact]
        public void PutsTheHeaderFirstOnceAndWritesRawText()
        {
            SingleFileLogger logger = new SingleFileLogger(_logPath);
            logger.SetHeader("A\tB");
            // A second SetHeader with the same text adds no second header line.
            logger.SetHeader("A\tB");
            // Raw writes go out untouched, tabs kept and no line break added, while the header is
            // followed by a line break.
            logger.Write("raw\ttext");

            Assert.Equal("A\tB" + Environment.NewLine + "raw\ttext", File.ReadAllText(_logPath));
        }

        [Fact]
        public void RotatesBySizeAndRetainsAtMostNumberOfFilesToRetain()
        {
            SingleFileLogger logger = new SingleFileLogger(_logPath);
            // Each 6000-character write overruns the 5000 limit, so the file rotates again and
            // again; of ten writes only the live file plus two rotated ones survive, so the
            // retention count includes the live file.
            logger.MaxLogSise = 5000;
            logger.NumberOfFilesToRetain = 3;
            logger.SetHeader("A\tB");
            for (int i = 0; i < 10; i++)
            {
                logger.Write(new string('x', 6000) + Environment.NewLine);
                Thread.Sleep(5);   //rotated files are named to the millisecond
            }

            string[] rotated = Directory.GetFiles(_folder).Where(f => f != _logPath).ToArray();
            Assert.Equal(2, rotated.Length);
            // Rotated names put a four-digit part and six underscore-separated numbers of up to
            // three digits between the base name and the extension, and the new live file starts
            // again with the header.
            Assert.All(rotated, f => Assert.Matches(@"/app\.\d{4}(_\d{1,3}){6}\.log$", f));
            Assert.Equal("A\tB", File.ReadLines(_logPath).First());
        }

        [Fact]
        public void RefusesBadSettingsAndNotesThemBesideTheLog()
        {
            SingleFileLogger logger = new SingleFileLogger(Path.Combine(_folder, "app"));   //no extension
            // Values below the limits throw and leave the defaults, 2000000 bytes and 500 files,
            // in place.
            Assert.Throws<ApplicationException>(() => logger.MaxLogSise = 4999);
            Assert.Throws<ApplicationException>(() => logger.NumberOfFilesToRetain = 1);
            Assert.Equal(2000000, logger.MaxLogSise);
            Assert.Equal(500, logger.NumberOfFilesToRetain);

            // Each refusal is also written to a note file next to the log, named with a
            // zero-padded time stamp and a .Log extension.
            string[] notes = Directory.GetFiles(_folder);
            Assert.NotEmpty(notes);
            Assert.All(notes, f => Assert.Matches(@"/app\.\d{4}(_\d\d){5}_\d{3}\.Log$", f));
            string text = string.Concat(notes.Select(File.ReadAllText));
            Assert.Contains("Message: MaxLogSise must be >= 5000", text);
            Assert.Contains("Message: NumberOfFilesToRetain must be >=2", text);
        }

        [Fact]
        public void RefusesAPathItCannotWrite()
        {
            string missing = Path.Combine(_folder, "missing", "app.log");
            ApplicationException ex = Assert.Throws<ApplicationException>(() => new SingleFileLogger(missing));
            // The constructor wraps the DirectoryNotFoundException in an ApplicationException, the
            // shape Program relies on when it prints both messages.
            Assert.Equal("Cannot create the logger!", ex.Message);
            Assert.IsType<DirectoryNotFoundException>(ex.InnerException);

            // The rights check answers without leaving a file behind, as the empty folder
            // confirms.
            Assert.False(SingleFileLoggerBase.UserHasRightsToWrite(missing));
            Assert.True(SingleFileLoggerBase.UserHasRightsToWrite(_logPath));
            Assert.Empty(Directory.GetFiles(_folder));
        }

        [Fact]
        public void FallsBackToAnAlternativeFileWhileTheLockIsHeld()
        {
            SingleFileLogger logger = new SingleFileLogger(_logPath);
            // Rebuilds the named mutex the logger waits on: the prefix plus the Base64 of the
            // path, with the Base64 characters '/' and '+' swapped for '_'.
            string mutexName = "My_Unique_Mutex_" + Convert.ToBase64String(Encoding.UTF8.GetBytes(_logPath)).Replace('/', '_').Replace('+', '_');
            using (ManualResetEventSlim held = new ManualResetEventSlim(), done = new ManualResetEventSlim())
            {
                // The mutex is taken on a separate thread because a Mutex is re-entrant for its
                // owner; held on the test thread, it would not block the logger.
                Thread holder = new Thread(() =>
                {
                    using (Mutex mutex = new Mutex(false, mutexName))
                    {
                        mutex.WaitOne();
                        held.Set();
                        done.Wait();
                        mutex.ReleaseMutex();
                    }
                });
                holder.Start();
                // held makes sure the lock is taken before writing, and done keeps it taken until
                // the write has finished; ReleaseMutex must run on the owning thread.
                held.Wait();
                logger.Write("m", Category.General, Severity.Info);
                done.Set();
                holder.Join();
            }

            // With the lock busy, the entry goes to an app.Alternative.<guid>.log file and the
            // main file is never created.
            Assert.False(File.Exists(_logPath));
            string alternative = Assert.Single(Directory.GetFiles(_folder));
            Assert.Matches(@"/app\.Alternative\.[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\.log$", alternative);
            Assert.EndsWith("\tm\tGeneral\tInfo" + Environment.NewLine, File.ReadAllText(alternative));
        }

        [Fact]
        public void ShapesLinesWithCustomFormatStrings()
        {
            SingleFileLogger logger = new SingleFileLogger(_logPath);
            // In the message format {1}, {2} and {3} are message, category and severity; in the
            // exception format {1} and {2} are message and severity, as the expected lines show.
            logger.MessageFormatString = "{1}|{2}|{3}";
            logger.ExceptionFormatString = "{1}|{2}";
            logger.Write("m", Category.Data, Severity.Warning);
            logger.Write(new Exception("e"), Severity.Error);

            Assert.Equal(new[] { "m|Data|Warning", "e|Error" }, File.ReadAllLines(_logPath));
        }

        [Fact]
        public void HelpersFindAndReplaceLineBreaksAndTabs()
        {
            Assert.True(SingleFileLoggerBase.HasLineBreaksOrTabs("a\tb"));
            Assert.True(SingleFileLoggerBase.HasLineBreaksOrTabs("a" + Environment.NewLine + "b"));
            Assert.False(SingleFileLoggerBase.HasLineBreaksOrTabs("a b"));
            Assert.False(SingleFileLoggerBase.HasLineBreaksOrTabs(null));

            Assert.Equal("a b c", SingleFileLoggerBase.ReplaceLineBreaksAndTabs("a\tb" + Environment.NewLine + "c"));
            Assert.Equal("a b", SingleFileLoggerBase.ReplaceLineBreaksAndTabs("a b"));
            Assert.Null(SingleFileLoggerBase.ReplaceLineBreaksAndTabs(null));
            // A string holding only a space and a tab comes back unchanged, tab included.
            Assert.Equal(" \t", SingleFileLoggerBase.ReplaceLineBreaksAndTabs(" \t"));
        }
    }
}
