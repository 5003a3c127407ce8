// Stand-in for AVDump3 (AVDump3Lib.Misc) and ExtKnot.StringInvariants: only the members that AVD3BradaTorModule calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace AVDump3Lib.Misc
{
    [Flags]
    public enum BaseOption
    {
        CaseInsensitive = 1,
        Uri = 2,
    }

    public static class BitConverterEx
    {
        public static string ToString(this byte[] value, BaseOption options)
            => options.HasFlag(BaseOption.CaseInsensitive) ? Convert.ToHexStringLower(value) : Convert.ToHexString(value);
    }

    public class AppendLineManager
    {
        private readonly Dictionary<string, StreamWriter> writers = new();

        public void AppendLine(string path, string line)
        {
            lock (writers)
            {
                if (!writers.TryGetValue(path, out var writer))
                    writers.Add(path, writer = new StreamWriter(path, true) { AutoFlush = true });
                writer.WriteLine(line);
            }
        }

        public void Clear()
        {
            lock (writers)
            {
                foreach (var writer in writers.Values)
                    writer.Dispose();
                writers.Clear();
            }
        }
    }
}

namespace ExtKnot.StringInvariants
{
    public static class StringInvariantsExtensions
    {
        public static bool InvEqualsOrd(this string value, string other) => string.Equals(value, other, StringComparison.Ordinal);

        public static bool InvStartsWithOrdCI(this string value, string prefix) => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
