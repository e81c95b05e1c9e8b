/*
 * Command-line entry point that runs the Mac standalone player build program. When arguments are
 * given, the first one lists assembly search directories for a resolve handler that is installed
 * before the build runs. Any exception becomes exit code 1, after its text is printed.
 */
using System;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.TundraBackend;
using NiceIO;
using Bee.NativeProgramSupport;
using PlayerBuildProgramLibrary;
using Bee.Toolchain.Xcode;
using UnityEditor.iOS.Xcode;
using UnityEditor.iOS.Xcode.Extensions;


public static class PlayerBuildProgramTypeWrapper
{
    public static void Run(string[] args)
    {
        // The program is disposed after the build runs, even when the build throws.
        using (var program = new MacStandalonePlayerBuildProgram(args))
            program.RunBuildProgram();
    }
}

public class Program
{
    static string[] s_AssemblySearchDirs;
    /// <summary>
    /// Returns an assembly that is already loaded with the same full name if there is one.
    /// Otherwise it searches each directory in order for the simple name ("Foo, Version=..."
    /// becomes "Foo.dll", then "Foo.exe"), and the first match wins. It returns null if nothing is
    /// found.
    /// </summary>
    private static System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
    {
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
        if (assembly != null)
            return assembly;

        foreach (var searchDir in s_AssemblySearchDirs)
        {
            var searchPath = searchDir + "/" + args.Name.Split(',')[0];
            var dllPath = searchPath + ".dll";
            if (File.Exists(dllPath))
                return System.Reflection.Assembly.LoadFrom(dllPath);
            var exePath = searchPath + ".exe";
            if (File.Exists(exePath))
                return System.Reflection.Assembly.LoadFrom(exePath);
        }

        return null;
    }

    internal static int Main(string[] args)
    {
        try
        {
            if (args.Length > 0)
            {
                // The first argument is split on the platform path separator, and the full args
                // array is still passed on to Run.
                s_AssemblySearchDirs = args[0].Split(Path.PathSeparator);
                AppDomain.CurrentDomain.AssemblyResolve +=
                    new ResolveEventHandler(MyResolveEventHandler);
            }

            PlayerBuildProgramTypeWrapper.Run(args);
        }
        catch (Exception e)
        {
            return HandleException(e);
        }

        return 0;
    }

    static int HandleException(Exception e)
    {
        // Exceptions thrown through reflection are unwrapped recursively, so the inner cause is
        // the one printed.
        if (e is System.Reflection.TargetInvocationException)
            return HandleException(e.InnerException);

        Console.WriteLine(e.ToString());
        return 1;
    }
}
