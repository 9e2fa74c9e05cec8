// Stand-in for Bee's build program context: the input data that the editor hands the program, one entry per type name.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NiceIO;

namespace BeeBuildProgramCommon
{
    public class InputData
    {
        private static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
        private readonly JsonNode m_Data;

        public InputData(NPath path)
        {
            m_Data = JsonNode.Parse(File.ReadAllText(path.ToString()));
        }

        public T Get<T>() => m_Data[typeof(T).Name].Deserialize<T>(s_Options);
    }

    public class BuildProgramContext
    {
        public InputData InputData { get; }

        public BuildProgramContext(NPath inputDataPath)
        {
            InputData = new InputData(inputDataPath);
        }
    }
}
