/*
 * Packs a set of files into one binary bundle as a deferred build action. The bundle holds a fixed
 * header string, a uint giving where file data begins, and one descriptor per file (data offset,
 * byte length, name length, UTF-8 name). Every file's raw bytes follow in the same order. Run
 * sizes all descriptors first, so each offset is known before anything is written.
 */
using Bee.Core;
using NiceIO;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;

namespace WebGLPlayerBuildProgram
{
    class DataAssembler
    {
        struct DataFile
        {
            public string path;
            public long length;
            public byte[] internalPath;

            public DataFile(string path, string internalPath)
            {
                this.path = path;
                this.length = new FileInfo(path).Length;
                // Backslashes become forward slashes, and the stored name length is the UTF-8 byte
                // count, not the character count.
                this.internalPath = Encoding.UTF8.GetBytes(internalPath.Replace('\\', '/'));
            }
        }

        static void Run(CSharpActionContext context, Dictionary<string, string> inputFiles)
        {
            var files = new List<DataFile>();
            foreach (var entry in inputFiles)
            {
                // Input paths that do not exist at build time are skipped, so they get neither a
                // descriptor nor data.
                if (entry.Key.ToNPath().Exists())
                    files.Add(new DataFile(entry.Key, entry.Value));
            }

            // Produce output
            // note: offsets are relative to the end of stream descriptor
            var headerBytes = Encoding.UTF8.GetBytes("UnityWebData1.0\0");
            // Offsets come out measured from the start of the file. With the 16-byte header and
            // one file named "a.txt", 16 + 4 + 12 + 5 = 37, so that file's data starts at byte 37.
            var offsetToFileData = (long)headerBytes.Length + 4/*offset to end of stream descriptors*/;
            foreach (var file in files)
                offsetToFileData += (4/*stream descriptor offset*/ + 4/*stream descriptor length*/ + 4/*stream descriptor name length*/) + file.internalPath.Length;

            using (var writer = new BinaryWriter(File.Open(context.Targets[0].ToString(), FileMode.Create)))
            {
                // Header
                writer.Write(headerBytes);
                writer.Write((uint)offsetToFileData);

                // Stream the descriptors for each file
                foreach (var file in files)
                {
                    writer.Write((uint)offsetToFileData);
                    writer.Write((uint)file.length);
                    writer.Write((uint)file.internalPath.Length);
                    writer.Write(file.internalPath);

                    offsetToFileData += file.length;
                }

                // Stream the file data
                foreach (var file in files)
                    writer.Write(File.ReadAllBytes(file.path));
            }
        }

        public NPath Setup(NPath output, Dictionary<string, string> inputFiles)
        {
            // The dictionary keys are the on-disk inputs tracked for rebuilds, and the whole
            // dictionary is handed to Run as action data.
            Backend.Current.AddCSharpAction("Assemble WebGL Data", new[] { output }, inputFiles.Keys.ToNPaths().ToArray() /*input paths*/, Run, inputFiles);
            return output;
        }
    }
}
