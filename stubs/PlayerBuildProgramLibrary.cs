// Stand-in for the editor's player build library: the base player build steps, with IL2CPP and UnityLinker reduced to placeholder output.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Tools;
using BeeBuildProgramCommon;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary
{
    public class Il2CppConversionResult
    {
        public NativeProgram GeneratedCode { get; set; }
    }

    public class Il2CppSetup
    {
        public Il2CppConversionResult ConversionResult { get; set; }
    }

    public class ShortPathArtifactLocationPolicy : ArtifactLocationPolicy
    {
        public override NPath Folder { get; }

        public ShortPathArtifactLocationPolicy(NPath root, NativeProgram program, NativeProgramConfiguration configuration)
        {
            Folder = root.Combine(program.Name);
        }
    }

    public static class Packages
    {
        public static NPath Resolve(string path) => path;
    }

    public static class FilesHelper
    {
        public const string ChangeWorkingDirCommand = "cd";
        public const string CopyCommand = "cp";

        public static NPath SetupCopyFile(NPath destination, NPath source) => CopyTool.Instance().Setup(destination, source);
    }

    public static class SevenZip
    {
        public enum CompressionFormat
        {
            Gzip
        }

        public static NPath Setup(PlayerBuildProgramBase program, CompressionFormat format, NPath output, NPath input)
        {
            Backend.Current.AddCSharpAction("Gzip", new[] { output }, new[] { input }, context =>
            {
                using var stream = new GZipStream(File.Create(output.ToString()), CompressionLevel.Optimal);
                stream.Write(input.ReadAllBytes());
            });
            return output;
        }
    }

    public abstract class PlayerBuildProgramBase : IDisposable
    {
        protected readonly BuildProgramContext m_Context;
        protected readonly NPath m_Artifacts;

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildProgramContext(args[1]);
            m_Artifacts = $"Library/Bee/artifacts/{ArtifactsSubFolderName}";
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
        }

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }
        protected EditorConfig EditorConfig { get; }
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath PlatformBuildTargetDir => PlayerBuildConfig.PlatformBuildTargetDir.ToNPath().MakeAbsolute();
        protected NPath Il2CppOutput => $"{m_Artifacts}/il2cppOutput";
        protected string GameAssemblyName => "GameAssembly" + GeneratedCodeLibraryExtension;
        protected NPath LinkerToEditorData => $"{m_Artifacts}/UnityLinkerToEditorData.json";

        protected abstract string ArtifactsSubFolderName { get; }
        protected abstract bool SupportsEngineStripping { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath PlayerBackupDir { get; }
        protected abstract NPath PlayerIl2CppDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract string LinkerArchitecture { get; }
        protected abstract string[] AdditionalCppFilesForIl2Cpp { get; }
        protected abstract bool CopyIl2CppResources { get; }
        protected abstract Func<NPath, bool> CopyIl2CppEtcFilter { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain);
        protected abstract ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath);
        protected abstract IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null);

        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            return new[] { CopyTool.Instance().Setup(PlayerDataDir.Combine(dataRelativePath), srcFile) };
        }

        protected virtual ConversionSettings CreateIl2CppConversionSettings() => new ConversionSettings();

        protected virtual Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            var settings = CreateIl2CppConversionSettings();
            var assemblies = $"{PlayerBuildConfig.StagingArea}/Managed".ToNPath().FilesIfExists("*.dll");
            var sources = assemblies.Select(a => Il2CppOutput.Combine($"cpp/{a.FileNameWithoutExtension}.cpp")).ToArray();
            NPath methodMap = $"{Il2CppOutput}/cpp/Symbols/MethodMap.tsv";
            var dataFiles = assemblies.Select(a => $"Resources/{a.FileNameWithoutExtension}-resources.dat")
                .Concat(new[] { "Metadata/global-metadata.dat", "etc/mono/2.0/machine.config", "etc/mono/4.0/machine.config" })
                .Select(f => Il2CppOutput.Combine($"data/{f}")).ToArray();
            var flags = new Dictionary<string, bool>
            {
                ["--emit-method-map"] = settings.EmitMethodMap,
                ["--enable-stacktrace"] = settings.EnableStacktrace,
                ["--emit-null-checks"] = settings.EmitNullChecks,
                ["--enable-array-bounds-check"] = settings.EnableArrayBoundsCheck
            }.Where(f => f.Value).Select(f => " " + f.Key);
            var options = $"--platform={Il2CppPlatformName} --architecture={LinkerArchitecture}{string.Concat(flags)}";
            var targets = sources.Concat(dataFiles).Append(LinkerToEditorData).Concat(settings.EmitMethodMap ? new[] { methodMap } : new NPath[0]);

            // The action writes placeholder text instead of converting anything: each .cpp holds
            // only a comment with the options and its assembly's name, and each data file,
            // global-metadata.dat included, holds one line of text, where real IL2CPP writes
            // converted C++ and binary metadata.
            Backend.Current.AddCSharpAction("IL2CPP", targets.ToArray(), assemblies, context =>
            {
                foreach (var (assembly, source) in assemblies.Zip(sources))
                    source.WriteAllText($"// il2cpp {options}\n// converted from {assembly.FileName}\n");
                foreach (var file in dataFiles)
                    file.WriteAllText($"{file.FileName} of {string.Join(", ", assemblies.Select(a => a.FileName))}\n");
                LinkerToEditorData.WriteAllText($"{{\"assemblies\":[{string.Join(",", assemblies.Select(a => $"\"{a.FileName}\""))}]}}\n");
                if (settings.EmitMethodMap)
                    methodMap.WriteAllText(string.Concat(assemblies.Select(a => $"{a.FileNameWithoutExtension}\t{a.FileName}\n")));
            });

            var generatedCode = new NativeProgram(gameAssemblyOutput.FileNameWithoutExtension);
            generatedCode.Sources.Add(sources.Concat(AdditionalCppFilesForIl2Cpp.Select(Packages.Resolve)));
            return new Il2CppSetup { ConversionResult = new Il2CppConversionResult { GeneratedCode = generatedCode } };
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            NPath dataDir = $"{PlayerBuildConfig.StagingArea}/Data";
            foreach (var file in dataDir.Files(true))
                foreach (var path in SetupPlayerDataFile(file.RelativeTo(dataDir), file))
                    yield return path;

            foreach (var plugin in m_Context.InputData.Get<PluginsData>().Plugins)
            {
                var pluginPath = Packages.Resolve(plugin.AssetPath);
                foreach (var path in SetupCopyPlugin(pluginPath, PlayerPluginsDir?.Combine(pluginPath.FileName), plugin))
                    yield return path;
            }

            NPath gameAssemblyOutput = $"{Il2CppOutput}/build/{GameAssemblyName}";
            var il2cpp = SetupIl2Cpp(gameAssemblyOutput);
            NPath il2cppData = $"{Il2CppOutput}/data";
            foreach (var file in il2cppData.Files(true))
            {
                var relativePath = file.RelativeTo(il2cppData);
                if (relativePath.IsChildOf("Metadata") || (relativePath.IsChildOf("Resources") && CopyIl2CppResources) || (relativePath.IsChildOf("etc") && CopyIl2CppEtcFilter(file)))
                    foreach (var path in SetupPlayerDataFile(PlayerIl2CppDataDir.Combine(relativePath), file))
                        yield return path;
            }

            var toolchain = GetIl2CppToolChain(MakePlatformBuildLogic(new EnvironmentData()), null, null, null);
            var configuration = new NativeProgramConfiguration(CodeGen.Release, toolchain, false);
            foreach (var path in il2cpp.ConversionResult.GeneratedCode.SetupSpecificConfiguration(configuration, Il2CppNativeProgramFormatFor(toolchain), gameAssemblyOutput.Parent).Paths)
                yield return path;
        }

        public void RunBuildProgram()
        {
            foreach (var _ in SetupPlayerBuild())
            {
            }
        }

        public void Dispose()
        {
        }
    }
}
