/*
 * Produces one WebGL player build for the tests. The constructor writes a small project into a new
 * temporary folder, lays the given settings over a fixed JSON input and writes it as input.json,
 * then runs the compiled build program with dotnet and keeps its exit code and standard output. An
 * instance then serves as a path helper, and the static Unpack and ReadWebData decode compressed
 * and packed output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace WebGLPlayerBuildProgram.Tests
{
    public class PlayerBuild
    {
        /// <summary>
        /// Goes four levels up from the test binaries; for example, /r/tests/bin/Debug/net8.0/
        /// gives /r.
        /// </summary>
        private static readonly string s_Root = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// The binary folder relative to tests, bin/Debug/net8.0 in that example, reused to find
        /// the same configuration's output under src and stubs.
        /// </summary>
        private static readonly string s_OutputDir = System.IO.Path.GetRelativePath($"{s_Root}/tests", AppContext.BaseDirectory);

        public static readonly Lazy<PlayerBuild> Default = new Lazy<PlayerBuild>(() => new PlayerBuild());
        public static readonly Lazy<PlayerBuild> Threaded = new Lazy<PlayerBuild>(() => new PlayerBuild(("threadsSupport", true), ("memoryGrowthMode", "Geometric"),
            ("geometricMemoryGrowthStep", 0.2), ("exceptionMode", "FullWithStacktrace"), ("useEmbeddedResources", true), ("compressionFormat", "Brotli"), ("decompressionFallback", true)));

        /// <summary>
        /// The initializer runs before the constructor body, so Write already has a folder to write
        /// to, and each instance gets a fresh one.
        /// </summary>
        public string Project { get; } = Directory.CreateTempSubdirectory("webgl-player-build").FullName;
        public int ExitCode { get; }
        public string Output { get; }

        public PlayerBuild(params (string key, JsonNode value)[] settings)
        {
            Write("StagingArea/Data/data.unity3d", "scene data");
            Write("StagingArea/Data/Resources/unity_builtin_extra", "builtin extra");
            Write("StagingArea/Data/StreamingAssets/a.txt", "streamed");
            Write("StagingArea/Managed/Game.dll", "assembly");
            Write("Template/index.html", "<title>{{{ PRODUCT_NAME }}}</title>{{{ MY_KEY }}}");
            Write("Template/thumbnail.png", "thumbnail");
            Write("Template/index.html.meta", "meta");
            Write("Template/logo.svg", "<svg/>");
            Write("Assets/Plugins/b.jspre", "var jspre = '$&';");
            Write("Assets/Plugins/_Z3fooi.bc", "plugin code");
            Write("Assets/extra.cpp", "int extra;");
            Write("Assets/bg.png", "background");
            // The $$ raw string interpolates only double braces, so the JSON's single braces stay
            // literal.
            var input = JsonNode.Parse($$"""
                {
                    "PlayerBuildConfig": { "DestinationPath": "Out/Game", "StagingArea": "StagingArea", "CompanyName": "Company", "ProductName": "Product", "Development": false, "PlatformBuildTargetDir": "{{s_Root}}/stubs/WebGLSupport" },
                    "WebGLPlayerBuildConfig": { "useWasm": true, "exceptionMode": "None", "debugSymbolMode": "External", "initialMemorySize": 33554432, "maximumMemorySize": 268435456,
                        "memoryGrowthMode": "Linear", "linearMemoryGrowthStep": 16777216, "compressionFormat": "Gzip", "templatePath": "{{Project}}/Template", "templateCustomKeys": [ { "key": "MY_KEY", "value": "my value" } ],
                        "bundleVersion": "1.0", "splashScreenStyle": "Dark", "backgroundColor": "#000000", "backgroundImage": "Assets/bg.png" },
                    "PluginsData": { "Plugins": [ { "AssetPath": "Assets/Plugins/b.jspre" }, { "AssetPath": "Assets/Plugins/_Z3fooi.bc" } ] },
                    "Il2CppConfig": { "AdditionalCppFiles": [ "Assets/extra.cpp" ] },
                    "EditorConfig": { "UnityVersion": "2023.2.0f1" }
                }
                """);
            // Development overrides PlayerBuildConfig and every other key overrides
            // WebGLPlayerBuildConfig, adding the key where it is missing.
            foreach (var (key, value) in settings)
                input[key == "Development" ? "PlayerBuildConfig" : "WebGLPlayerBuildConfig"][key] = value;
            Write("input.json", input.ToJsonString());

            // Relative paths in the input, such as Out/Game and StagingArea, resolve against the
            // project folder; standard error is not captured.
            var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = Project, RedirectStandardOutput = true };
            // dotnet takes the DLL, so the program's args are the stubs output folder and
            // input.json, and the base class reads the latter as args[1].
            startInfo.ArgumentList.Add($"{s_Root}/src/{s_OutputDir}/WebGLPlayerBuildProgram.dll");
            startInfo.ArgumentList.Add($"{s_Root}/stubs/{s_OutputDir}");
            startInfo.ArgumentList.Add("input.json");
            using var process = Process.Start(startInfo);
            // Reading to the end before WaitForExit keeps a full output pipe from blocking the
            // child.
            Output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            ExitCode = process.ExitCode;
        }

        public string Path(string relativePath) => $"{Project}/{relativePath}";

        public void Write(string relativePath, string text)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path(relativePath)));
            File.WriteAllText(Path(relativePath), text);
        }

        public string Text(string relativePath) => Encoding.UTF8.GetString(Unpack(Path(relativePath)));

        /// <summary>
        /// Picks the decoder by extension: .gz is gzip, .br and .unityweb are Brotli, and anything
        /// else is returned as read.
        /// </summary>
        public static byte[] Unpack(string path)
        {
            var bytes = File.ReadAllBytes(path);
            Stream stream = path.EndsWith(".gz") ? new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)
                : path.EndsWith(".br") || path.EndsWith(".unityweb") ? new BrotliStream(new MemoryStream(bytes), CompressionMode.Decompress)
                : new MemoryStream(bytes);
            var output = new MemoryStream();
            stream.CopyTo(output);
            return output.ToArray();
        }

        /// <summary>
        /// Reads a 16-byte signature, a uint32 header end, then entries of int32 offset, int32
        /// length, int32 name length and name until that end; each value is its slice of data as
        /// UTF-8. For one file named A the header is 16 + 4 + 12 + 1 = 33 bytes, so end is 33. A
        /// repeated name keeps its last entry.
        /// </summary>
        public static Dictionary<string, string> ReadWebData(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            Assert.Equal("UnityWebData1.0\0", Encoding.UTF8.GetString(reader.ReadBytes(16)));
            var end = reader.ReadUInt32();
            var files = new Dictionary<string, string>();
            while (reader.BaseStream.Position < end)
            {
                var offset = reader.ReadInt32();
                var length = reader.ReadInt32();
                files[Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()))] = Encoding.UTF8.GetString(data, offset, length);
            }
            return files;
        }
    }
}
