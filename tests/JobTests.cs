using System.IO;
using Xunit;

namespace WebGLPlayerBuildProgram.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartEndsWithExitCodeZeroAndWritesTheBuildFiles()
        {
            var build = PlayerBuild.Default.Value;

            Assert.True(build.ExitCode == 0, build.Output);
            foreach (var file in new[] { "Game.loader.js", "Game.framework.js.gz", "Game.wasm.gz", "Game.data.gz" })
                Assert.True(File.Exists(build.Path($"Out/Game/Build/{file}")), file);
        }
    }
}
