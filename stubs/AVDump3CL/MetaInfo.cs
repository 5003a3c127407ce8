// Stand-in for AVDump3 (AVDump3Lib's meta info and info provider types): only the members that AVD3BradaTorModule calls.
// The container parsers (Matroska, Ogg, format info, MediaInfo) are not rebuilt: only HashProvider is filled by the host's program.
using AVDump3Lib.Information.MetaInfo.Core;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace AVDump3Lib.Information.MetaInfo.Core
{
    public class MetaInfoItemType
    {
        public string Key { get; }

        public MetaInfoItemType(string key) => Key = key;
    }

    public class MetaInfoItemType<T> : MetaInfoItemType
    {
        public MetaInfoItemType(string key) : base(key) { }
    }

    public class MetaInfoItem
    {
        public MetaInfoItemType Type { get; }
        public object Value { get; }

        public MetaInfoItem(MetaInfoItemType type, object value)
        {
            Type = type;
            Value = value;
        }
    }

    public class MetaInfoItem<T> : MetaInfoItem
    {
        public new T Value => (T)base.Value;

        public MetaInfoItem(MetaInfoItemType<T> type, T value) : base(type, value!) { }
    }

    public abstract class MetaDataProvider
    {
        private readonly List<MetaInfoItem> items = new();

        public string Name { get; }
        public IReadOnlyList<MetaInfoItem> Items => items;

        protected MetaDataProvider(string name) => Name = name;

        public void Add<T>(MetaInfoItemType<T> type, T value) => items.Add(new MetaInfoItem<T>(type, value));

        public MetaInfoItem<T>? Select<T>(MetaInfoItemType<T> type) => items.OfType<MetaInfoItem<T>>().FirstOrDefault(x => x.Type == type);
    }

    public class FileMetaInfo
    {
        public FileInfo FileInfo { get; }
        public IReadOnlyList<MetaDataProvider> Providers { get; }
        public IReadOnlyList<MetaDataProvider> CondensedProviders => Providers;

        public FileMetaInfo(FileInfo fileInfo, IReadOnlyList<MetaDataProvider> providers)
        {
            FileInfo = fileInfo;
            Providers = providers;
        }
    }
}

namespace AVDump3Lib.Information.MetaInfo
{
    public static class MediaProvider
    {
        public static readonly MetaInfoItemType<ImmutableArray<string>> SuggestedFileExtensionType = new("SuggestedFileExtension");
    }
}

namespace AVDump3Lib.Information.InfoProvider
{
    public static class HashInfoItemType
    {
        public static readonly MetaInfoItemType<ImmutableArray<byte>> ED2K = new("ED2K");
        public static readonly MetaInfoItemType<ImmutableArray<byte>> ED2K2 = new("ED2K2");
        public static readonly MetaInfoItemType<ImmutableArray<byte>> MD5 = new("MD5");
        public static readonly MetaInfoItemType<ImmutableArray<byte>> SHA1 = new("SHA1");
    }

    public class HashProvider : MetaDataProvider
    {
        public HashProvider() : base(nameof(HashProvider)) { }
    }

    public class MatroskaFileInfo
    {
        private readonly bool hasMetaData;

        public MatroskaFileInfo(bool hasMetaData) => this.hasMetaData = hasMetaData;

        public bool HasMetaData() => hasMetaData;
    }

    public class MatroskaProvider : MetaDataProvider
    {
        public MatroskaFileInfo? MFI { get; }

        public MatroskaProvider(MatroskaFileInfo? mfi) : base(nameof(MatroskaProvider)) => MFI = mfi;
    }

    public class OggProvider : MetaDataProvider
    {
        public OggProvider() : base(nameof(OggProvider)) { }
    }

    public class FormatInfoProvider : MetaDataProvider
    {
        public FormatInfoProvider() : base(nameof(FormatInfoProvider)) { }
    }

    public class MediaInfoLibProvider : MetaDataProvider
    {
        public MediaInfoLibProvider() : base(nameof(MediaInfoLibProvider)) { }
    }

    // Stand-in for AVDump3's binding of the MediaInfo library, which AVDump3 bundles at 21.09 (no registry serves that version):
    // it reports that version and parses no media.
    public sealed class MediaInfoLibNativeMethods : IDisposable
    {
        public string Option(string option, string value) => option == "Info_Version" ? "MediaInfoLib - v21.09" : "";

        public void Dispose() { }
    }
}
