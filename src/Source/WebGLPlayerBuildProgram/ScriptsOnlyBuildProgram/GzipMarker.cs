/*
 * Rewrites a gzip file so that its header carries a fixed zero-terminated comment, as a deferred
 * build action registered by Setup. Run walks the RFC 1952 header and skips the optional extra
 * field and file name. It measures any existing comment so that comment is dropped. It then writes
 * the header with the comment flag set, the new comment, and the remaining bytes unchanged.
 */
using Bee.Core;
using NiceIO;
using System.IO;
using System.Text;

namespace WebGLPlayerBuildProgram
{
    class GzipMarker
    {
        enum GZipFlags : byte
        {
            HeaderExtraFieldBit = 4,
            HeaderFileNameBit = 8,
            HeaderCommentBit = 16
        }

        private static void Run(CSharpActionContext context)
        {
            NPath input = context.Inputs[0];
            string msg = string.Format("Cannot add gzip comment to {0}. Unexpected gzip file format.", input);

            var data = input.ReadAllBytes();
            // The fixed gzip header is 10 bytes long, and its flag byte sits at index 3.
            var position = 10;
            var contentStartPosition = 0;

            if (position > data.Length)
                throw new InvalidDataException();

            var flags = data[3];

            // skip over extra bytes
            if ((flags & ((byte)GZipFlags.HeaderExtraFieldBit)) != 0)
            {
                if (position + 2 > data.Length)
                    throw new InvalidDataException(msg);
                // The extra field starts with a little-endian 2-byte length. Bytes 5 and 1 give 5
                // + 256 = 261, so position moves from 10 to 273.
                position += 2 + data[position] + (data[position + 1] * 256);
                if (position > data.Length)
                    throw new InvalidDataException(msg);
            }

            // skip filename
            if ((flags & ((byte)GZipFlags.HeaderFileNameBit)) != 0)
            {
                while (position < data.Length && data[position] != 0)
                    position++;
                if (position + 1 > data.Length)
                    throw new InvalidDataException(msg);
                position++;
            }

            // skip comment
            if ((flags & ((byte)GZipFlags.HeaderCommentBit)) != 0)
            {
                // position stays at the start of the comment, so the header copy ends before the
                // old comment. contentStartPosition counts the comment's bytes, including its
                // terminator.
                while (position + contentStartPosition < data.Length && data[position + contentStartPosition] != 0)
                    contentStartPosition++;
                if (position + contentStartPosition + 1 > data.Length)
                    throw new InvalidDataException(msg);
                contentStartPosition++;
            }

            using (var writer = new BinaryWriter(File.Open(context.Targets[0].ToString(), FileMode.Create)))
            {
                // set the comment gzip flag
                data[3] |= (byte)(GZipFlags.HeaderCommentBit);

                // copy the header
                writer.Write(data, 0, position);

                // add the unity warning signature
                writer.Write(Encoding.UTF8.GetBytes("UnityWeb Compressed Content (gzip)\0"));

                // copy the contents
                writer.Write(data, position + contentStartPosition, data.Length - position - contentStartPosition);
            }
        }

        public static NPath Setup(NPath inputPath, NPath outputPath)
        {
            Backend.Current.AddCSharpAction(
                "GzipMarker",
                new[] { outputPath },
                new[] { inputPath } /*input paths*/,
                Run
                );
            return outputPath;
        }
    }
}
