/*
 * Plain data for a WebGL player build: four enums name the choices for exception handling, debug
 * symbols, memory growth and compression, and one class carries them as public fields with the
 * other options, beside a key and value pair type for template keys. Nothing here checks or
 * derives a value; the types only carry data.
 */
namespace WebGLPlayerBuildProgram.Data
{
    public enum WebGLExceptionSupport
    {
        None,
        ExplicitlyThrownExceptionsOnly,
        FullWithoutStacktrace,
        FullWithStacktrace
    }

    public enum WebGLDebugSymbolMode
    {
        Off,
        External,
        Embedded
    }

    public enum WebGLMemoryGrowthMode
    {
        None,
        Linear,
        Geometric
    }

    public enum WebGLCompressionFormat
    {
        Brotli,
        Gzip,
        Disabled
    }

    /// <summary>
    /// One key and its value; the config holds these in an array, so nothing here stops the same
    /// key from appearing twice.
    /// </summary>
    public class WebGLTemplateCustomKey
    {
        public string key;
        public string value;
    }

    /// <summary>
    /// No field has an initialiser, so a new instance holds false, 0 and null, and each enum field
    /// its first member: exceptionMode None, debugSymbolMode Off, memoryGrowthMode None and
    /// compressionFormat Brotli.
    /// </summary>
    public class WebGLPlayerBuildConfig
    {
        public bool useWasm;
        public bool threadsSupport;
        public bool optimizeForSize;
        public bool useEmbeddedResources;
        public string modulesDirectory;
        public string emscriptenLinkerArgs;
        public WebGLExceptionSupport exceptionMode;
        public WebGLDebugSymbolMode debugSymbolMode;
        public int initialMemorySize;
        public int totalMemory;
        public int maximumMemorySize;
        public WebGLMemoryGrowthMode memoryGrowthMode;
        public int linearMemoryGrowthStep;
        public float geometricMemoryGrowthStep;
        public int memoryGeometricGrowthCap;
        public WebGLCompressionFormat compressionFormat;
        public bool decompressionFallback;
        public bool nameFilesAsHashes;
        public string templatePath;
        public WebGLTemplateCustomKey[] templateCustomKeys;
        public string backgroundImage;
        public string bundleVersion;
        public int defaultWebScreenWidth;
        public int defaultWebScreenHeight;
        public string splashScreenStyle;
        public string backgroundColor;
        public bool useWebGL10;
        public bool useWebGL20;
        public bool dataCaching;
        public bool isTestRun;
    }
}
