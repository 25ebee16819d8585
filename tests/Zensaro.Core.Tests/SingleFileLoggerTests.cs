using System;
using System.IO;
using Xunit;
using Zensaro.Core.Common;
using Zensaro.Core.Logging.Base;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   //the size-check counters in SingleFileLoggerBase are static

namespace Zensaro.Core.Tests
{
    public class SingleFileLoggerTests : IDisposable
    {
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
            Assert.Matches(@"^\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\ta b c\tGeneral\tInfo$", line);
        }
    }
}
