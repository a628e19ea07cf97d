namespace CaltaTix.Tests
{
    using System;
    using System.IO;
    using Xunit;

    /// <summary>Acknowledged downloads, as -a runs them, against acks that fail with 500 or 204.</summary>
    public class AckRetryTests : IDisposable
    {
        readonly Sandbox box = new Sandbox();

        public AckRetryTests()
        {
            box.StartServer();
            box.Make("server", "outbox", "a.csv");
            Directory.CreateDirectory(Path.Combine(box.Dir, "in"));
            box.WriteTuc(new string[0], box.ServerSettings("Folder", box.Dir));
        }

        public void Dispose()
        {
            box.Dispose();
        }

        /// <summary>
        /// Queues how many acks the server fails (500s are used up before 204s) and then downloads
        /// with retryAfterFail as the limit; the result is null on success, otherwise the error
        /// text.
        /// </summary>
        string Download(int failing, int noContent, int retryAfterFail)
        {
            box.Server.FailingAcks = failing;
            box.Server.NoContentAcks = noContent;
            return Sync.DownloadFromCaltarex(new ConsoleProgressReporter(), box.Server.Url + "/download?auth=tok123", Path.Combine(box.Dir, "in"), null, true, false, retryAfterFail);
        }

        /// <summary>
        /// With a limit of 3, two queued failures are used up by the first two acks and the third
        /// succeeds, so a.csv is saved and the server moves it to exported.
        /// </summary>
        [Theory]
        [InlineData(2, 0)]
        [InlineData(0, 2)]
        public void FailedAcksWithinTheLimitAreRetried(int failing, int noContent)
        {
            Assert.Null(Download(failing, noContent, 3));
            Assert.Equal(new[] { "a.csv" }, box.Names("in"));
            Assert.Equal(new[] { "a.csv" }, box.Names("server", "exported"));
        }

        /// <summary>
        /// Three queued failures outlast a limit of 2, so no ack succeeds: the download keeps its
        /// .tmp name, and the server, which moves a file only on a 200 ack, still offers it.
        /// </summary>
        [Theory]
        [InlineData(3, 0, "Error while acking file: ")]
        [InlineData(0, 3, "error acking + NoContent")]
        public void FailedAcksPastTheLimitLeaveTheTmpFile(int failing, int noContent, string error)
        {
            Assert.StartsWith(error, Download(failing, noContent, 2));
            Assert.Equal(new[] { "a.csv.tmp" }, box.Names("in"));
            Assert.Equal(new[] { "a.csv" }, box.Names("server", "outbox"));
        }
    }
}
