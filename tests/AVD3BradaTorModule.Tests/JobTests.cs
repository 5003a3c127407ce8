/*
 * Runs the host program in-process with command-line arguments and checks its exit code, its
 * console output, the files it writes and what a local BradaTorServer receives. Each test gets a
 * fresh temporary directory for its input files and logs, and that directory is deleted
 * afterwards. Run swaps Console.Out for a buffer around each call to Main. Account builds the
 * client settings that point at a server on localhost, and Server builds one with a single user
 * and a single anime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace AVD3BradaTorModule.Tests
{
    // Each test runs the host's program (stubs/AVDump3CL), which loads the module as AVDump3CL does.
    public class JobTests : IDisposable
    {
        private const string AliceKey = "A1b2C3";
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own temporary
        /// directory.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The delete is recursive because tests create subdirectories under dir, such as logs,
        /// errors and the moved-file folder.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        private string Write(string name, string content)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Returns Main's exit code together with everything written to the console during the
        /// call.
        /// </summary>
        private static (int Code, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // The Synchronized wrapper serializes writes, so output from more than one thread
            // still lands in one buffer.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                return (AVDump3CL.Program.Main(args), output.ToString());
            }
            finally
            {
                // The original writer is restored in finally, so a throwing Main cannot leave
                // later tests writing into a dead buffer.
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// Builds client settings that authenticate against a server on localhost at serverPort and
        /// bind the client to its own free local port. Any extra settings are appended after these.
        /// </summary>
        private static string[] Account(int serverPort, string authentication, params string[] settings) =>
        [
            "--BradaTorAvmf.Authentication=" + authentication,
            "--BradaTorAvmf.HostEndPoint=localhost:" + serverPort,
            "--BradaTorAvmf.LocalPort=" + FreePort(),
            "--BradaTorAvmf.Timeout=1:1",
            .. settings,
        ];

        /// <summary>
        /// Binding to port 0 lets the OS pick a free UDP port. The socket is disposed on return,
        /// which releases the port so the client or nobody can use it.
        /// </summary>
        private static int FreePort()
        {
            using var udpClient = new UdpClient(0);
            return ((IPEndPoint)udpClient.Client.LocalEndPoint!).Port;
        }

        /// <summary>
        /// Builds a server that knows the user Alice with AliceKey and one anime with id 1. AckCode
        /// sets the reply the server gives to dump requests.
        /// </summary>
        private static BradaTorServer.BradaTorServer Server(TextWriter? log = null, int httpPort = 0, short minVersion = 0, bool disabled = false, string ackCode = "202") =>
            new(new Dictionary<string, string> { ["Alice"] = AliceKey }, new Dictionary<int, string> { [1] = "Cowboy Bebop" }, 0, httpPort, minVersion, disabled, log ?? TextWriter.Null) { AckCode = ackCode };

        [Fact]
        public void Load_StopsOnAnUnknownSettingOrAValueThatDoesNotConvert()
        {
            // An unknown setting name makes Main return 1 and name the setting in its output.
            var unknown = Run("--BradaTorMisc.NoSuchSetting=true");
            Assert.Equal(1, unknown.Code);
            Assert.Contains("BradaTorMisc.NoSuchSetting", unknown.Output);

            var badValue = Run("--BradaTorAvmf.Authentication=nokey");
            Assert.Equal(1, badValue.Code);
            Assert.Contains("BradaTorAvmf.Authentication", badValue.Output);
        }

        [Fact]
        public void Hash_PrintsTheProgramHashesAndProcessesNothing()
        {
            // With _Hash set, the other flag and the file are ignored, and the whole output is a
            // single line.
            var (code, output) = Run("--BradaTorMisc._Hash=true", "--BradaTorMisc.PrintEd2kLink=true", Write("a.txt", "abc"));

            Assert.Equal(0, code);
            Assert.Matches("^App=[0-9A-F]{40} Mil=[0-9A-F]{40}\n$", output);
        }

        [Fact]
        public void Ed2kLinks_ArePrintedAndLogged_AndAMissingPathIsSkipped()
        {
            var logPath = Path.Combine(dir, "logs", "ed2k.txt");
            var output = Run("--BradaTorMisc.PrintEd2kLink=true", "--BradaTorMisc.Ed2kLogPath=" + logPath,
                Write("a.txt", "abc"), Path.Combine(dir, "missing.txt"), Write("b.txt", "hello world")).Output;

            // The link for the missing path is skipped. The log therefore holds exactly these two
            // lines, in argument order, even though its logs directory did not exist beforehand.
            string[] links = ["ed2k://|file|a.txt|3|a448017aaf21d8525fc10ae87aa6729d|/", "ed2k://|file|b.txt|11|aa010fbc1d14c795d86ef98c95479d17|/"];
            Assert.All(links, link => Assert.Contains(link + "\n", output));
            Assert.Contains("Error processing " + Path.Combine(dir, "missing.txt"), output);
            Assert.Equal(links, File.ReadAllLines(logPath));
        }

        [Fact]
        public void Report_HoldsTheFileAndTheHashesThatTheRunComputed()
        {
            var file = Write("a.txt", "abc");

            var report = Run("--Reporting.Reports=BradaTorReport", file).Output;
            Assert.Contains("<Name>a.txt</Name>", report);
            Assert.Contains("<Size>3</Size>", report);
            // Without PrintEd2kLink the run computes no ED2K hash, so the report has no ED2K
            // element.
            Assert.DoesNotContain("<ED2K>", report);

            Assert.Contains("<ED2K>A448017AAF21D8525FC10AE87AA6729D</ED2K>", Run("--Reporting.Reports=BradaTorReport", "--BradaTorMisc.PrintEd2kLink=true", file).Output);
        }

        [Fact]
        public void Session_IsTestedBeforeProcessing_AndItsFailuresStopTheRun()
        {
            var file = Write("a.mkv", "abc");
            using (var server = Server())
            {
                // The connection test runs before any file is processed, so its message is the
                // first output line.
                var output = Run([.. Account(server.UdpPort, "Alice:" + AliceKey), file]).Output;
                Assert.StartsWith("Testing bradator connection\n", output);
                Assert.EndsWith("ACreq(Done: 1 Failed: 0 Pending: 0)\n", output);
            }
            using (var server = Server())
                Assert.EndsWith("Couldn't establish session with bradator (WrongUsernameOrApiKey)\n", Run([.. Account(server.UdpPort, "Alice:wrong"), file]).Output);
            // No server listens on a freshly freed port, so the session test times out.
            Assert.EndsWith("Couldn't establish session with bradator (Timeout)\n", Run([.. Account(FreePort(), "Alice:" + AliceKey), file]).Output);
            using (var server = Server(disabled: true))
                Assert.EndsWith("Couldn't establish session with bradator (Client Disabled)\n", Run([.. Account(server.UdpPort, "Alice:" + AliceKey), file]).Output);
            // The server demands a version one above the entry assembly's Build number. The client
            // reports that it is outdated, yet the dump still completes.
            using (var server = Server(minVersion: (short)(Assembly.GetEntryAssembly()!.GetName().Version!.Build + 1)))
            {
                var output = Run([.. Account(server.UdpPort, "Alice:" + AliceKey), file]).Output;
                Assert.Contains("Client is outdated", output);
                Assert.EndsWith("ACreq(Done: 1 Failed: 0 Pending: 0)\n", output);
            }
        }

        [Fact]
        public void Dump_SendsTheReportOfEachDumpableFile_AndLogsADumpThatFailsAfterItsRetries_OrIsRefused()
        {
            string[] files = [Write("a.mkv", "abc"), Write("b.avi", "hello world"), Write("c.bin", "x")];
            using (var server = Server())
            {
                // c.bin gets no report, so only a.mkv and b.avi reach the server, in argument
                // order.
                var output = Run([.. Account(server.UdpPort, "Alice:" + AliceKey, "--BradaTorMisc.PrintEd2kLink=true"), .. files]).Output;
                Assert.EndsWith("ACreq(Done: 2 Failed: 0 Pending: 0)\n", output);
                Assert.DoesNotContain("c.bin", output);
                Assert.Collection(server.Received,
                    report => Assert.StartsWith("Report from alice: <File><Name>a.mkv</Name><Size>3</Size>", report),
                    report => Assert.StartsWith("Report from alice: <File><Name>b.avi</Name><Size>11</Size>", report));
            }

            var errorPath = Path.Combine(dir, "errors", "acreq.txt");
            var log = new StopOnSession();
            // The server's log writer disposes the server once the session is set up. The dump
            // request that follows therefore gets no reply, and it is retried once before failing.
            using (var server = log.Server = Server(log))
            {
                var output = Run([.. Account(server.UdpPort, "Alice:" + AliceKey, "--BradaTorAvmf.ACreqErrorPath=" + errorPath), files[0]]).Output;
                Assert.EndsWith("ACreq(Done: 0 Failed: 1 Pending: 0)\n", output);
                Assert.Equal([files[0] + ": Timeout / Timeout / Retrying", files[0] + ": Timeout / Timeout / Failed"], File.ReadAllLines(errorPath));
            }

            // With the acknowledgement code set to 500, the server answers the dump with an error
            // response. The dump fails and is counted as Failed.
            using (var server = Server(ackCode: "500"))
            {
                var output = Run([.. Account(server.UdpPort, "Alice:" + AliceKey), files[0]]).Output;
                Assert.Contains("DumpError: ErrorResponse / Error response code 500 / Failed", output);
                Assert.EndsWith("ACreq(Done: 0 Failed: 1 Pending: 0)\n", output);
            }
        }

        // The server stops once it has set up the session of the connection test, so that the dumps that follow are not acknowledged.
        private sealed class StopOnSession : StringWriter
        {
            public BradaTorServer.BradaTorServer? Server;

            /// <summary>
            /// Only WriteLine(string) is overridden, and it writes nothing. It just watches for the
            /// server's session line and disposes Server at that point.
            /// </summary>
            public override void WriteLine(string? value)
            {
                if (value!.StartsWith("Session "))
                    Server!.Dispose();
            }
        }

        [Fact]
        public void ErrorUpload_SendsTheExceptionThatTheHostReports()
        {
            using var server = Server();
            // Reading the missing file makes the host report an exception. With UploadErrors set,
            // that exception is sent to the server.
            Run([.. Account(server.UdpPort, "Alice:" + AliceKey, "--BradaTorMisc.UploadErrors=true"), Path.Combine(dir, "missing.mkv")]);

            Assert.Contains(server.Received, error => error.StartsWith("Error from ") && error.Contains("Could not find file '" + Path.Combine(dir, "missing.mkv")));
        }

        [Fact]
        public void FileMove_ReplacesTheTokenWithTheAnimeTitle()
        {
            // Starting a TCP listener on port 0 gets a free port from the OS. Stopping it frees
            // the port again so the server's HTTP side can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var httpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var server = Server(httpPort: httpPort);

            // The token in the pattern resolves to the title of anime id 1, taken from the
            // server's HTTP API, so the file lands in a folder named after that title.
            var (code, output) = Run("--BradaTorHttpApi.BaseUrl=http://localhost:" + httpPort,
                "--FileMove.Pattern=" + Path.Combine(dir, "${BradaTorWebApi.Anime.Title}", "${FileName}"), Write("a.mkv", "abc"));

            Assert.Equal(0, code);
            Assert.Equal("Moved to " + Path.Combine(dir, "Cowboy Bebop", "a.mkv") + "\n", output);
            Assert.True(File.Exists(Path.Combine(dir, "Cowboy Bebop", "a.mkv")));
        }
    }
}
