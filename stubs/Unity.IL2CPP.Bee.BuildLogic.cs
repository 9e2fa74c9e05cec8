// Stand-in for IL2CPP's build logic: holds what it is given.
namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class EnvironmentData
    {
    }

    public class PlatformBuildLogic
    {
        public EnvironmentData Data { get; }

        public PlatformBuildLogic(EnvironmentData data)
        {
            Data = data;
        }
    }
}
