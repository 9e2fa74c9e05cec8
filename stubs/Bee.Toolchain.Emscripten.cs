// Stand-in for Bee's Emscripten toolchain and for emcc: links the libraries' text and bytes into the files emcc would write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.Emscripten
{
    public enum EmscriptenArchitecture
    {
        AsmJs,
        Wasm
    }

    public enum EmscriptenLineEndingsMode
    {
        Linux
    }

    public enum EmscriptenMultithreadingMode
    {
        Disabled,
        Enabled
    }

    public class JavascriptLibrary : PrecompiledLibrary
    {
        public JavascriptLibrary(NPath path) : base(path)
        {
        }
    }

    public class PreJsLibrary : PrecompiledLibrary
    {
        public PreJsLibrary(NPath path) : base(path)
        {
        }
    }

    public class EmscriptenSdk
    {
        public EmscriptenArchitecture Architecture { get; }
        /// <summary>
        /// A fixed bare name, where Bee's SDK gives the node binary inside the SDK folder.
        /// </summary>
        public NPath NodeExe => "node";

        /// <summary>
        /// The path, isDownloadable and version arguments are ignored; only the architecture is
        /// kept.
        /// </summary>
        public EmscriptenSdk(NPath path, EmscriptenArchitecture architecture, bool isDownloadable, string version)
        {
            Architecture = architecture;
        }
    }

    public class EmscriptenToolchain : ToolChain
    {
        public EmscriptenSdk Sdk { get; }

        public EmscriptenToolchain(EmscriptenSdk sdk, string staticLibraryExtension)
        {
            Sdk = sdk;
            StaticLibraryFormat = new StaticLibraryFormat(staticLibraryExtension);
        }
    }

    public class EmscriptenDynamicLinker
    {
        public List<string> Flags { get; } = new List<string>();

        private EmscriptenDynamicLinker With(bool condition, string flag)
        {
            if (condition)
                Flags.Add(flag);
            return this;
        }

        public EmscriptenDynamicLinker WithMemoryInitFile(bool value) => With(true, $"--memory-init-file {(value ? 1 : 0)}");
        public EmscriptenDynamicLinker WithOptLevel(string level) => With(true, $"-O{level}");
        public EmscriptenDynamicLinker WithDebugLevel(string level) => With(true, $"-g{level}");
        public EmscriptenDynamicLinker WithOutputEol(EmscriptenLineEndingsMode mode) => With(true, $"--output_eol {mode.ToString().ToLowerInvariant()}");
        public EmscriptenDynamicLinker WithNoExitRuntime(bool value) => With(value, "-s NO_EXIT_RUNTIME=1");
        public EmscriptenDynamicLinker WithEmitSymbolMap(bool value) => With(value, "--emit-symbol-map");
        public EmscriptenDynamicLinker WithEnableProfiling(bool value) => With(value, "--profiling-funcs");
        public EmscriptenDynamicLinker WithExportedRuntimeMethods(string[] methods) => With(true, $"-s EXPORTED_RUNTIME_METHODS=[{string.Join(",", methods)}]");
        public EmscriptenDynamicLinker WithMultithreading_Linker(EmscriptenMultithreadingMode mode) => With(mode == EmscriptenMultithreadingMode.Enabled, "-s USE_PTHREADS=1");
        public EmscriptenDynamicLinker WithEmscriptenSetting(string name, string value) => With(true, $"-s {name}={value}");

        public EmscriptenDynamicLinker WithCustomFlags_workaround(string[] flags)
        {
            Flags.AddRange(flags.Where(f => !string.IsNullOrEmpty(f)));
            return this;
        }
    }

    public static class EmscriptenNativeProgramExtensions
    {
        private static readonly ConditionalWeakTable<NativeProgram, List<Func<EmscriptenDynamicLinker, EmscriptenDynamicLinker>>> s_LinkerSettings = new ConditionalWeakTable<NativeProgram, List<Func<EmscriptenDynamicLinker, EmscriptenDynamicLinker>>>();

        public static List<Func<EmscriptenDynamicLinker, EmscriptenDynamicLinker>> DynamicLinkerSettingsForEmscripten(this NativeProgram program) => s_LinkerSettings.GetOrCreateValue(program);
    }

    public class EmscriptenExecutableFormat : NativeProgramFormat
    {
        private readonly EmscriptenToolchain m_Toolchain;
        private readonly string m_Extension;

        public EmscriptenExecutableFormat(EmscriptenToolchain toolchain, string extension)
        {
            m_Toolchain = toolchain;
            m_Extension = extension;
        }

        public override BuiltNativeProgram Setup(NativeProgram program, NPath folder)
        {
            var wasm = m_Toolchain.Sdk.Architecture == EmscriptenArchitecture.Wasm;
            var flags = program.DynamicLinkerSettingsForEmscripten().Aggregate(new EmscriptenDynamicLinker(), (linker, setting) => setting(linker))
                .WithEmscriptenSetting("WASM", wasm ? "1" : "0").Flags;
            var threads = flags.Contains("-s USE_PTHREADS=1");
            var staticLibraries = program.Libraries.OfType<StaticLibrary>().ToArray();
            NPath js = $"{folder}/{program.Name}.{m_Extension}";
            NPath wasmFile = $"{folder}/{program.Name}.wasm";
            NPath mem = $"{folder}/{program.Name}.mem";
            NPath symbols = $"{js}.symbols";
            var paths = new List<NPath> { js };
            if (wasm)
                paths.Add(wasmFile);
            if (flags.Contains("--memory-init-file 1") || threads)
                paths.Add(mem);
            if (flags.Contains("--emit-symbol-map"))
                paths.Add(symbols);
            var targets = threads ? paths.Append(folder.Combine("pthread-main.js")) : paths;

            // emcc is never run: the .js is the flag list as one comment line followed by the
            // pre-js and JavaScript libraries' text, the .wasm is the static libraries' raw bytes
            // joined in order rather than compiled code, the .mem file is empty, the symbol map is
            // one index and file name per static library, and pthread-main.js is a one-line
            // placeholder.
            Backend.Current.AddCSharpAction($"Link {js.FileName}", targets.ToArray(), program.Libraries.Select(l => l.Path).ToArray(), context =>
            {
                var scripts = program.Libraries.OfType<PreJsLibrary>().Concat<PrecompiledLibrary>(program.Libraries.OfType<JavascriptLibrary>());
                js.WriteAllText(string.Join("\n", scripts.Select(l => l.Path.ReadAllText()).Prepend($"// emcc {string.Join(" ", flags)}")) + "\n");
                if (wasm)
                    File.WriteAllBytes(wasmFile.ToString(), staticLibraries.SelectMany(l => l.Path.ReadAllBytes()).ToArray());
                if (paths.Contains(mem))
                    File.WriteAllBytes(mem.ToString(), new byte[0]);
                if (paths.Contains(symbols))
                    symbols.WriteAllText(string.Concat(staticLibraries.Select((l, index) => $"{index}:{l.Path.FileNameWithoutExtension}\n")));
                if (threads)
                    folder.Combine("pthread-main.js").WriteAllText("// the threads' worker script\n");
            });
            return new BuiltNativeProgram { Paths = paths.ToArray() };
        }
    }
}
