using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace LanroTor.Tests
{
    public class OffsetStreamTests
    {
        [Fact]
        public void ZipAppendedToExecutableReadsThroughOffsetStream()
        {
            var zipBytes = new MemoryStream();
            // leaveOpen is true because disposing the archive writes its central directory, and
            // zipBytes must stay usable for WriteTo afterward.
            using (var zip = new ZipArchive(zipBytes, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in new[] { ("AlnoDor.exe", "programa"), ("data/config.txt", "ajustes") })
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                    writer.Write(text);
                }
            }

            // The installer image comes first and the ZIP follows it, as "copy /b" appends it.
            const int leadLength = 4096;
            var installer = new MemoryStream();
            installer.Write(Enumerable.Repeat((byte)0x4D, leadLength).ToArray());
            zipBytes.WriteTo(installer);

            // Offsets stored in the ZIP count from its own first byte, so reading must start past
            // the 4096 lead bytes.
            using var archive = new ZipArchive(new OffsetStream(installer, leadLength), ZipArchiveMode.Read);
            var contents = archive.Entries.ToDictionary(
                e => e.FullName,
                e => new StreamReader(e.Open(), Encoding.UTF8).ReadToEnd());

            Assert.Equal("programa", contents["AlnoDor.exe"]);
            Assert.Equal("ajustes", contents["data/config.txt"]);
            Assert.Equal(2, contents.Count);
        }
    }
}
