// Stand-in for Bee's tools: the copy action.
using System.IO;
using Bee.Core;
using NiceIO;

namespace Bee.Tools
{
    public class CopyTool
    {
        public static CopyTool Instance() => new CopyTool();

        public NPath Setup(NPath destination, NPath source)
        {
            Backend.Current.AddCSharpAction("Copy", new[] { destination }, new[] { source }, context => File.Copy(source.ToString(), destination.ToString(), true));
            return destination;
        }
    }
}
