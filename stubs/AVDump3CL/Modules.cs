// Stand-in for AVDump3 (AVDump3Lib's module, processing, reporting and file-move types, AVDump3CL's CL module types):
// only the members that AVD3BradaTorModule calls.
using AVDump3Lib.Information.MetaInfo.Core;
using AVDump3Lib.Modules;
using AVDump3Lib.Processing.FileMove.Core;
using AVDump3Lib.Reporting.Core;
using AVDump3Lib.Settings.Core;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace AVDump3Lib.Modules
{
    public interface IAVD3Module
    {
        void Initialize(IReadOnlyCollection<IAVD3Module> modules);
        ModuleInitResult Initialized();
        void Shutdown();
    }

    public class ModuleInitResult
    {
        public bool CancelStartup { get; }

        public ModuleInitResult(bool cancelStartup) => CancelStartup = cancelStartup;
    }
}

namespace AVDump3Lib.Settings
{
    public interface IAVD3SettingsModule : IAVD3Module
    {
        event EventHandler<SettingsModuleInitResult> ConfigurationFinished;
        void RegisterSettings(IEnumerable<ISettingProperty> settings);
    }

    public class SettingsModuleInitResult : EventArgs
    {
        public ISettingStore Store { get; }
        public bool Cancelled { get; private set; }
        public string? CancelReason { get; private set; }

        public SettingsModuleInitResult(ISettingStore store) => Store = store;

        public void Cancel(string? reason)
        {
            Cancelled = true;
            CancelReason = reason;
        }
    }
}

namespace AVDump3Lib.Processing
{
    using AVDump3Lib.Processing.BinaryChecker.BlockConsumer.Core;

    public interface IAVD3ProcessingModule : IAVD3Module
    {
        event EventHandler<BlockConsumerFilterEventArgs> BlockConsumerFilter;
        event EventHandler<FilePathFilterEventArgs> FilePathFilter;
    }

    public class FilePathFilterEventArgs : EventArgs
    {
        public string FilePath { get; }
        public bool Declined { get; private set; }

        public FilePathFilterEventArgs(string filePath) => FilePath = filePath;

        public void Decline() => Declined = true;
    }
}

namespace AVDump3Lib.Processing.BinaryChecker.BlockConsumer.Core
{
    public class BlockConsumerFilterEventArgs : EventArgs
    {
        public string BlockConsumerName { get; }
        public bool Accepted { get; private set; }

        public BlockConsumerFilterEventArgs(string blockConsumerName) => BlockConsumerName = blockConsumerName;

        public void Accept() => Accepted = true;
    }
}

namespace AVDump3Lib.Processing.FileMove
{
    public interface IFileMoveConfigure
    {
        void ConfigureServiceCollection(IServiceCollection services);
        string? ReplaceToken(string key, FileMoveContext ctx);
    }
}

namespace AVDump3Lib.Processing.FileMove.Core
{
    public class FileMoveContext
    {
        public IServiceProvider ServiceProvider { get; }

        public FileMoveContext(IServiceProvider serviceProvider) => ServiceProvider = serviceProvider;
    }
}

namespace AVDump3Lib.Reporting
{
    public interface IAVD3ReportingModule : IAVD3Module
    {
        void AddReportFactory(ReportFactory reportFactory);
    }

    public class ReportFactory
    {
        public string Name { get; }
        public Func<FileMetaInfo, XmlReport> Create { get; }

        public ReportFactory(string name, string? description, Func<FileMetaInfo, XmlReport> create)
        {
            Name = name;
            Create = create;
        }
    }
}

namespace AVDump3Lib.Reporting.Core
{
    public abstract class XmlReport
    {
        protected abstract XDocument Report { get; }

        public string ReportToString(XmlWriterSettings settings)
        {
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb, settings))
                Report.Root!.WriteTo(writer);
            return sb.ToString();
        }
    }
}

namespace AVDump3CL
{
    public interface IAVD3CLModule : IAVD3Module
    {
        event EventHandler<AVD3CLModuleExceptionEventArgs> ExceptionThrown;
        event EventHandler ProcessingFinished;
        event EventHandler<AVD3CLFileProcessedEventArgs> FileProcessed;
        AVD3Console Console { get; }
        void RegisterShutdownDelay(WaitHandle waitHandle);
        void WriteLine(string line);
    }

    public class AVD3CLModuleExceptionEventArgs : EventArgs
    {
        public XElement Exception { get; }

        public AVD3CLModuleExceptionEventArgs(XElement exception) => Exception = exception;
    }

    public class AVD3CLFileProcessedEventArgs : EventArgs
    {
        public FileMetaInfo FileMetaInfo { get; }
        public List<Task<bool>> ProcessingTasks { get; } = new();

        public AVD3CLFileProcessedEventArgs(FileMetaInfo fileMetaInfo) => FileMetaInfo = fileMetaInfo;

        public void AddProcessingTask(Task<bool> task)
        {
            lock (ProcessingTasks)
                ProcessingTasks.Add(task);
        }
    }

    public class AVD3Console
    {
        public event Action<AVD3ConsoleProgressBuilder>? WriteProgress;

        public void WriteLine(params string[] lines)
        {
            lock (this)
                foreach (var line in lines)
                    System.Console.WriteLine(line);
        }

        public void WriteProgressLines()
        {
            var builder = new AVD3ConsoleProgressBuilder();
            WriteProgress?.Invoke(builder);
            if (builder.Length != 0)
                WriteLine(builder.ToString().TrimEnd('\n'));
        }
    }

    public class AVD3ConsoleProgressBuilder
    {
        private readonly StringBuilder sb = new();

        public int Length => sb.Length;

        public AVD3ConsoleProgressBuilder Append(string value) { sb.Append(value); return this; }
        public AVD3ConsoleProgressBuilder Append(int value) { sb.Append(value); return this; }
        public AVD3ConsoleProgressBuilder Append(char value) { sb.Append(value); return this; }
        public AVD3ConsoleProgressBuilder AppendLine() { sb.Append('\n'); return this; }

        public override string ToString() => sb.ToString();
    }
}
