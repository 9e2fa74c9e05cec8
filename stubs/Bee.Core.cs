// Stand-in for Bee's backend: runs each action as soon as it is added, in the working directory.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NiceIO;

namespace Bee.Core
{
    public class CSharpActionContext
    {
        public NPath[] Inputs { get; }
        public NPath[] Targets { get; }

        public CSharpActionContext(NPath[] inputs, NPath[] targets)
        {
            Inputs = inputs;
            Targets = targets;
        }
    }

    public class Backend
    {
        public static Backend Current { get; } = new Backend();

        /// <summary>
        /// Inputs and furtherArguments are ignored here, whereas Bee uses an action's inputs to
        /// decide when it must run again.
        /// </summary>
        public NPath[] AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executableString, string[] commandLineArguments, params object[] furtherArguments)
        {
            CreateTargetFolders(targetFiles);
            var startInfo = new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", $"{executableString} {string.Join(" ", commandLineArguments)}" } };
            using var process = Process.Start(startInfo);
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Action '{actionName}' failed with exit code {process.ExitCode}");
            return targetFiles;
        }

        public NPath[] AddCSharpAction(string actionName, NPath[] targetFiles, NPath[] inputs, Action<CSharpActionContext> action)
        {
            return AddCSharpAction(actionName, targetFiles, inputs, (context, _) => action(context), 0);
        }

        public NPath[] AddCSharpAction<T>(string actionName, NPath[] targetFiles, NPath[] inputs, Action<CSharpActionContext, T> action, T data)
        {
            CreateTargetFolders(targetFiles);
            action(new CSharpActionContext(inputs, targetFiles), data);
            return targetFiles;
        }

        private static void CreateTargetFolders(NPath[] targetFiles)
        {
            foreach (var target in targetFiles)
                Directory.CreateDirectory(target.MakeAbsolute().Parent.ToString());
        }
    }

    public static class HostPlatform
    {
        public static T Pick<T>(T linux, T mac, T windows) => OperatingSystem.IsWindows() ? windows : OperatingSystem.IsMacOS() ? mac : linux;

        public static string Exe => OperatingSystem.IsWindows() ? ".exe" : "";
    }

    public static class ListExtensions
    {
        public static void Add<T>(this List<T> list, IEnumerable<T> items) => list.AddRange(items);
    }
}
