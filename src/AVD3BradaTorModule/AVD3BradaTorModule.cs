using BradaTor;
using AVD3BradaTorModule.ACreqing;
using AVD3BradaTorModule.Reports;
using AVDump3CL;
using AVDump3Lib.Information.InfoProvider;
using AVDump3Lib.Information.MetaInfo;
using AVDump3Lib.Information.MetaInfo.Core;
using AVDump3Lib.Misc;
using AVDump3Lib.Modules;
using AVDump3Lib.Processing;
using AVDump3Lib.Processing.BinaryChecker.BlockConsumer.Core;
using AVDump3Lib.Processing.FileMove;
using AVDump3Lib.Processing.FileMove.Core;
using AVDump3Lib.Reporting;
using AVDump3Lib.Reporting.Core;
using AVDump3Lib.Settings;
using AVDump3Lib.Settings.Core;
using ExtKnot.StringInvariants;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Reflection;

namespace AVD3BradaTorModule
{
    public class AVD3BradaTorModule : IAVD3Module, IFileMoveConfigure
    {
        /// <summary>
        /// Carries the connection test result from CommitResult back to the thread waiting in
        /// ConfigurationFinished.
        /// </summary>
        class ACReqConnectionTestTag
        {
            public int Retries;
            public string? ErrorMessage;
            public bool Success;

            public ManualResetEvent WaitHandle { get; } = new ManualResetEvent(false);
        }

        private static readonly Type[] ProviderTypes = new[] {
            typeof(MatroskaProvider),
            typeof(OggProvider),
            typeof(FormatInfoProvider),
            typeof(MediaInfoLibProvider),
            typeof(HashProvider) };

        /// <summary>
        /// With isDirectory false the path is taken as a file, and only its parent directory is
        /// created. An empty setting or a bare file name yields no directory, so nothing is
        /// created.
        /// </summary>
        internal static void CreateDirectoryChain(string path, bool isDirectory = false)
        {
            if (!isDirectory)
                path = Path.GetDirectoryName(path)!;

            if (!string.IsNullOrEmpty(path))
                Directory.CreateDirectory(path);
        }

        private AVD3BradaTorModuleSettings? settings;
        private ACreqQueue? acreqQueue;

        private IAVD3ProcessingModule processingModule = null!;
        private IAVD3CLModule clModule = null!;
        private int successCount;
        private int failedCount;
        private int pendingCount;
        private readonly AppendLineManager lineWriter = new();

        /// <summary>
        /// Compared case-insensitively and without the leading dot.
        /// </summary>
        private readonly HashSet<string> dumpableExtensions = new(new[]{
                "vtt", "s2k", "fsb", "sup", "zeg", "m4a", "m4v", "rv",
                "mk3d", "mkv3d", "dtshd", "thd", "xss", "js", "rt", "tts",
                "smil", "tmp", "pjs", "webm", "lrc", "avi", "mpg", "mpeg",
                "m2ts", "trp", "ts", "rm", "ra", "rmvb", "asf", "wmv", "wma",
                "mov", "ogm", "ogg", "mp4", "mkv", "mks", "swf", "flv", "ogv",
                "srt", "sub", "ssa", "smi", "idx", "ass", "txt", "mp3", "aac",
                "ac3", "dts", "wav", "flac", "mka", "rar", "zip", "ace", "7z",
                "qt", "mlp"},
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts signalled so shutdown is not held back. It is reset only when Authentication is
        /// configured, and ProcessingFinished sets it again once the pending ACreq commits have
        /// drained.
        /// </summary>
        private readonly ManualResetEvent shutdownWait = new(true);

        public AVD3BradaTorModule()
        {

        }

        public void Initialize(IReadOnlyCollection<IAVD3Module> modules)
        {
            processingModule = modules.OfType<IAVD3ProcessingModule>().Single();
            clModule = modules.OfType<IAVD3CLModule>().Single();

            clModule.RegisterShutdownDelay(shutdownWait);
            clModule.ExceptionThrown += ExceptionThrown;
            clModule.ProcessingFinished += ProcessingFinished;
            clModule.FileProcessed += FileProcessed;

            var settingsModule = modules.OfType<IAVD3SettingsModule>().Single();
            settingsModule.RegisterSettings(AVD3BradaTorModuleSettings.GetProperties());
            settingsModule.ConfigurationFinished += ConfigurationFinished;

            var reportingModule = modules.OfType<IAVD3ReportingModule>().Single();
            reportingModule.AddReportFactory(new ReportFactory("BradaTorReport",
                    Lang.ResourceManager.GetString("BradaTorAvmf.BradaTorReport.Description"),
                (FileMetaInfo fileMetaInfo) => new BradaTorReport(fileMetaInfo))
                );
        }

        public ModuleInitResult Initialized()
        {
            return new ModuleInitResult(false);
        }

        public void Shutdown()
        {
            lineWriter.Clear();
        }

        /// <summary>
        /// Polls every 500 ms until every queued ACreq is committed or given up, then waits 2 s
        /// more before releasing the shutdown delay.
        /// </summary>
        private async void ProcessingFinished(object? sender, EventArgs e)
        {
            while (pendingCount != 0)
                await Task.Delay(500).ConfigureAwait(false);
            await Task.Delay(2000).ConfigureAwait(false);
            shutdownWait.Set();
        }

        private void ConsoleWriteProgress(AVD3ConsoleProgressBuilder sb)
        {
            sb.Append("ACreq(Done: ").Append(successCount).Append(" Failed: ")
                .Append(failedCount).Append(" Pending: ").Append(pendingCount)
                .Append(')')
                .AppendLine();
        }

        public void ConfigurationFinished(object? sender, SettingsModuleInitResult args)
        {
            settings = new AVD3BradaTorModuleSettings(args.Store);

            // Prints the two hashes and cancels configuration with an empty message, so nothing
            // gets processed.
            if (settings.Misc._Hash)
            {
                clModule.WriteLine("App=" + ACreqQueue.AppHash() + " Mil=" + ACreqQueue.MilHash());
                args.Cancel("");
                return;
            }

            if (!string.IsNullOrEmpty(settings.Misc.Ed2kLogPath) || settings.Misc.PrintEd2kLink)
            {
                // ED2K is the only consumer the ed2k log and link need.
                processingModule.BlockConsumerFilter += (object? s, BlockConsumerFilterEventArgs e) =>
                {
                    if (e.BlockConsumerName.InvEqualsOrd("ED2K"))
                        e.Accept();
                };
            }

            if (settings.Avmf.Authentication != null)
            {
                shutdownWait.Reset();

                clModule.Console.WriteProgress += ConsoleWriteProgress;

                try
                {
                    using var libmi = new MediaInfoLibNativeMethods();
                    string libmiVersion = libmi.Option("Info_Version", "");
                    // With Authentication active only this exact MediaInfo version string is
                    // accepted. A failure to load the library also cancels.
                    if (!libmiVersion.Equals("MediaInfoLib - v21.09"))
                    {
                        args.Cancel("Mediainfo library version (" + libmiVersion + ") mismatch while Authentication is active");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    args.Cancel("Media Info Library not found. Error: " + ex.Message);
                    return;
                }

                int mainBuild = Assembly.GetExecutingAssembly().GetName().Version!.Build;
                // Every loaded assembly whose full name starts with "AVD" must have this
                // assembly's Build number.
                if (!AppDomain.CurrentDomain.GetAssemblies().Where(x => x.FullName!.StartsWith("AVD")).All(x => x.GetName().Version!.Build == mainBuild))
                {
                    args.Cancel("Incompatible program files");
                    return;
                }

                // Takes the first resolved address of the endpoint's family, or any address when
                // the family is Unspecified. First throws if nothing matches.
                var bradatorAddress = Dns.GetHostAddresses(settings.Avmf.HostEndPoint.Host!).First(x => x.AddressFamily == settings.Avmf.HostEndPoint.AddressFamily || settings.Avmf.HostEndPoint.AddressFamily == AddressFamily.Unspecified);

                acreqQueue = new ACreqQueue(
                    new IPEndPoint(bradatorAddress, settings.Avmf.HostEndPoint.Port),
                    settings.Avmf.Authentication.Name,
                    settings.Avmf.Authentication.Password,
                    "avdumpthree",
                    Assembly.GetEntryAssembly()!.GetName().Version!.Build,
                    settings.Avmf.Timeout.Delay,
                    settings.Avmf.LocalPort
                    );
                acreqQueue.CommitResult += CommitResult;

                clModule.WriteLine("Testing bradator connection");

                //Test connection
                var connectionTag = new ACReqConnectionTestTag();
                // The test sends no report payload. CommitResult recognizes the reply by the tag
                // type.
                acreqQueue.QueryACReq(null, connectionTag);
                // Blocks configuration until CommitResult signals the test tag. Every outcome
                // except a retry sets the handle, and a retry means another callback for the same
                // tag follows.
                connectionTag.WaitHandle.WaitOne();
                if (!connectionTag.Success)
                {
                    args.Cancel("Couldn't establish session with bradator (" + connectionTag.ErrorMessage + ")");
                }

                processingModule.BlockConsumerFilter += (object? s, BlockConsumerFilterEventArgs e) =>
                {
                    // Accepts exactly these consumers, compared with InvEqualsOrd.
                    if ("CRC32,ED2K,MD5,SHA1,TTH,MKV,OGG".Split(',').Any(x => e.BlockConsumerName.InvEqualsOrd(x)))
                        e.Accept();
                };

                processingModule.FilePathFilter += (object? s, FilePathFilterEventArgs e) =>
                {
                    // GetExtension keeps the dot, so ".mkv" becomes "mkv". Files without an
                    // extension yield "" and are declined.
                    if (!dumpableExtensions.Contains(Path.GetExtension(e.FilePath).Replace(".", "")))
                        e.Decline();
                };
            }


            CreateDirectoryChain(settings.Avmf.ACreqErrorPath, false);
            CreateDirectoryChain(settings.Misc.Ed2kLogPath, false);
        }

        private void CommitResult(object? sender, CommitResultEventArgs e)
        {
            string[]? lines = null;
            string? logline = null;
            // A null tag is reported as a format error and logged without a file path.
            if (e.Tag == null)
            {
                clModule.WriteLine("Format Error" + (e.Exception != null ? ": " + e.Exception.Message : "") + ": Check for program updates.");
                lines = new[] { $"DumpError: {e.Exception!.Status} / {e.Exception.Message}", "" };
                logline = $"{e.Exception.Status} / {e.Exception.Message}";
            }
            else if (e.Tag is ACreqContext tag)
            {

                if (e.Exception == null)
                {
                    tag.Committed.SetResult(true);
                    Interlocked.Increment(ref successCount);
                    Interlocked.Decrement(ref pendingCount);
                }
                else
                {
                    // Once RetryCount reaches Timeout.Count the file counts as failed. Only final
                    // outcomes decrement pendingCount, so retries keep ProcessingFinished waiting.
                    if (tag.RetryCount >= settings!.Avmf.Timeout.Count)
                    {
                        tag.Committed.SetResult(false);
                        Interlocked.Increment(ref failedCount);
                        Interlocked.Decrement(ref pendingCount);
                    }
                    else
                    {
                        // RetryCount counts the resends of this file.
                        e.Retry = true;
                        tag.RetryCount++;
                    }
                    lines = new[] { $"DumpError: {e.Exception.Status} / {e.Exception.Message} / {(e.Retry ? "Retrying" : "Failed")}",
                        "Directory: " + Path.GetDirectoryName(tag.FilePath), "FileName: " + Path.GetFileName(tag.FilePath),
                        ""
                    };
                    logline = $"{tag.FilePath}: {e.Exception.Status} / {e.Exception.Message} / {(e.Retry ? "Retrying" : "Failed")}";
                }
            }
            else if (e.Tag is ACReqConnectionTestTag connectionTag)
            {
                if (e.Exception == null)
                {
                    connectionTag.Success = true;
                    connectionTag.WaitHandle.Set();
                }
                else
                {
                    // These statuses end the test at once without retrying.
                    if (e.Exception.Status == ACReqExceptionStatus.PacketFormat)
                    {
                        clModule.WriteLine("Client is most likely disabled. Check for updates.");
                        connectionTag.ErrorMessage = "Invalid Format";
                        connectionTag.WaitHandle.Set();
                        return;
                    }
                    if (e.Exception.Status == ACReqExceptionStatus.DisabledClientVersion)
                    {
                        clModule.WriteLine(e.Exception.Message);
                        connectionTag.ErrorMessage = "Client Disabled";
                        connectionTag.WaitHandle.Set();
                        return;
                    }
                    // An outdated client shows the message in red and pauses 10 s, then continues
                    // as a successful connection.
                    if (e.Exception.Status == ACReqExceptionStatus.OutdatedClient)
                    {
                        Console.ForegroundColor = System.ConsoleColor.Red;
                        Console.WriteLine(e.Exception.Message);
                        Console.ResetColor();
                        Thread.Sleep(10000);
                        connectionTag.Success = true;
                        connectionTag.WaitHandle.Set();
                        return;
                    }

                    clModule.WriteLine("Pending BradaTor reply timed out");
                    // Retries starts at 0, so with Count 3 the test makes up to 4 attempts before
                    // the status becomes the error message.
                    if (connectionTag.Retries < settings!.Avmf.Timeout.Count)
                    {
                        connectionTag.Retries++;
                        e.Retry = true;
                    }
                    else
                    {
                        connectionTag.ErrorMessage = e.Exception.Status.ToString();
                        connectionTag.WaitHandle.Set();
                    }
                }
            }

            if (lines != null)
                clModule.Console.WriteLine(lines);
            if (logline != null && !string.IsNullOrEmpty(settings!.Avmf.ACreqErrorPath))
                lineWriter.AppendLine(settings!.Avmf.ACreqErrorPath, logline);
        }

        private void FileProcessed(object? sender, AVD3CLFileProcessedEventArgs e)
        {
            var meta = e.FileMetaInfo;
            if (!meta.FileInfo.Exists)
                return;

            var fileSize = meta.FileInfo.Length;
            // For a reparse point, the length read through the opened stream is added to
            // FileInfo.Length. The ED2K2 link below still uses FileInfo.Length alone.
            if (meta.FileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                using var fs = meta.FileInfo.OpenRead();
                fileSize += fs.Length;
            }

            var hashProvider = meta.CondensedProviders.OfType<HashProvider>().FirstOrDefault();
            var ed2kHashArr = (hashProvider?.Select<ImmutableArray<byte>>(HashInfoItemType.ED2K))?.Value.ToArray();
            var ed2kHash2Arr = (hashProvider?.Select<ImmutableArray<byte>>(HashInfoItemType.ED2K2))?.Value.ToArray();
            if (ed2kHashArr != null)
            {
                string ed2kLink = $"ed2k://|file|{Path.GetFileName(meta.FileInfo.FullName)}|{fileSize}|{ed2kHashArr.ToString(BaseOption.CaseInsensitive | BaseOption.Uri)}|/";
                if (ed2kHash2Arr != null)
                    ed2kLink += $"*ed2k://|file|{Path.GetFileName(meta.FileInfo.FullName)}|{meta.FileInfo.Length}|{ed2kHash2Arr.ToString(BaseOption.CaseInsensitive | BaseOption.Uri)}|/";

                if (!string.IsNullOrEmpty(settings!.Misc.Ed2kLogPath))
                    lineWriter.AppendLine(settings!.Misc.Ed2kLogPath, ed2kLink);
                if (settings!.Misc.PrintEd2kLink)
                    clModule.Console.WriteLine(ed2kLink);
            }

            if (acreqQueue == null)
                return;

            // Suggested extensions come from the first condensed provider. When none are given,
            // the list is empty.
            var possibleExtensionsImm = meta.CondensedProviders.First().Select<ImmutableArray<string>>(MediaProvider.SuggestedFileExtensionType)?.Value ?? ImmutableArray.Create<string>();
            // Strips one leading dot so the value matches dumpableExtensions.
            var extNoDot = meta.FileInfo.Extension.StartsWith('.') ? meta.FileInfo.Extension.Substring(1) : meta.FileInfo.Extension;

            // Needs a dumpable extension, either on disk or suggested by the provider. The
            // Matroska check fails only when Matroska info exists without metadata, and files
            // without that info pass.
            if (!(dumpableExtensions.Contains(extNoDot)
                || dumpableExtensions.Intersect(possibleExtensionsImm, StringComparer.OrdinalIgnoreCase).Any())
                || !(meta.Providers.OfType<MatroskaProvider>().SingleOrDefault()?.MFI?.HasMetaData() ?? true)
                )
            {
                if (!string.IsNullOrEmpty(settings!.Avmf.ACreqErrorPath))
                    lineWriter.AppendLine(settings!.Avmf.ACreqErrorPath, meta.FileInfo.FullName + " ACreq Preconditionscheck failed");
                return;
            }

            var report = new BradaTorReport(meta);

            try
            {
                var tag = new ACreqContext(meta.FileInfo.FullName, new TaskCompletionSource<bool>());
                // Serialized without indentation or declaration as an XML fragment, then sent as
                // UTF-8 bytes.
                var xmlString = report.ReportToString(
                    new XmlWriterSettings
                    {
                        Indent = false,
                        NewLineChars = "\n",
                        CheckCharacters = false,
                        Encoding = Encoding.UTF8,
                        OmitXmlDeclaration = true,
                        ConformanceLevel = ConformanceLevel.Fragment
                    }
                    );

                acreqQueue.QueryACReq(Encoding.UTF8.GetBytes(xmlString), tag);

                e.AddProcessingTask(tag.Committed.Task);
                // Counted only after the query is queued. If building the report throws, the file
                // never becomes pending.
                Interlocked.Increment(ref pendingCount);
            }
            catch (Exception ex)
            {
                ex.Data.Add("Path", meta.FileInfo.FullName);
                // Failures building or queuing the report go to a UTC-timestamped .xml file in the
                // current directory instead of stopping processing.
                File.WriteAllText(DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + ".xml", ex.ToString());
            }
        }

        private void ExceptionThrown(object? sender, AVD3CLModuleExceptionEventArgs e)
        {
            // Uploads only when UploadErrors is on and Authentication is set, because acreqQueue
            // is only created under Authentication.
            if (!(settings?.Misc.UploadErrors ?? false) || settings?.Avmf.Authentication == null)
                return;

            // Any failure while reporting an error is swallowed, so this handler never throws.
            try
            {
                using var ms = new MemoryStream();
                using (var xw = XmlWriter.Create(ms, new XmlWriterSettings
                {
                    Indent = false,
                    NewLineChars = "\n",
                    CheckCharacters = false,
                    Encoding = Encoding.UTF8,
                    OmitXmlDeclaration = true,
                }))
                    e.Exception.Save(xw);
                // The joined frame values identify the error. SHA1 gives 20 bytes, written as 40
                // uppercase hex digits once BitConverter's dashes are removed.
                var exceptionString = string.Join(", ", e.Exception.Descendants("Frame").Select(x => x.Value));
                var exceptionHash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(exceptionString));

                acreqQueue!.CommitError(ms.ToArray(), BitConverter.ToString(exceptionHash).Replace("-", ""));

            }
            catch (Exception)
            {

            }
        }

        void IFileMoveConfigure.ConfigureServiceCollection(IServiceCollection services)
        {
            // Settings are read when the singleton is first resolved, so ConfigurationFinished
            // must have run before then.
            services.AddSingleton<IBradaTorWebApiAnimeClient>((IServiceProvider sp) => new BradaTorWebApiAnimeClient(settings!.HttpApi.BaseUrl, new HttpClient()));
        }

        string? IFileMoveConfigure.ReplaceToken(string key, FileMoveContext ctx)
        {
            // Matched by case-insensitive prefix. It fetches anime 1, blocks on the async call and
            // returns its first title. Other keys return null.
            if (key.InvStartsWithOrdCI("BradaTorWebApi.Anime.Title"))
            {
                var client = ctx.ServiceProvider.GetRequiredService<IBradaTorWebApiAnimeClient>();
                var anime = client.AnimeAsync(1, null).Result;
                var title = anime.Titles.First().Title;
                return title;
            }

            return null;
        }
    }
}
