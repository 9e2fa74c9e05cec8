// Stand-in for IL2CPP's API: the conversion flags that the build program sets.
namespace Unity.IL2CPP.Api
{
    public class ConversionSettings
    {
        public bool EmitMethodMap;
        public bool EnableStacktrace;
        public bool EmitNullChecks;
        public bool EnableArrayBoundsCheck;
    }
}
