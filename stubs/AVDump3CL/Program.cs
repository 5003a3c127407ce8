// Stand-in for AVDump3CL, the AVDump3 command-line program: it loads the AVD3*Module.dll files beside it, takes
// --Group.Name=value settings and file paths, hashes each file (ED2K, MD5, SHA1) and hands it to the modules.
using AVDump3Lib.Information.InfoProvider;
using AVDump3Lib.Information.MetaInfo.Core;
using AVDump3Lib.Modules;
using AVDump3Lib.Processing;
using AVDump3Lib.Processing.BinaryChecker.BlockConsumer.Core;
using AVDump3Lib.Processing.FileMove;
using AVDump3Lib.Processing.FileMove.Core;
using AVDump3Lib.Reporting;
using AVDump3Lib.Settings;
using AVDump3Lib.Settings.Core;
using AVDump3Lib.Settings.TypeConversion;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Crypto.Digests;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace AVDump3CL
{
    public static class Program
    {
        private static readonly ISettingProperty Reports = new SettingProperty(new SettingGroup("Reporting"), "Reports", typeof(string), "", DefaultConversion.ToObject);
        private static readonly ISettingProperty Pattern = new SettingProperty(new SettingGroup("FileMove"), "Pattern", typeof(string), "", DefaultConversion.ToObject);

        public static int Main(string[] args)
        {
            var settingsModule = new AVD3SettingsModule();
            var reportingModule = new AVD3ReportingModule();
            var processingModule = new AVD3ProcessingModule();
            var clModule = new AVD3CLModule();
            var modules = new List<IAVD3Module> { settingsModule, reportingModule, processingModule, clModule };
            foreach (var path in Directory.GetFiles(AppContext.BaseDirectory, "AVD3*Module.dll"))
                modules.AddRange(Assembly.LoadFrom(path).GetTypes()
                    .Where(t => typeof(IAVD3Module).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                    .Select(t => (IAVD3Module)Activator.CreateInstance(t)!));

            foreach (var module in modules)
                module.Initialize(modules);
            if (modules.Select(m => m.Initialized()).ToArray().Any(r => r.CancelStartup))
                return 1;

            settingsModule.RegisterSettings(new[] { Reports, Pattern });
            var store = new SettingStore(settingsModule.Properties);
            var filePaths = new List<string>();
            foreach (var arg in args)
            {
                if (!arg.StartsWith("--"))
                {
                    filePaths.Add(arg);
                    continue;
                }
                var (name, value) = (arg[2..].Split('=', 2)[0], arg.Contains('=') ? arg.Split('=', 2)[1] : "");
                var property = store.Properties.FirstOrDefault(p => p.Group.Name + "." + p.Name == name);
                if (property == null)
                {
                    Console.WriteLine("Unknown setting: " + name);
                    return 1;
                }
                try
                {
                    store.SetPropertyValue(property, property.ToObject(value));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Invalid value for {name}: '{value}' ({ex.Message})");
                    return 1;
                }
            }

            var initResult = settingsModule.FinishConfiguration(store);
            if (initResult.Cancelled)
            {
                if (!string.IsNullOrEmpty(initResult.CancelReason))
                    Console.WriteLine(initResult.CancelReason);
                return string.IsNullOrEmpty(initResult.CancelReason) ? 0 : 1;
            }

            var reportNames = ((string)store.GetPropertyValue(Reports.Group, Reports.Name)!).Split(',', StringSplitOptions.RemoveEmptyEntries);
            var pattern = (string)store.GetPropertyValue(Pattern.Group, Pattern.Name)!;
            foreach (var filePath in filePaths)
            {
                if (processingModule.DeclinesFile(filePath))
                    continue;
                try
                {
                    var fileMetaInfo = new FileMetaInfo(new FileInfo(filePath), new[] { Hash(filePath, processingModule.AcceptedBlockConsumers()) });
                    clModule.OnFileProcessed(fileMetaInfo);
                    foreach (var reportName in reportNames)
                        Console.WriteLine(reportingModule.Factories[reportName].Create(fileMetaInfo).ReportToString(new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }));
                    if (pattern.Length != 0)
                        MoveFile(filePath, pattern, modules.OfType<IFileMoveConfigure>().ToArray());
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error processing {filePath}: {ex.Message}");
                    clModule.OnExceptionThrown(ex);
                }
                clModule.Console.WriteProgressLines();
            }

            clModule.OnProcessingFinished();
            clModule.Console.WriteProgressLines();
            foreach (var module in modules)
                module.Shutdown();
            return 0;
        }

        private static void MoveFile(string filePath, string pattern, IFileMoveConfigure[] configures)
        {
            var services = new ServiceCollection();
            foreach (var configure in configures)
                configure.ConfigureServiceCollection(services);
            using var serviceProvider = services.BuildServiceProvider();
            var ctx = new FileMoveContext(serviceProvider);

            var destination = Path.GetFullPath(Regex.Replace(pattern, @"\$\{([^}]*)\}", match => match.Groups[1].Value == "FileName"
                ? Path.GetFileName(filePath)
                : configures.Select(c => c.ReplaceToken(match.Groups[1].Value, ctx)).FirstOrDefault(x => x != null) ?? match.Value));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Move(filePath, destination);
            Console.WriteLine("Moved to " + destination);
        }

        private const int ED2KChunkSize = 9728000;

        private static HashProvider Hash(string filePath, ISet<string> blockConsumers)
        {
            using var stream = File.OpenRead(filePath);
            using var md5 = blockConsumers.Contains("MD5") ? IncrementalHash.CreateHash(HashAlgorithmName.MD5) : null;
            using var sha1 = blockConsumers.Contains("SHA1") ? IncrementalHash.CreateHash(HashAlgorithmName.SHA1) : null;
            var ed2k = blockConsumers.Contains("ED2K");
            var chunkHashes = new List<byte[]>();
            var buffer = new byte[ED2KChunkSize];
            int length;
            while ((length = stream.ReadAtLeast(buffer, buffer.Length, false)) != 0)
            {
                if (ed2k)
                    chunkHashes.Add(MD4(buffer.AsSpan(0, length)));
                md5?.AppendData(buffer, 0, length);
                sha1?.AppendData(buffer, 0, length);
            }

            var provider = new HashProvider();
            if (ed2k)
            {
                // A size that is a whole number of chunks has two forms in use: with an empty last chunk (ED2K) and without (ED2K2).
                var wholeChunks = stream.Length >= ED2KChunkSize && stream.Length % ED2KChunkSize == 0;
                provider.Add(HashInfoItemType.ED2K, ED2KRoot(wholeChunks ? chunkHashes.Append(MD4(default)).ToList() : chunkHashes));
                if (wholeChunks)
                    provider.Add(HashInfoItemType.ED2K2, ED2KRoot(chunkHashes));
            }
            if (md5 != null)
                provider.Add(HashInfoItemType.MD5, ImmutableArray.Create(md5.GetHashAndReset()));
            if (sha1 != null)
                provider.Add(HashInfoItemType.SHA1, ImmutableArray.Create(sha1.GetHashAndReset()));
            return provider;
        }

        // One chunk: its MD4 (an empty file has no chunk, and the MD4 of no chunk hashes is the MD4 of no data); else the MD4 of the chunks' MD4s.
        private static ImmutableArray<byte> ED2KRoot(IReadOnlyList<byte[]> chunkHashes)
            => ImmutableArray.Create(chunkHashes.Count == 1 ? chunkHashes[0] : MD4(chunkHashes.SelectMany(x => x).ToArray()));

        private static byte[] MD4(ReadOnlySpan<byte> data)
        {
            var digest = new MD4Digest();
            digest.BlockUpdate(data);
            var hash = new byte[digest.GetDigestSize()];
            digest.DoFinal(hash, 0);
            return hash;
        }
    }

    // The host's own modules take no part in the module lifecycle.
    internal abstract class AVD3HostModule : IAVD3Module
    {
        public void Initialize(IReadOnlyCollection<IAVD3Module> modules) { }
        public ModuleInitResult Initialized() => new(false);
        public void Shutdown() { }
    }

    internal class AVD3SettingsModule : AVD3HostModule, IAVD3SettingsModule
    {
        public List<ISettingProperty> Properties { get; } = new();

        public event EventHandler<SettingsModuleInitResult>? ConfigurationFinished;

        public void RegisterSettings(IEnumerable<ISettingProperty> settings) => Properties.AddRange(settings);

        public SettingsModuleInitResult FinishConfiguration(ISettingStore store)
        {
            var result = new SettingsModuleInitResult(store);
            ConfigurationFinished?.Invoke(this, result);
            return result;
        }
    }

    internal class AVD3ReportingModule : AVD3HostModule, IAVD3ReportingModule
    {
        public Dictionary<string, ReportFactory> Factories { get; } = new();

        public void AddReportFactory(ReportFactory reportFactory) => Factories.Add(reportFactory.Name, reportFactory);
    }

    internal class AVD3ProcessingModule : AVD3HostModule, IAVD3ProcessingModule
    {
        private static readonly string[] BlockConsumerNames = "CRC32,ED2K,MD5,SHA1,TTH,MKV,OGG".Split(',');

        public event EventHandler<BlockConsumerFilterEventArgs>? BlockConsumerFilter;
        public event EventHandler<FilePathFilterEventArgs>? FilePathFilter;

        public bool DeclinesFile(string filePath)
        {
            var e = new FilePathFilterEventArgs(filePath);
            FilePathFilter?.Invoke(this, e);
            return e.Declined;
        }

        public ISet<string> AcceptedBlockConsumers() => BlockConsumerNames.Where(name =>
        {
            var e = new BlockConsumerFilterEventArgs(name);
            BlockConsumerFilter?.Invoke(this, e);
            return e.Accepted;
        }).ToHashSet();
    }

    internal class AVD3CLModule : AVD3HostModule, IAVD3CLModule
    {
        private readonly List<WaitHandle> shutdownDelays = new();

        public event EventHandler<AVD3CLModuleExceptionEventArgs>? ExceptionThrown;
        public event EventHandler? ProcessingFinished;
        public event EventHandler<AVD3CLFileProcessedEventArgs>? FileProcessed;

        public AVD3Console Console { get; } = new();

        public void RegisterShutdownDelay(WaitHandle waitHandle) => shutdownDelays.Add(waitHandle);

        public void WriteLine(string line) => Console.WriteLine(line);

        public void OnFileProcessed(FileMetaInfo fileMetaInfo)
        {
            var e = new AVD3CLFileProcessedEventArgs(fileMetaInfo);
            FileProcessed?.Invoke(this, e);
            Task.WaitAll(e.ProcessingTasks.ToArray());
        }

        public void OnExceptionThrown(Exception ex) => ExceptionThrown?.Invoke(this, new AVD3CLModuleExceptionEventArgs(
            new XElement("Exception", new XAttribute("Type", ex.GetType().FullName!), new XElement("Message", ex.Message),
                new XElement("Stack", new StackTrace(ex).GetFrames().Select(f => new XElement("Frame", f.GetMethod()?.DeclaringType + "." + f.GetMethod()?.Name))))));

        public void OnProcessingFinished()
        {
            ProcessingFinished?.Invoke(this, EventArgs.Empty);
            foreach (var waitHandle in shutdownDelays)
                waitHandle.WaitOne();
        }
    }
}
