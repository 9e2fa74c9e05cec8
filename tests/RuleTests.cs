/*
 * Unit tests that call the WebGL build rules directly on small files, without running the build
 * program. Each test gets its own temporary folder, since xUnit makes a new instance per test.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace WebGLPlayerBuildProgram.Tests
{
    public class RuleTests
    {
        private readonly string m_Dir = Directory.CreateTempSubdirectory("webgl-rules").FullName;

        [Fact]
        public void GzipMarkerReplacesTheCommentAfterAnExtraFieldAndFileName()
        {
            var compressed = new MemoryStream();
            using (var gzip = new GZipStream(compressed, CompressionMode.Compress, true))
                gzip.Write(Encoding.UTF8.GetBytes("content"));
            var bytes = compressed.ToArray();
            // Byte 3 is the gzip FLG byte; 4, 8 and 16 set FEXTRA, FNAME and FCOMMENT.
            bytes[3] = 4 | 8 | 16;
            // An extra field of length 3 (little-endian 3, 0) with three bytes, then the
            // zero-terminated name and comment, spliced in after the 10-byte fixed header.
            var header = new byte[] { 3, 0, 1, 2, 3 }.Concat(Encoding.UTF8.GetBytes("name\0old comment\0"));
            File.WriteAllBytes($"{m_Dir}/in.gz", bytes.Take(10).Concat(header).Concat(bytes.Skip(10)).ToArray());

            GzipMarker.Setup($"{m_Dir}/in.gz", $"{m_Dir}/out.gz");

            // The 45 bytes are the 5-byte extra field, the 5-byte name and the 35-byte marker, so
            // only the comment is replaced.
            Assert.Equal("\u0003\0\u0001\u0002\u0003name\0UnityWeb Compressed Content (gzip)\0", Encoding.UTF8.GetString(File.ReadAllBytes($"{m_Dir}/out.gz"), 10, 45));
            Assert.Equal("content", Encoding.UTF8.GetString(PlayerBuild.Unpack($"{m_Dir}/out.gz")));
        }

        [Fact]
        public void GzipMarkerRejectsTruncatedInput()
        {
            // Each input is cut short at a different point: in the fixed header, the extra length,
            // the extra data, the name and the comment before its zero.
            var truncated = new[]
            {
                new byte[] { 0x1f, 0x8b, 8 },
                new byte[] { 0x1f, 0x8b, 8, 4, 0, 0, 0, 0, 0, 3, 9 },
                new byte[] { 0x1f, 0x8b, 8, 4, 0, 0, 0, 0, 0, 3, 9, 0, 1 },
                new byte[] { 0x1f, 0x8b, 8, 8, 0, 0, 0, 0, 0, 3, (byte)'n' },
                new byte[] { 0x1f, 0x8b, 8, 16, 0, 0, 0, 0, 0, 3, (byte)'c' }
            };
            foreach (var input in truncated)
            {
                File.WriteAllBytes($"{m_Dir}/in.gz", input);
                Assert.Throws<InvalidDataException>(() => GzipMarker.Setup($"{m_Dir}/in.gz", $"{m_Dir}/out.gz"));
            }
        }

        [Fact]
        public void MinificationMapIsSortedByOriginalNameWithEscapesAsUnicode()
        {
            File.WriteAllLines($"{m_Dir}/build.js.symbols", new[] { "0:zeta", "1:caf\\c3\\a9", "2:alpha" });

            MinificationMapExtractor.Setup($"{m_Dir}/build.js.symbols", $"{m_Dir}/map");

            Assert.Equal("{\n \"2\": \"alpha\",\n \"1\": \"caf\\u00c3\\u00a9\",\n \"0\": \"zeta\"\n}", File.ReadAllText($"{m_Dir}/map"));
        }

        [Fact]
        public void DataAssemblerWritesEachFileAtItsOffsetAndSkipsMissingOnes()
        {
            File.WriteAllText($"{m_Dir}/a", "first");
            File.WriteAllText($"{m_Dir}/b", "second file");

            // The missing source is skipped, and the backslash in sub\B becomes a slash.
            new DataAssembler().Setup($"{m_Dir}/out.data", new Dictionary<string, string> { [$"{m_Dir}/a"] = "A", [$"{m_Dir}/missing"] = "M", [$"{m_Dir}/b"] = "sub\\B" });

            Assert.Equal(new Dictionary<string, string> { ["A"] = "first", ["sub/B"] = "second file" }, PlayerBuild.ReadWebData(File.ReadAllBytes($"{m_Dir}/out.data")));
        }
    }
}
