/*
 * Turns a colon-separated map file into a JSON object as a deferred build action. Entries are
 * ordered by the text after the colon. A missing map file yields an empty object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Bee.Core;
using NiceIO;
using System.Linq;

namespace WebGLPlayerBuildProgram
{
    class MinificationMapExtractor
    {
        const string EscapedUTF8CharacterPattern = @"\\([a-fA-F0-9]{2})";
        const string EscapedUTF8CharacterReplacement = @"\u00$1";

        private static Dictionary<string, string> ReadMinificationMap(NPath mapPath)
        {
            var minificationMap = new Dictionary<string, string>();

            if (mapPath.FileExists())
            {
                foreach (var line in mapPath.ReadAllLines())
                {
                    string[] split = line.Split(':');
                    // Only the text between the first and second colon is kept as the value. A
                    // later line with the same key overwrites the earlier one, and a line without
                    // a colon makes split[1] throw.
                    minificationMap[split[0]] = split[1];
                }
            }

            return minificationMap;
        }

        private static string escapeFunctionName(string functionName)
        {
            return Regex.Replace(functionName, EscapedUTF8CharacterPattern, EscapedUTF8CharacterReplacement);
        }

        private static void Run(CSharpActionContext context)
        {
            var pairs = ReadMinificationMap(context.Inputs[0]).ToList();
            pairs.Sort((a, b) => string.Compare(a.Value, b.Value));

            using (var writer = new StreamWriter(context.Targets[0].ToString()))
            {
                writer.Write("{");
                var first = true;
                foreach (var pair in pairs)
                {
                    // An entry a:b becomes the line "a": "b", preceded by a comma for every entry
                    // after the first. Keys are written without escaping.
                    writer.Write((first ? "" : ",") + "\n " + '"' + pair.Key + "\": \"" + escapeFunctionName(pair.Value) + "\"");
                    first = false;
                }
                writer.Write("\n}");
            }
        }

        public static NPath Setup(NPath symbolsPath, NPath outputPath)
        {
            Backend.Current.AddCSharpAction(
                "MinificationMapExtractor",
                new[] { outputPath },
                new[] { symbolsPath } /*input paths*/,
                Run
            );

            return outputPath;
        }
    }
}
