/*
 * End-to-end tests that run the WebGL player build through PlayerBuild and inspect the files it
 * leaves in a temporary project. Many tests read the two shared builds, Default and Threaded, so a
 * test must not change their files; a test that needs other settings starts its own PlayerBuild.
 * Compressed output is read back through Unpack, which picks the decoder by file extension, and
 * packed player data through ReadWebData.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

namespace WebGLPlayerBuildProgram.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Lazy.Value runs the build on first access only, and the default Lazy mode makes test
        /// classes running in parallel wait for that one instance.
        /// </summary>
        private static PlayerBuild Default => PlayerBuild.Default.Value;
        private static PlayerBuild Threaded => PlayerBuild.Threaded.Value;

        [Fact]
        public void StartEndsWithExitCodeZeroAndWritesTheBuildFiles()
        {
            var build = Default;

            Assert.True(build.ExitCode == 0, build.Output);
            foreach (var file in new[] { "Game.loader.js", "Game.framework.js.gz", "Game.wasm.gz", "Game.data.gz" })
                Assert.True(File.Exists(build.Path($"Out/Game/Build/{file}")), file);
        }

        [Fact]
        public void StartWithAnUnknownCompressionFormatPrintsTheErrorAndFails()
        {
            var build = new PlayerBuild(("compressionFormat", 7));

            Assert.NotEqual(0, build.ExitCode);
            Assert.Contains("Unknown WebGL compression format: '7'", build.Output);
        }

        [Fact]
        public void PlayerDataIsPackedAndStreamingAssetsAreCopiedBesideIt()
        {
            // Unpack undoes the gzip, then ReadWebData maps each packed file name to its text.
            var files = PlayerBuild.ReadWebData(PlayerBuild.Unpack(Default.Path("Out/Game/Build/Game.data.gz")));

            Assert.Equal("scene data", files["data.unity3d"]);
            Assert.Equal("builtin extra", files["Data/Resources/unity_builtin_extra"]);
            Assert.Contains("Resources/unity_default_resources", files.Keys);
            // The base build copies Metadata under the IL2CPP data folder under any settings, so
            // it lands in the package under Il2CppData.
            Assert.Contains("Il2CppData/Metadata/global-metadata.dat", files.Keys);
            // Files under StreamingAssets stay out of the package and are copied as plain files
            // beside the build folder.
            Assert.DoesNotContain("StreamingAssets/a.txt", files.Keys);
            Assert.Equal("streamed", File.ReadAllText(Default.Path("Out/Game/StreamingAssets/a.txt")));
        }

        [Fact]
        public void PlayerLinkGetsTheMemoryThreadAndExceptionSettings()
        {
            // Text decompresses by extension, .gz as gzip and .unityweb as Brotli; First throws if
            // no line starts with the emcc marker.
            string Emcc(PlayerBuild build, string file) => build.Text($"Out/Game/Build/{file}").Split('\n').First(line => line.StartsWith("// emcc "));
            var linear = Emcc(Default, "Game.framework.js.gz");
            var geometric = Emcc(Threaded, "Game.framework.js.unityweb");

            // 16777216 is the fixture's linearMemoryGrowthStep and 0.2 the Threaded
            // geometricMemoryGrowthStep; catching is disabled for exceptionMode None and enabled
            // for FullWithStacktrace.
            Assert.Contains("-s MEMORY_GROWTH_LINEAR_STEP=16777216", linear);
            Assert.Contains("-s DISABLE_EXCEPTION_CATCHING=1", linear);
            Assert.DoesNotContain("USE_PTHREADS", linear);
            Assert.Contains("-s MEMORY_GROWTH_GEOMETRIC_STEP=0.2", geometric);
            Assert.Contains("-s USE_PTHREADS=1", geometric);
            Assert.Contains("-s PTHREAD_POOL_SIZE=8", geometric);
            Assert.Contains("-s DISABLE_EXCEPTION_CATCHING=0", geometric);
            Assert.DoesNotContain("LINEAR", geometric);
        }

        [Fact]
        public void FrameworkHoldsTheJspreAtThePlaceholderAndThreadsAppendTheWorker()
        {
            var framework = Default.Text("Out/Game/Build/Game.framework.js.gz");
            var threaded = Threaded.Text("Out/Game/Build/Game.framework.js.unityweb");

            // '$&' is the whole-match token in .NET and JavaScript replacement strings, so finding
            // it verbatim shows the jspre text was not expanded as one.
            Assert.StartsWith("function unityFramework(Module) {\n", framework);
            Assert.Contains("\nvar jspre = '$&'\n", framework);
            Assert.DoesNotContain("USER_JSPRE_PLACEHOLDER", framework);
            // The threaded file is expected without the unityFramework wrapper and with a worker
            // script block that runs only where importScripts is a function.
            Assert.DoesNotContain("function unityFramework", threaded);
            Assert.Contains("\nif (typeof importScripts == \"function\") {\n// the threads' worker script\n", threaded);
        }

        [Fact]
        public void GzipOutputIsMarkedAndDecompressesToTheUncompressedFile()
        {
            var compressed = File.ReadAllBytes(Default.Path("Out/Game/Build/Game.data.gz"));

            // Bytes 10 to 44 follow the 10-byte fixed gzip header, where the comment field starts
            // when no extra field or name precedes it; the marker and its closing zero take 35
            // bytes.
            Assert.Equal("UnityWeb Compressed Content (gzip)\0", System.Text.Encoding.UTF8.GetString(compressed, 10, 35));
            Assert.Equal(File.ReadAllBytes(Default.Path("Library/Bee/artifacts/WebGL/webgl.data")), PlayerBuild.Unpack(Default.Path("Out/Game/Build/Game.data.gz")));
        }

        [Fact]
        public void BrotliOutputWithDecompressionFallbackIsNamedUnitywebAndDecompresses()
        {
            // Threaded's Brotli output ends in .unityweb, which Unpack reads as Brotli.
            Assert.Equal(File.ReadAllBytes(Threaded.Path("Library/Bee/artifacts/WebGL/webgl.data")), PlayerBuild.Unpack(Threaded.Path("Out/Game/Build/Game.data.unityweb")));
        }

        [Fact]
        public void DevelopmentBuildIsNotCompressedAndHashNamesAreTheContentsMD5()
        {
            // Development goes into PlayerBuildConfig and nameFilesAsHashes into
            // WebGLPlayerBuildConfig; the expected name is the lowercase hex MD5 of the
            // uncompressed artifact, with .data and no compression suffix.
            var build = new PlayerBuild(("Development", true), ("nameFilesAsHashes", true));
            var data = File.ReadAllBytes(build.Path("Library/Bee/artifacts/WebGL/webgl.data"));

            Assert.Equal(data, File.ReadAllBytes(build.Path($"Out/Game/Build/{Convert.ToHexStringLower(MD5.HashData(data))}.data")));
        }

        [Fact]
        public void ExternalSymbolsMapEachMinifiedNameToItsDemangledName()
        {
            var symbols = JsonNode.Parse(Default.Text("Out/Game/Build/Game.symbols.json.gz"));

            Assert.Equal("GameAssembly", (string)symbols["0"]);
            Assert.Equal("foo(int)", (string)symbols["1"]);
        }

        [Fact]
        public void LoaderAndTemplateNameTheBuildFilesAndTheBackgroundImageIsWritten()
        {
            var loader = File.ReadAllText(Default.Path("Out/Game/Build/Game.loader.js"));

            // The loader must name every build file, the background image among them, as a quoted
            // string.
            foreach (var file in new[] { "Game.data.gz", "Game.framework.js.gz", "Game.wasm.gz", "Game.symbols.json.gz", "Game.png.gz" })
                Assert.Contains($"\"{file}\"", loader);
            Assert.Equal("background", Default.Text("Out/Game/Build/Game.png.gz"));
            // Template placeholders are filled from ProductName and templateCustomKeys; the
            // template's thumbnail.png and .meta file must not be copied, while logo.svg is.
            Assert.Equal("<title>Product</title>my value", File.ReadAllText(Default.Path("Out/Game/index.html")));
            Assert.Equal("<svg/>", File.ReadAllText(Default.Path("Out/Game/logo.svg")));
            Assert.False(File.Exists(Default.Path("Out/Game/thumbnail.png")));
            Assert.False(File.Exists(Default.Path("Out/Game/index.html.meta")));
        }

        [Fact]
        public void Il2CppConversionFollowsTheExceptionModeAndCompilesTheAdditionalCppFile()
        {
            var code = Default.Text("Out/Game/Build/Game.wasm.gz");

            // Default's exceptionMode None leaves only --emit-method-map, while Threaded's
            // FullWithStacktrace turns on all four IL2CPP flags, in the order the library builds
            // them.
            Assert.Contains("// il2cpp --platform=WebGL --architecture=EmscriptenJavaScript --emit-method-map\n", code);
            Assert.Contains("// Assets/extra.cpp -DUNITY_WEBGL=1\nint extra;", code);
            Assert.Contains(" --emit-method-map --enable-stacktrace --emit-null-checks --enable-array-bounds-check\n", Threaded.Text("Out/Game/Build/Game.wasm.unityweb"));
        }

        [Fact]
        public void Il2CppDataHoldsResourcesOnlyWhenEmbeddedAndOnlyThe40MachineConfig()
        {
            // Resources go in only with useEmbeddedResources, which Threaded sets, and of the two
            // machine.config files the IL2CPP step writes, only the 4.0 one may pass the etc
            // filter.
            var plain = PlayerBuild.ReadWebData(PlayerBuild.Unpack(Default.Path("Out/Game/Build/Game.data.gz")));
            var embedded = PlayerBuild.ReadWebData(PlayerBuild.Unpack(Threaded.Path("Out/Game/Build/Game.data.unityweb")));

            Assert.DoesNotContain("Il2CppData/Resources/Game-resources.dat", plain.Keys);
            Assert.Contains("Il2CppData/Resources/Game-resources.dat", embedded.Keys);
            Assert.Contains("Il2CppData/etc/mono/4.0/machine.config", embedded.Keys);
            Assert.DoesNotContain("Il2CppData/etc/mono/2.0/machine.config", embedded.Keys);
        }

        [Fact]
        public void EditorBuildOutputHoldsTheLinkerDataAndMethodMap()
        {
            Assert.Equal(File.ReadAllText(Default.Path("Library/Bee/artifacts/WebGL/UnityLinkerToEditorData.json")), File.ReadAllText(Default.Path("Temp/EditorBuildOutput/UnityLinkerToEditorData.json")));
            Assert.Equal(File.ReadAllText(Default.Path("Library/Bee/artifacts/WebGL/il2cppOutput/cpp/Symbols/MethodMap.tsv")), File.ReadAllText(Default.Path("Temp/EditorBuildOutput/MethodMap.tsv")));
        }
    }
}
