using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace WebGLPlayerBuildProgram.Tests
{
    public class PlayerBuild
    {
        private static readonly string s_Root = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "../../../.."));
        private static readonly string s_OutputDir = System.IO.Path.GetRelativePath($"{s_Root}/tests", AppContext.BaseDirectory);

        public static readonly Lazy<PlayerBuild> Default = new Lazy<PlayerBuild>(() => new PlayerBuild());

        public string Project { get; } = Directory.CreateTempSubdirectory("webgl-player-build").FullName;
        public int ExitCode { get; }
        public string Output { get; }

        public PlayerBuild(params (string key, JsonNode value)[] settings)
        {
            Write("StagingArea/Data/data.unity3d", "scene data");
            Write("StagingArea/Data/Resources/unity_builtin_extra", "builtin extra");
            Write("StagingArea/Data/StreamingAssets/a.txt", "streamed");
            Write("StagingArea/Managed/Game.dll", "assembly");
            Write("Template/index.html", "<title>{{{ PRODUCT_NAME }}}</title>");
            Write("Assets/Plugins/b.jspre", "var jspre = 1;");
            var input = JsonNode.Parse($$"""
                {
                    "PlayerBuildConfig": { "DestinationPath": "Out/Game", "StagingArea": "StagingArea", "CompanyName": "Company", "ProductName": "Product", "Development": false, "PlatformBuildTargetDir": "{{s_Root}}/stubs/WebGLSupport" },
                    "WebGLPlayerBuildConfig": { "useWasm": true, "exceptionMode": "None", "debugSymbolMode": "External", "initialMemorySize": 33554432, "maximumMemorySize": 268435456,
                        "memoryGrowthMode": "Linear", "linearMemoryGrowthStep": 16777216, "compressionFormat": "Gzip", "templatePath": "{{Project}}/Template", "templateCustomKeys": [],
                        "bundleVersion": "1.0", "splashScreenStyle": "Dark", "backgroundColor": "#000000" },
                    "PluginsData": { "Plugins": [ { "AssetPath": "Assets/Plugins/b.jspre" } ] },
                    "Il2CppConfig": { "AdditionalCppFiles": [] },
                    "EditorConfig": { "UnityVersion": "2023.2.0f1" }
                }
                """);
            foreach (var (key, value) in settings)
                input[key == "Development" ? "PlayerBuildConfig" : "WebGLPlayerBuildConfig"][key] = value;
            Write("input.json", input.ToJsonString());

            var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = Project, RedirectStandardOutput = true };
            startInfo.ArgumentList.Add($"{s_Root}/src/{s_OutputDir}/WebGLPlayerBuildProgram.dll");
            startInfo.ArgumentList.Add($"{s_Root}/stubs/{s_OutputDir}");
            startInfo.ArgumentList.Add("input.json");
            using var process = Process.Start(startInfo);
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

        public string Text(string relativePath) => Encoding.UTF8.GetString(Unpack(relativePath));

        public byte[] Unpack(string relativePath)
        {
            var bytes = File.ReadAllBytes(Path(relativePath));
            if (relativePath.EndsWith(".gz"))
                return Decompress(new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress));
            if (relativePath.EndsWith(".br") || relativePath.EndsWith(".unityweb"))
                return Decompress(new BrotliStream(new MemoryStream(bytes), CompressionMode.Decompress));
            return bytes;
        }

        private static byte[] Decompress(Stream stream)
        {
            var output = new MemoryStream();
            stream.CopyTo(output);
            return output.ToArray();
        }
    }
}
