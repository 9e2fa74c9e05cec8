/*
 * Runs the WebGL player build program. When a leading argument supplies search directories
 * separated by the path separator, it first registers an assembly resolver for them. Exceptions
 * become the exit code through their HResult, with reflection invocation wrappers removed first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

public static class PlayerBuildProgramTypeWrapper
{
    public static void Run(string[] args)
    {
        using var program = new WebGLPlayerBuildProgram.WebGLPlayer(args);
        program.RunBuildProgram();
    }
}

public class Program
{
    private static string[] s_AssemblySearchDirs;

    /// <summary>
    /// Prefers an assembly already loaded with the same full name. Otherwise it probes each
    /// directory in order for the simple name ("Foo, Version=..." gives "Foo"), as .dll and then as
    /// .exe. It returns null if neither file exists in any directory.
    /// </summary>
    private static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
    {
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
        if (assembly != null)
            return assembly;

        foreach (var dir in s_AssemblySearchDirs)
        {
            var path = dir + "/" + args.Name.Split(',')[0];
            var dllPath = path + ".dll";
            if (File.Exists(dllPath))
                return Assembly.LoadFrom(dllPath);

            var exePath = path + ".exe";
            if (File.Exists(exePath))
                return Assembly.LoadFrom(exePath);
        }

        return null;
    }

    static int Main(string[] args)
    {
        try
        {
            if (args.Length > 0)
            {
                s_AssemblySearchDirs = args[0].Split(Path.PathSeparator);
                AppDomain.CurrentDomain.AssemblyResolve += MyResolveEventHandler;
            }
            PlayerBuildProgramTypeWrapper.Run(args);
        }
        catch (Exception e)
        {
            return HandleException(e);
        }
        return 0;
    }

    private static int HandleException(Exception e)
    {
        // Unwraps nested reflection wrappers so that the real error is printed and its HResult is
        // returned.
        if (e is TargetInvocationException)
            return HandleException(e.InnerException);
        Console.WriteLine(e.ToString());
        return e.HResult;
    }
}
