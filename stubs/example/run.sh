#!/usr/bin/env bash
# The editor's part of one run: writes the input data and starts the built program with this folder as the Unity project.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
cd "$here"
mkdir -p Temp
cat > Temp/WebGLPlayerBuildProgramInput.json <<JSON
{
  "PlayerBuildConfig": {
    "DestinationPath": "Builds/Example",
    "StagingArea": "StagingArea",
    "CompanyName": "Example Company",
    "ProductName": "Example Game",
    "Development": false,
    "PlatformBuildTargetDir": "$root/stubs/WebGLSupport"
  },
  "WebGLPlayerBuildConfig": {
    "useWasm": true,
    "threadsSupport": false,
    "optimizeForSize": false,
    "useEmbeddedResources": false,
    "modulesDirectory": "",
    "emscriptenLinkerArgs": "",
    "exceptionMode": "ExplicitlyThrownExceptionsOnly",
    "debugSymbolMode": "External",
    "initialMemorySize": 33554432,
    "totalMemory": 268435456,
    "maximumMemorySize": 2147418112,
    "memoryGrowthMode": "Geometric",
    "linearMemoryGrowthStep": 16777216,
    "geometricMemoryGrowthStep": 0.2,
    "memoryGeometricGrowthCap": 100663296,
    "compressionFormat": "Gzip",
    "decompressionFallback": false,
    "nameFilesAsHashes": false,
    "templatePath": "$here/Template",
    "templateCustomKeys": [],
    "backgroundImage": "",
    "bundleVersion": "1.0",
    "defaultWebScreenWidth": 960,
    "defaultWebScreenHeight": 600,
    "splashScreenStyle": "Dark",
    "backgroundColor": "#231F20",
    "useWebGL10": false,
    "useWebGL20": true,
    "dataCaching": true,
    "isTestRun": false
  },
  "PluginsData": {
    "Plugins": [
      { "AssetPath": "Assets/Plugins/Hello.jslib" },
      { "AssetPath": "Assets/Plugins/Setup.jspre" }
    ]
  },
  "Il2CppConfig": { "AdditionalCppFiles": [] },
  "EditorConfig": { "UnityVersion": "2023.2.0f1" }
}
JSON
dotnet "$root/src/bin/Debug/net10.0/WebGLPlayerBuildProgram.dll" "$root/stubs/bin/Debug/net10.0" Temp/WebGLPlayerBuildProgramInput.json
