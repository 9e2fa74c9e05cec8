// Stand-in for Unity's NiceIO path library: the NPath members that the build program calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode
    {
        Native,
        Forward
    }

    public class NPath
    {
        private readonly string m_Path;

        /// <summary>
        /// Only backslashes become slashes and trailing slashes are trimmed; . and .. segments stay
        /// as written, where NiceIO collapses them.
        /// </summary>
        public NPath(string path)
        {
            m_Path = path.Replace('\\', '/');
            if (m_Path.Length > 1)
                m_Path = m_Path.TrimEnd('/');
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public override string ToString() => m_Path;

        public string FileName => m_Path.Substring(m_Path.LastIndexOf('/') + 1);

        public string Extension => Path.GetExtension(FileName).TrimStart('.');

        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);

        public NPath Parent => Path.GetDirectoryName(m_Path);

        public bool IsRelative => !Path.IsPathRooted(m_Path);

        /// <summary>
        /// Joins with a slash and no check, whereas NiceIO's Combine throws when the argument is
        /// not a relative path.
        /// </summary>
        public NPath Combine(NPath path) => $"{m_Path}/{path}";

        public bool IsChildOf(NPath parent) => m_Path.StartsWith($"{parent}/");

        public NPath RelativeTo(NPath basePath) => Path.GetRelativePath(basePath.ToString(), m_Path);

        public NPath MakeAbsolute() => Path.GetFullPath(m_Path);

        public bool Exists() => File.Exists(m_Path) || Directory.Exists(m_Path);

        public bool FileExists() => File.Exists(m_Path);

        public NPath[] Files(bool recurse) => Find("*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

        public NPath[] FilesIfExists(string pattern) => Directory.Exists(m_Path) ? Find(pattern, SearchOption.TopDirectoryOnly) : new NPath[0];

        private NPath[] Find(string pattern, SearchOption option) => Directory.GetFiles(m_Path, pattern, option).OrderBy(f => f, System.StringComparer.Ordinal).Select(f => new NPath(f)).ToArray();

        public byte[] ReadAllBytes() => File.ReadAllBytes(m_Path);

        public string ReadAllText() => File.ReadAllText(m_Path);

        public string[] ReadAllLines() => File.ReadAllLines(m_Path);

        public void WriteAllText(string text) => File.WriteAllText(m_Path, text);

        public string InQuotes(SlashMode slashMode = SlashMode.Forward) => m_Path.InQuotes(slashMode);
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);

        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));

        public static string InQuotes(this string text, SlashMode slashMode = SlashMode.Forward) => $"\"{(slashMode == SlashMode.Native ? text.Replace('/', Path.DirectorySeparatorChar) : text)}\"";
    }
}
