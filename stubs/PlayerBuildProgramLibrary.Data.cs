// Stand-in for the editor's player build library: the input data entries that the build program reads.
namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public string StagingArea;
        public string CompanyName;
        public string ProductName;
        public bool Development;
        public string PlatformBuildTargetDir;
    }

    public class Plugin
    {
        public string AssetPath;
    }

    public class PluginsData
    {
        public Plugin[] Plugins;
    }

    public class Il2CppConfig
    {
        public string[] AdditionalCppFiles;
    }

    public class EditorConfig
    {
        public string UnityVersion;
    }
}
