/*
 * Builds the dependency graph for a WebGL player. IL2CPP output is compiled into a static library
 * with the Emscripten toolchain, then linked with WebGL runtime libraries, pre-js files and
 * plugins into JavaScript output. SetupPlayerBuild chains the base build, the link, editor output
 * copies, the packed data file, and the loader and template files, each as a lazily enumerated
 * sequence. Each produced file passes through SetupPostProcessBuildFile, which records its final
 * name in m_BuildOutputFiles and then compresses or copies it. GetPreprocessorArguments reads
 * those recorded names, so the loader and template step must be enumerated after the executable
 * and data steps.
 */
using Bee.Core;
using Bee.Toolchain.Emscripten;
using NiceIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.WebGL;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using WebGLPlayerBuildProgram.Data;
using Bee.NativeProgramSupport;
using System.Security.Cryptography;
using BeeBuildProgramCommon;
using static PlayerBuildProgramLibrary.FilesHelper;
using Bee.Tools;

namespace WebGLPlayerBuildProgram
{
    public class WebGLPlayer : PlayerBuildProgramBase
    {
        /// <summary>
        /// Root of the WebGL build tools; the Emscripten SDK folders, runtime libraries, pre-js
        /// files, Node scripts and Brotli binaries are looked up beneath it.
        /// </summary>
        private NPath WebGLBuildToolsDir => $"{PlatformBuildTargetDir}/BuildTools";

        private EmscriptenSdk m_EmscriptenSDK;
        /// <summary>
        /// One MD5 instance, reused by every GetOutputFilePath call when output files are named by
        /// content hash.
        /// </summary>
        private HashAlgorithm m_Hash = MD5.Create();
        /// <summary>
        /// Extension for Emscripten static libraries. It feeds GeneratedCodeLibraryExtension and
        /// both EmscriptenToolchain constructions, so the IL2CPP library name and the toolchain
        /// agree.
        /// </summary>
        private string _emscriptenStaticLibraryExtension = "bc";

        protected override bool SupportsEngineStripping => true;

        protected override bool CopyIl2CppResources => WebGlConfig.useEmbeddedResources;
        /// <summary>
        /// Of the IL2CPP etc files, only a path ending in etc/mono/4.0/machine.config passes this
        /// filter.
        /// </summary>
        protected override Func<NPath, bool> CopyIl2CppEtcFilter => path => path.ToString().EndsWith("etc/mono/4.0/machine.config");

        /// <summary>
        /// Maps each source file path to its path inside the packed data file. SetupPlayerDataFile
        /// fills it for non-streaming assets, SetupAssembleData adds two more and hands it to
        /// DataAssembler. A repeated source path keeps the last relative path.
        /// </summary>
        private Dictionary<string, string> m_DataFiles = new Dictionary<string, string>();
        /// <summary>
        /// Maps an output kind (the file extension, or the compound framework.js or symbols.json)
        /// to its final post-processed path. GetOutputFilePath writes it and
        /// GetPreprocessorArguments reads it, so a later file of the same kind replaces the earlier
        /// entry.
        /// </summary>
        private Dictionary<string, NPath> m_BuildOutputFiles = new Dictionary<string, NPath>();

        protected override string ArtifactsSubFolderName => "WebGL";

        private WebGLPlayerBuildConfig WebGlConfig { get; }

        protected override NPath BurstPluginSourcePath => null;

        public WebGLPlayer(string[] args) : base(args)
        {
            // Installed before this constructor sets up anything else, so artifact folders for
            // programs created later use ShortPathArtifactLocationPolicy rooted at m_Artifacts.
            ArtifactLocationPolicy.Factory = (program, configuration) => new ShortPathArtifactLocationPolicy(m_Artifacts, program, configuration);

            WebGlConfig = m_Context.InputData.Get<WebGLPlayerBuildConfig>();

            // asm.js is chosen whenever useWasm is false. The same flag later decides the memory
            // init file, the INITIAL_MEMORY source and which file names the loader receives.
            var arch = WebGlConfig.useWasm ? EmscriptenArchitecture.Wasm : EmscriptenArchitecture.AsmJs;
            // HostPlatform.Pick takes the Linux, macOS and Windows candidates in that order. The
            // host-specific SDK folder is preferred; if it is absent, the generic folder is used.
            // Example: on Windows without Emscripten-win-x64, the SDK path becomes
            // {PlatformBuildTargetDir}/BuildTools/Emscripten.
            var tmpSdkPath = HostPlatform.Pick($"{WebGLBuildToolsDir}/Emscripten-linux-x64", $"{WebGLBuildToolsDir}/Emscripten-mac-x64", $"{WebGLBuildToolsDir}/Emscripten-win-x64");
            var sdkPath = Directory.Exists(tmpSdkPath) ? tmpSdkPath : $"{WebGLBuildToolsDir}/Emscripten";

            m_EmscriptenSDK = new EmscriptenSdk(sdkPath, arch, false, null);
        }

        /// <summary>
        /// With DestinationPath out/MyGame this is out/MyGame/Build/MyGame; GetOutputFilePath
        /// appends the kind, as in out/MyGame/Build/MyGame.wasm.
        /// </summary>
        private NPath PlayerBuildFilesBasePath => $"{DestinationPath}/Build/{DestinationPath.FileName}";

        protected override NPath PlayerDataDir => PlayerBuildConfig.DestinationPath;
        protected override NPath PlayerPluginsDir => null;
        protected override NPath PlayerBackupDir => null;
        protected override NPath PlayerIl2CppDataDir => "Il2CppData";
        protected override NPath PlayerLibDir => null;
        protected override NPath BaseLibDir => $"{PlatformBuildTargetDir}/Variations/development/";
        protected override NPath GeneratedCodeLibraryExtension => "." + _emscriptenStaticLibraryExtension;

        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new WebGLBuildLogic(data, m_EmscriptenSDK);

        /// <summary>
        /// IL2CPP output is built as a static library, which SetupPlayerExecutable links as
        /// {Il2CppOutput}/build/{GameAssemblyName}.
        /// </summary>
        protected override NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain) => toolchain.StaticLibraryFormat;

        protected override string Il2CppPlatformName => "WebGL";

        protected override string LinkerArchitecture => "EmscriptenJavaScript";

        protected override IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            // Files outside StreamingAssets yield no copied output here. They are remembered and
            // packed into the single webgl.data file by SetupAssembleData, while StreamingAssets
            // content keeps the base handling.
            if (!dataRelativePath.IsChildOf("StreamingAssets"))
            {
                m_DataFiles[srcFile.ToString()] = dataRelativePath.ToString();

                return Array.Empty<NPath>();
            }

            return base.SetupPlayerDataFile(dataRelativePath, srcFile);
        }

        protected override ConversionSettings CreateIl2CppConversionSettings()
        {
            var conversionSettings = base.CreateIl2CppConversionSettings();

            // The method map makes IL2CPP write Symbols/MethodMap.tsv, which
            // SetupEditorBuildOutput copies for the editor.
            conversionSettings.EmitMethodMap = true;
            // These rely on the enum order. Stack traces are on only at FullWithStacktrace; null
            // and bounds checks are on at FullWithoutStacktrace and any mode ordered above it.
            conversionSettings.EnableStacktrace = WebGlConfig.exceptionMode == WebGLExceptionSupport.FullWithStacktrace;
            conversionSettings.EmitNullChecks = WebGlConfig.exceptionMode >= WebGLExceptionSupport.FullWithoutStacktrace;
            conversionSettings.EnableArrayBoundsCheck = WebGlConfig.exceptionMode >= WebGLExceptionSupport.FullWithoutStacktrace;

            return conversionSettings;
        }

        protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
        {
            // Plugins are never copied as files. jslib, bc and a plugins are linked in
            // SetupPlayerExecutable, and jspre plugins are merged by SetupAssembleFramework.
            yield break;
        }

        protected override Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            var result = base.SetupIl2Cpp(gameAssemblyOutput);

            // Configured extra C++ files are resolved through Packages, added to the generated
            // sources, kept out of lumping, and given the UNITY_WEBGL=1 define.
            var additionalCppFilePaths = Il2CppConfig.AdditionalCppFiles.Select(Packages.Resolve);
            result.ConversionResult.GeneratedCode.Sources.Add(additionalCppFilePaths);
            result.ConversionResult.GeneratedCode.NonLumpableFiles.Add(additionalCppFilePaths);
            result.ConversionResult.GeneratedCode.PerFileDefines.Add("UNITY_WEBGL=1", additionalCppFilePaths);

            return result;
        }

        /// <summary>
        /// Empty; the configured extra C++ files are added in SetupIl2Cpp instead, together with
        /// their UNITY_WEBGL define.
        /// </summary>
        protected override string[] AdditionalCppFilesForIl2Cpp => Array.Empty<string>();

        /// <summary>
        /// Links the IL2CPP library with the WebGL runtime into Emscripten JavaScript output. Each
        /// produced path is then routed through symbol demangling, framework assembly or plain
        /// post-processing. As an iterator, it sets nothing up until enumerated.
        /// </summary>
        IEnumerable<NPath> SetupPlayerExecutable()
        {
            NPath webGLLibDir = $"{WebGLBuildToolsDir}/lib";
            NPath webGLPreJsDir = $"{WebGLBuildToolsDir}/prejs";

            NPath webGLModulesDir;
            // Without an explicit modulesDirectory, the folder name is built from suffixes in a
            // fixed order: development, threads, then size optimization (release only). Example:
            // development with threads gives lib/modules_development_mt; release with threads and
            // optimizeForSize gives lib/modules_mt_optsize.
            if (string.IsNullOrEmpty(WebGlConfig.modulesDirectory))
            {
                var moduleSuffix = "";
                if (PlayerBuildConfig.Development) {moduleSuffix += "_development"; }
                if (WebGlConfig.threadsSupport) moduleSuffix += "_mt";
                if (!PlayerBuildConfig.Development && WebGlConfig.optimizeForSize) moduleSuffix += "_optsize";
                webGLModulesDir = $"{webGLLibDir}/modules{moduleSuffix}/";
            }
            else
            {
                // A relative custom directory is taken under the build tools root; an absolute one
                // is used as given.
                webGLModulesDir = WebGlConfig.modulesDirectory;
                if (webGLModulesDir.IsRelative)
                    webGLModulesDir = $"{WebGLBuildToolsDir}/{webGLModulesDir}";
            }

            // Select is lazy, so each filtered array below resolves the plugin list again. jslib
            // paths become JavaScript libraries and bc or a paths become static libraries; other
            // extensions are not linked here.
            var pluginPaths = m_Context.InputData.Get<PluginsData>().Plugins.Select(plugin => Packages.Resolve(plugin.AssetPath));
            var jslibPlugins = pluginPaths.Where(pluginPath => pluginPath.Extension == "jslib").ToArray();
            var staticLibPlugins = pluginPaths.Where(pluginPath => pluginPath.Extension == "bc" || pluginPath.Extension == "a").ToArray();

            // Libraries in order: runtime .js libraries, the user pre-js placeholder and then the
            // prejs folder, the IL2CPP game assembly, the precompiled engine modules, then the
            // plugins.
            var playerExecutable = new NativeProgram("build")
            {
                Libraries =
                {
                    webGLLibDir.FilesIfExists("*.js").Select(path => new JavascriptLibrary(path)),
                    new PreJsLibrary($"{WebGLBuildToolsDir}/UserJsprePlaceholder.js"),
                    webGLPreJsDir.FilesIfExists("*.js").Select(path => new PreJsLibrary(path)),
                    new StaticLibrary($"{Il2CppOutput}/build/{GameAssemblyName}"),
                    webGLModulesDir.FilesIfExists("*.bc").Select(path => new StaticLibrary(path)),
                    webGLModulesDir.FilesIfExists("*.a").Select(path => new StaticLibrary(path)),
                    jslibPlugins.Select(path => new JavascriptLibrary(path)),
                    staticLibPlugins.Select(path => new StaticLibrary(path)),
                }
            };

            // With exception support off, ExceptionLogger.js is added as an extra pre-js file; the
            // same mode sets DISABLE_EXCEPTION_CATCHING to 1 below.
            if (WebGlConfig.exceptionMode == WebGLExceptionSupport.None)
                playerExecutable.Libraries.Add(new PreJsLibrary($"{WebGLBuildToolsDir}/ExceptionLogger.js"));

            // Optimization level is "s" only for release builds with optimizeForSize, else "3".
            // The symbol map is emitted only for release builds with External symbols, profiling
            // names only for Embedded. INITIAL_MEMORY comes from initialMemorySize for wasm but
            // from totalMemory for asm.js. With growth mode None, MAXIMUM_MEMORY equals
            // initialMemorySize and growth is off, so the heap is fixed. Otherwise
            // maximumMemorySize caps growth.
            playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithMemoryInitFile(!WebGlConfig.useWasm)
                    .WithOptLevel(!PlayerBuildConfig.Development && WebGlConfig.optimizeForSize ? "s" : "3")
                    .WithDebugLevel(PlayerBuildConfig.Development ? "2" : "0")
                    .WithOutputEol(EmscriptenLineEndingsMode.Linux)
                    .WithNoExitRuntime(true)
                    .WithEmitSymbolMap(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.External)
                    .WithEnableProfiling(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.Embedded)
                    .WithExportedRuntimeMethods(new[] {
                        "addRunDependency",
                        "removeRunDependency",
                        "FS_createPath",
                        "FS_createDataFile",
                        "ccall",
                        "cwrap",
                        "stackTrace"
                    })
                    .WithMultithreading_Linker(WebGlConfig.threadsSupport ? EmscriptenMultithreadingMode.Enabled : EmscriptenMultithreadingMode.Disabled)
                    .WithEmscriptenSetting("FULL_ES3", "1")
                    .WithEmscriptenSetting("MAX_WEBGL_VERSION", "2")
                    .WithEmscriptenSetting("GL_EXPLICIT_UNIFORM_LOCATION", "1")
                    .WithEmscriptenSetting("GL_EXPLICIT_UNIFORM_BINDING", "1")
                    .WithEmscriptenSetting("DYNCALLS", "1")
                    .WithEmscriptenSetting("DISABLE_EXCEPTION_CATCHING", WebGlConfig.exceptionMode != WebGLExceptionSupport.None ? "0" : "1")
                    .WithEmscriptenSetting("INITIAL_MEMORY", WebGlConfig.useWasm
                            ? $"{WebGlConfig.initialMemorySize:D}"
                            : $"{WebGlConfig.totalMemory:D}")
                    .WithEmscriptenSetting("MAXIMUM_MEMORY", WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.None
                            ? $"{WebGlConfig.initialMemorySize:D}"
                            : $"{WebGlConfig.maximumMemorySize:D}")
                    .WithEmscriptenSetting("ALLOW_MEMORY_GROWTH", WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.None ? "0" : "1")
                    .WithEmscriptenSetting("ASSERTIONS", PlayerBuildConfig.Development ? "1" : "0"))
                    ;

            // Development builds add DEMANGLE_SUPPORT on top of the ASSERTIONS=1 set above.
            if (PlayerBuildConfig.Development)
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("DEMANGLE_SUPPORT", "1"));

            // Threaded builds get a pool of 8 threads and a modularized factory named
            // unityFramework. PROXY_TO_PTHREAD is 1 only when modulesDirectory is exactly the
            // string lib/modules_testing_mt, compared before any path resolution.
            if (WebGlConfig.threadsSupport)
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("PTHREAD_POOL_SIZE", "8")
                    .WithEmscriptenSetting("MODULARIZE", "1")
                    .WithEmscriptenSetting("EXPORT_NAME", "unityFramework")
                    .WithEmscriptenSetting("PROXY_TO_PTHREAD", WebGlConfig.modulesDirectory == "lib/modules_testing_mt" ? "1" : "0"));

            // Step settings are added only for the matching growth mode; mode None adds neither
            // and relies on ALLOW_MEMORY_GROWTH=0 above.
            if (WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.Linear)
            {
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("MEMORY_GROWTH_LINEAR_STEP", $"{WebGlConfig.linearMemoryGrowthStep:D}"));
            }
            else if (WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.Geometric)
            {
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("MEMORY_GROWTH_GEOMETRIC_STEP", $"{WebGlConfig.geometricMemoryGrowthStep}")
                    .WithEmscriptenSetting("MEMORY_GROWTH_GEOMETRIC_CAP", $"{WebGlConfig.memoryGeometricGrowthCap:D}"));
            }

            // emscriptenLinkerArgs is passed whole as a single array element, after all other
            // settings.
            playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithCustomFlags_workaround(new[] { WebGlConfig.emscriptenLinkerArgs }));

            // Built with the same SDK and static library extension as GetIl2CppToolChain, so the
            // player link matches the IL2CPP library.
            var toolchain = new EmscriptenToolchain(m_EmscriptenSDK, _emscriptenStaticLibraryExtension);

            var exeFormat = new EmscriptenExecutableFormat(toolchain, "js");

            // The configuration always uses CodeGen.Release; development differences come from the
            // module folder and the linker settings above.
            var playerDeployed = playerExecutable.SetupSpecificConfiguration(new NativeProgramConfiguration(CodeGen.Release, toolchain, true), exeFormat);

            // Files ending js.symbols or js.symbols.stripped are demangled into a symbols.json
            // file. Other .js output becomes the framework file, and the remaining outputs go
            // straight to post-processing. Each branch yields the final compressed or copied path.
            foreach (var path in playerDeployed.Paths)
            {
                if (path.FileName.EndsWith("js.symbols") || path.FileName.EndsWith("js.symbols.stripped"))
                    yield return SetupPostProcessBuildFile(SetupSymbolStripping(path));
                else if (path.Extension == "js")
                    yield return SetupPostProcessBuildFile(SetupAssembleFramework(path));
                else
                    yield return SetupPostProcessBuildFile(path);
            }
        }

        /// <summary>
        /// Ignores the platform, architecture and paths passed in and returns an Emscripten
        /// toolchain built like the one in SetupPlayerExecutable.
        /// </summary>
        protected override ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            return new EmscriptenToolchain(m_EmscriptenSDK, _emscriptenStaticLibraryExtension);
        }

        private string PreprocessorArgument(string variable, string value)
        {
            var escaped = new StringBuilder();
            foreach (var c in value)
            {
                if ((('0' <= c && c <= '9') ||
                     ('a' <= c && c <= 'z') ||
                     ('A' <= c && c <= 'Z') ||
                     c == ' ' || c == '.' || c == '/'))
                    escaped.Append(c);
                else
                    escaped.Append(@"\" + (c < 256 ? "x" : "u") + ((int)c).ToString(c < 256 ? "x2" : "x4"));
            }

            return $@" ""{variable}='{escaped}'""";
        }

        /// <summary>
        /// Booleans are written as true or false without inner quotes, e.g. "USE_WASM=true", again
        /// with a leading space.
        /// </summary>
        private string PreprocessorArgument(string variable, bool value) => @" """ + variable + "=" + (value ? "true" : "false") + @"""";

        /// <summary>
        /// Integers are written as bare decimal text, e.g. "X=42".
        /// </summary>
        private string PreprocessorArgument(string variable, int value)
        {
            return $@" ""{variable}={value}""";
        }

        /// <summary>
        /// Registers an action that changes into the build tools directory and runs Node on
        /// Preprocess.js. The output path is made absolute because of that directory change.
        /// arguments is the prebuilt string from GetPreprocessorArguments, so one element carries
        /// many quoted arguments.
        /// </summary>
        private NPath SetupPreprocessJSFile(NPath source, NPath destination, bool minify, string arguments)
        {
            Backend.Current.AddAction(
                actionName: "PreprocessJS",
                targetFiles: new[] { destination },
                inputs: new[] { source },
                executableString: $"{ChangeWorkingDirCommand} {WebGLBuildToolsDir.InQuotes()} && {m_EmscriptenSDK.NodeExe.InQuotes()}",
                commandLineArguments: new[] {
                    $"{WebGLBuildToolsDir}/Preprocess.js".InQuotes(),
                    PreprocessorArgument("locals.cwd", WebGLBuildToolsDir.ToString()),
                    PreprocessorArgument("locals.inputPath", source.ToString()),
                    PreprocessorArgument("locals.outputPath", destination.MakeAbsolute().ToString()),
                    PreprocessorArgument("locals.minifyOutput", minify),
                    arguments
                }
            );

            return destination;
        }

        /// <summary>
        /// Adds the default resources and builtin extra files to the data map and packs the map
        /// into webgl.data. The map must already hold every non-streaming asset from
        /// SetupPlayerDataFile. Post-processing webgl.data registers the data entry the loader
        /// needs.
        /// </summary>
        private IEnumerable<NPath> SetupAssembleData()
        {
            m_DataFiles[$"{WebGLBuildToolsDir}/data/unity_default_resources"] = "Resources/unity_default_resources";
            m_DataFiles[$"{PlayerBuildConfig.StagingArea}/Data/Resources/unity_builtin_extra"] = "Data/Resources/unity_builtin_extra";

            var dataTmp = new DataAssembler().Setup($"{m_Artifacts}/webgl.data", m_DataFiles);

            yield return SetupPostProcessBuildFile(dataTmp);
        }

        /// <summary>
        /// Registers an action that runs the host's bundled brotli binary from input to output and
        /// embeds a comment in the stream naming it as brotli content.
        /// </summary>
        private NPath SetupCompressAndMarkBrotli(NPath input, NPath output)
        {
            NPath brotli = $"{WebGLBuildToolsDir}/Brotli/{HostPlatform.Pick("linux_x86_64", "macos", "win_x86_64")}/brotli{HostPlatform.Exe}";

            Backend.Current.AddAction(
                "Brotli",
                new[] { output },
                new[] { input },
                brotli.InQuotes(),
                new[] { "-o", output.InQuotes(), "-i", input.InQuotes(), "--comment", "\"UnityWeb Compressed Content (brotli)\"" },
                false,
                null,
                null,
                true,
                false,
                false,
                null,
                null,
                null,
                null,
                true
                );

            return output;
        }

        /// <summary>
        /// SevenZip writes an intermediate {input}.unmarked gzip file, which GzipMarker then turns
        /// into output.
        /// </summary>
        private NPath SetupCompressAndMarkGzip(NPath input, NPath output) => GzipMarker.Setup(SevenZip.Setup(this, SevenZip.CompressionFormat.Gzip, $"{input}.unmarked", input), output);

        /// <summary>
        /// Compresses only in release builds with Brotli or Gzip; development builds and other
        /// formats get a plain copy. The name suffix is chosen separately by GetBuildExtension.
        /// </summary>
        private NPath SetupCompression(NPath input, NPath output)
        {
            if (!PlayerBuildConfig.Development && WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
                return SetupCompressAndMarkBrotli(input, output);
            if (!PlayerBuildConfig.Development && WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
                return SetupCompressAndMarkGzip(input, output);
            return CopyTool.Instance().Setup(output, input);
        }

        /// <summary>
        /// First match wins. Development or Disabled give no suffix, decompressionFallback gives
        /// .unityweb whatever the format, otherwise .gz or .br. Any other format throws
        /// InvalidDataException.
        /// </summary>
        private string GetBuildExtension()
        {
            if (PlayerBuildConfig.Development || WebGlConfig.compressionFormat == WebGLCompressionFormat.Disabled)
                return "";
            if (WebGlConfig.decompressionFallback)
                return ".unityweb";
            if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
                return ".gz";
            if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
                return ".br";
            throw new InvalidDataException($"Unknown WebGL compression format: '{WebGlConfig.compressionFormat}'");
        }

        /// <summary>
        /// The kind is the extension, except that names ending framework.js or symbols.json keep
        /// the compound kind. Example: for out/MyGame, build.framework.js in a release Brotli build
        /// without fallback becomes out/MyGame/Build/MyGame.framework.js.br under key framework.js.
        /// </summary>
        private NPath GetOutputFilePath(NPath path)
        {
            var extension = path.Extension;

            if (path.FileName.EndsWith("framework.js"))
                extension = "framework.js";
            if (path.FileName.EndsWith("symbols.json"))
                extension = "symbols.json";

            NPath outputFilePath = $"{PlayerBuildFilesBasePath}.{extension}";

            // With hash naming, the file name becomes the lowercase hex MD5 of the file contents
            // plus only the last extension, so a framework file ends in .js. A path not yet on
            // disk at setup time is hashed as zero bytes. The key in m_BuildOutputFiles is
            // unchanged.
            if (WebGlConfig.nameFilesAsHashes)
            {
                var pathBytes = path.Exists() ? path.ReadAllBytes() : Array.Empty<byte>();
                var hash = string.Join(string.Empty, Array.ConvertAll(m_Hash.ComputeHash(pathBytes), b => b.ToString("x2")));

                outputFilePath = $"{outputFilePath.Parent}/{hash}.{path.Extension}";
            }

            // The compression suffix is added after any hash naming. The path is recorded under
            // its kind, overwriting any earlier file of that kind.
            outputFilePath = outputFilePath + GetBuildExtension();

            m_BuildOutputFiles[extension] = outputFilePath;

            return outputFilePath;
        }

        /// <summary>
        /// Every build output goes through here: its final name is recorded, then compression or a
        /// copy is set up to that name.
        /// </summary>
        private NPath SetupPostProcessBuildFile(NPath path)
        {
            var outputFilePath = GetOutputFilePath(path);
            return SetupCompression(path, outputFilePath);
        }

        /// <summary>
        /// A minification map is extracted from the symbols file, copied to a name ending
        /// .symbols.json, then passed to Demangle.js run by Node from the build tools directory,
        /// hence the absolute path. The .symbols.json ending files the result under the
        /// symbols.json kind.
        /// </summary>
        private NPath SetupSymbolStripping(NPath symbolsPath)
        {
            var minificationMap = MinificationMapExtractor.Setup(symbolsPath, $"{symbolsPath}.minificationMap");
            NPath finalDestination = $"{symbolsPath.Parent}/{symbolsPath.FileNameWithoutExtension}.symbols.json";

            NPath demangleFile = $"{WebGLBuildToolsDir}/Demangle.js";

            Backend.Current.AddAction(
                actionName: "Demangle",
                inputs: new[] { demangleFile, minificationMap },
                targetFiles: new[] { finalDestination },
                executableString: $"{CopyCommand} {minificationMap.InQuotes(SlashMode.Native)} {finalDestination.InQuotes(SlashMode.Native)} && {ChangeWorkingDirCommand} {WebGLBuildToolsDir.InQuotes(SlashMode.Native)} && {m_EmscriptenSDK.NodeExe.InQuotes(SlashMode.Native)}",
                commandLineArguments: new[] { demangleFile.InQuotes(), finalDestination.MakeAbsolute().InQuotes() }
                );

            return finalDestination;
        }

        /// <summary>
        /// Example: build.js becomes build.framework.js, assembled together with the jspre plugins
        /// and the threads flag.
        /// </summary>
        private NPath SetupAssembleFramework(NPath source)
        {
            var destination = $"{source.Parent}/{source.FileNameWithoutExtension}.framework.js";
            var plugins = m_Context.InputData.Get<PluginsData>().Plugins.Select(plugin => Packages.Resolve(plugin.AssetPath)).Where(path => path.Extension == "jspre").ToArray();
            return FrameworkAssembler.Setup(WebGlConfig.threadsSupport, destination, source, plugins);
        }

        /// <summary>
        /// Concat enumerates in sequence, so the executable and data outputs record their names in
        /// m_BuildOutputFiles before SetupLoaderAndTemplate reads them. Enumerating the loader step
        /// first would fail on a missing key.
        /// </summary>
        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            return base.SetupPlayerBuild().Concat(
                        SetupPlayerExecutable())
                                .Concat(SetupEditorBuildOutput())
                                .Concat(SetupAssembleData())
                                .Concat(SetupLoaderAndTemplate());
        }

        /// <summary>
        /// The loader goes to {base}.loader.js and is minified outside development. Its
        /// preprocessor arguments are built once and reused for every template file.
        /// </summary>
        private IEnumerable<NPath> SetupLoaderAndTemplate()
        {
            NPath loaderPath = $"{PlayerBuildFilesBasePath}.loader.js";
            var preprocessorArguments = GetPreprocessorArguments(loaderPath);
            yield return SetupPreprocessJSFile("UnityLoader/UnityLoader.js".ToNPath(), loaderPath, !PlayerBuildConfig.Development, preprocessorArguments);

            var templateDir = (NPath)WebGlConfig.templatePath;

            // Template files are mirrored under DestinationPath. thumbnail.png and .meta files are
            // skipped, and text types are preprocessed without minification so the same
            // placeholders resolve. Everything else is copied.
            foreach (var sourceFile in templateDir.Files(true))
            {
                var relativePath = sourceFile.RelativeTo(templateDir);
                var dest = $"{DestinationPath}/{relativePath}";

                if (sourceFile.FileName == "thumbnail.png")
                    continue;

                var extension = sourceFile.Extension;
                switch (extension)
                {
                    case "html":
                    case "php":
                    case "css":
                    case "js":
                    case "json":
                    case "webmanifest":
                        yield return SetupPreprocessJSFile(sourceFile, dest, false, preprocessorArguments);
                        break;
                    case "meta":
                        break;
                    default:
                        yield return CopyTool.Instance().Setup(dest, sourceFile);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads file names, not paths, recorded by earlier post-processing; a missing key throws
        /// KeyNotFoundException. The code file is used only for wasm, the memory file for asm.js or
        /// threaded builds, and the symbols file only for release with External symbols. Unused
        /// names are empty strings.
        /// </summary>
        private string GetPreprocessorArguments(NPath loaderPath)
        {
            var dataUrl = m_BuildOutputFiles["data"].FileName;
            var frameworkUrl = m_BuildOutputFiles["framework.js"].FileName;
            var codeUrl = WebGlConfig.useWasm ? m_BuildOutputFiles["wasm"].FileName : "";
            var memUrl = !WebGlConfig.useWasm || WebGlConfig.threadsSupport ? m_BuildOutputFiles["mem"].FileName : "";
            var symbolsUrl = !PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.External ? m_BuildOutputFiles["symbols.json"].FileName : "";
            // The background image is post-processed here, so it is compressed, renamed and
            // recorded like the other outputs.
            var backgroundUrl = !string.IsNullOrEmpty(WebGlConfig.backgroundImage) ? SetupPostProcessBuildFile(WebGlConfig.backgroundImage).FileName : "";

            var args = "";
            args += PreprocessorArgument("COMPANY_NAME", PlayerBuildConfig.CompanyName);
            args += PreprocessorArgument("PRODUCT_NAME", PlayerBuildConfig.ProductName);
            args += PreprocessorArgument("PRODUCT_VERSION", WebGlConfig.bundleVersion);
            args += PreprocessorArgument("WIDTH", WebGlConfig.defaultWebScreenWidth);
            args += PreprocessorArgument("HEIGHT", WebGlConfig.defaultWebScreenHeight);
            args += PreprocessorArgument("SPLASH_SCREEN_STYLE", WebGlConfig.splashScreenStyle);
            args += PreprocessorArgument("BACKGROUND_COLOR", WebGlConfig.backgroundColor);
            args += PreprocessorArgument("DATA_FILENAME", dataUrl);
            args += PreprocessorArgument("FRAMEWORK_FILENAME", frameworkUrl);
            args += PreprocessorArgument("CODE_FILENAME", codeUrl);
            args += PreprocessorArgument("MEMORY_FILENAME", memUrl);
            args += PreprocessorArgument("SYMBOLS_FILENAME", symbolsUrl);
            args += PreprocessorArgument("BACKGROUND_FILENAME", backgroundUrl);
            args += PreprocessorArgument("USE_WASM", WebGlConfig.useWasm);
            args += PreprocessorArgument("USE_THREADS", WebGlConfig.threadsSupport);
            args += PreprocessorArgument("USE_WEBGL_1_0", WebGlConfig.useWebGL10);
            args += PreprocessorArgument("USE_WEBGL_2_0", WebGlConfig.useWebGL20);
            args += PreprocessorArgument("USE_DATA_CACHING", WebGlConfig.dataCaching);
            // Carries the compression format name only in release builds with
            // decompressionFallback, else an empty string.
            args += PreprocessorArgument("DECOMPRESSION_FALLBACK", !PlayerBuildConfig.Development && WebGlConfig.decompressionFallback ? $"{WebGlConfig.compressionFormat}" : "");
            args += PreprocessorArgument("DEVELOPMENT_PLAYER", PlayerBuildConfig.Development);
            args += PreprocessorArgument("UNITY_VERSION", EditorConfig.UnityVersion);
            args += PreprocessorArgument("CLOSE_ON_QUIT", WebGlConfig.isTestRun);
            // Custom template keys follow the fixed ones and are escaped as strings.
            // LOADER_FILENAME is appended after them.
            foreach (var key in WebGlConfig.templateCustomKeys)
            {
                args += PreprocessorArgument(key.key, key.value);
            }

            args += PreprocessorArgument("LOADER_FILENAME", loaderPath.FileName);

            return args;
        }

        /// <summary>
        /// Copies the linker data file and IL2CPP's MethodMap.tsv into Temp/EditorBuildOutput for
        /// the editor.
        /// </summary>
        private IEnumerable<NPath> SetupEditorBuildOutput()
        {
            yield return SetupCopyFile($"Temp/EditorBuildOutput/{LinkerToEditorData.FileName}", LinkerToEditorData);

            NPath symbolMapFile = $"{Il2CppOutput}/cpp/Symbols/MethodMap.tsv";
            yield return SetupCopyFile($"Temp/EditorBuildOutput/{symbolMapFile.FileName}", symbolMapFile);
        }
    }
}
