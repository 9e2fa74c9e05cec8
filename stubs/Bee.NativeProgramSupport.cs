// Stand-in for Bee's native program support: a program's sources and libraries, built by its format.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public enum CodeGen
    {
        Release
    }

    public class Architecture
    {
    }

    public class PrecompiledLibrary
    {
        public NPath Path { get; }

        public PrecompiledLibrary(NPath path)
        {
            Path = path;
        }
    }

    public class StaticLibrary : PrecompiledLibrary
    {
        public StaticLibrary(NPath path) : base(path)
        {
        }
    }

    public class PerFileDefines
    {
        private readonly List<(string define, NPath[] files)> m_Defines = new List<(string, NPath[])>();

        public void Add(string define, IEnumerable<NPath> files) => m_Defines.Add((define, files.ToArray()));

        public IEnumerable<string> For(NPath file) => m_Defines.Where(d => d.files.Any(f => f.ToString() == file.ToString())).Select(d => d.define);
    }

    public class NativeProgramConfiguration
    {
        /// <summary>
        /// The codeGen, toolChain and lump arguments are all discarded in this stub, unlike Bee,
        /// whose configuration exposes them as properties.
        /// </summary>
        public NativeProgramConfiguration(CodeGen codeGen, ToolChain toolChain, bool lump)
        {
        }
    }

    public class BuiltNativeProgram
    {
        public NPath[] Paths { get; set; }
    }

    public abstract class NativeProgramFormat
    {
        public abstract BuiltNativeProgram Setup(NativeProgram program, NPath folder);
    }

    public abstract class ToolChain
    {
        public NativeProgramFormat StaticLibraryFormat { get; protected set; }
    }

    public abstract class ArtifactLocationPolicy
    {
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory { get; set; }

        public abstract NPath Folder { get; }
    }

    public class NativeProgram
    {
        public string Name { get; }
        public List<PrecompiledLibrary> Libraries { get; } = new List<PrecompiledLibrary>();
        public List<NPath> Sources { get; } = new List<NPath>();
        public List<NPath> NonLumpableFiles { get; } = new List<NPath>();
        public PerFileDefines PerFileDefines { get; } = new PerFileDefines();

        public NativeProgram(string name)
        {
            Name = name;
        }

        public BuiltNativeProgram SetupSpecificConfiguration(NativeProgramConfiguration config, NativeProgramFormat format, NPath folder = null)
        {
            return format.Setup(this, folder ?? ArtifactLocationPolicy.Factory(this, config).Folder);
        }
    }

    public class StaticLibraryFormat : NativeProgramFormat
    {
        private readonly string m_Extension;

        public StaticLibraryFormat(string extension)
        {
            m_Extension = extension;
        }

        /// <summary>
        /// No compiler runs: the archive is a text file of each source's path, its -D defines and
        /// its text, where Bee compiles the sources and packs the object files into a static
        /// library.
        /// </summary>
        public override BuiltNativeProgram Setup(NativeProgram program, NPath folder)
        {
            NPath archive = $"{folder}/{program.Name}.{m_Extension}";
            var sources = program.Sources.Concat(program.NonLumpableFiles).DistinctBy(s => s.ToString()).ToArray();
            Backend.Current.AddCSharpAction($"Archive {archive.FileName}", new[] { archive }, sources, context =>
                archive.WriteAllText(string.Concat(sources.Select(s => $"// {s}{string.Concat(program.PerFileDefines.For(s).Select(d => " -D" + d))}\n{s.ReadAllText()}\n"))));
            return new BuiltNativeProgram { Paths = new[] { archive } };
        }
    }
}
