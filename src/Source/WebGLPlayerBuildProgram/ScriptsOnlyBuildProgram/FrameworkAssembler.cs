/*
 * Builds the final framework JavaScript as a deferred build action. The joined jspre plugin files
 * replace a placeholder assignment in the framework source. Without thread support the result is
 * wrapped in a unityFramework(Module) function. With it, the neighbouring pthread-main.js is
 * appended inside a guard that runs only where importScripts is a function.
 */
using Bee.Core;
using System.Collections.Generic;
using NiceIO;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using Bee.Tools;

namespace WebGLPlayerBuildProgram
{
    class FrameworkAssembler
    {
        struct Data
        {
            public bool threadsSupport;
            public string source;
            public string[] jsprePlugins;
        };

        private static void Run(CSharpActionContext context, Data data)
        {
            var sourcePath = (NPath)data.source;
            StringBuilder builder = new StringBuilder();
            foreach (var setupPath in data.jsprePlugins)
            {
                var setup = (NPath)setupPath;
                // Each plugin has CRLF turned to LF, is trimmed and loses its trailing semicolons.
                // The plugins are then joined with a semicolon and newline, so "x;;" and "y" yield
                // "x;" then a newline then "y".
                builder.Append(builder.Length != 0 ? ";\n" : "").Append(setup.ReadAllText().Replace("\r\n", "\n").Trim().TrimEnd(';'));
            }

            var originalUnityFrameworkSource = sourcePath.ReadAllText();
            // A match evaluator keeps any $ in plugin text from being read as a substitution
            // token. The pattern allows at most one whitespace character on each side of the
            // equals sign.
            var unityFrameworkSource = Regex.Replace(originalUnityFrameworkSource, @"Module\[""USER_JSPRE_PLACEHOLDER""\]\s?=\s?""USER_JSPRE_PLACEHOLDER"";", match => builder.ToString() + "\n");

            var outputString = !data.threadsSupport
                ? $"function unityFramework(Module) {{\n{unityFrameworkSource}\n}}\n"
                : $"{unityFrameworkSource}\nif (typeof importScripts == \"function\") {{\n{sourcePath.Parent.Combine("pthread-main.js").ReadAllText()}\n}}\n";

            context.Targets[0].WriteAllText(outputString);
        }

        public static NPath Setup(bool threadsSupport, NPath destination, NPath source, NPath[] jsprePlugins)
        {
            List<NPath> inputs = new List<NPath>()
            {
                source
            };
            inputs.Add(jsprePlugins);
            // pthread-main.js is listed as an input only when Run will read it, so edits to it
            // trigger a rebuild.
            if (threadsSupport)
                inputs.Add(source.Parent.Combine("pthread-main.js"));
            Backend.Current.AddCSharpAction("FrameworkAssembler", new[] { destination }, inputs.ToArray(), Run, new Data()
            {
                threadsSupport = threadsSupport,
                source = source.ToString(),
                jsprePlugins = jsprePlugins.Select(p => p.ToString()).ToArray()
            });
            return destination;
        }
    }
}
