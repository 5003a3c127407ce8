/*
 * Builds an XML report for one file: its name and size in bytes, then one element per metadata
 * provider, with one child element per item named by the item's type key.
 */
using AVDump3Lib.Information.MetaInfo.Core;
using AVDump3Lib.Reporting.Core;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Xml.Linq;

namespace AVD3BradaTorModule.Reports
{
    public class BradaTorReport : XmlReport
    {
        protected override XDocument Report { get; }

        public BradaTorReport(FileMetaInfo fileMetaInfo)
        {
            // Byte-array values become uppercase hex, so bytes 0x0A, 0xFF give "0AFF". Every other
            // value is passed to XElement unchanged as content.
            Report = new XDocument(new XElement("File",
                new XElement("Name", fileMetaInfo.FileInfo.Name),
                new XElement("Size", fileMetaInfo.FileInfo.Length),
                fileMetaInfo.Providers.Select(provider => new XElement(provider.Name,
                    provider.Items.Select(item => new XElement(item.Type.Key,
                        item.Value is ImmutableArray<byte> bytes ? Convert.ToHexString(bytes.AsSpan()) : item.Value))))));
        }
    }
}
