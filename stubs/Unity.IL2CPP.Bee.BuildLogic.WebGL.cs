// Stand-in for IL2CPP's WebGL build logic: holds what it is given.
using Bee.Toolchain.Emscripten;

namespace Unity.IL2CPP.Bee.BuildLogic.WebGL
{
    public class WebGLBuildLogic : PlatformBuildLogic
    {
        public EmscriptenSdk Sdk { get; }

        public WebGLBuildLogic(EnvironmentData data, EmscriptenSdk sdk) : base(data)
        {
            Sdk = sdk;
        }
    }
}
