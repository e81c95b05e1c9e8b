/*
 * Turns the JSON build settings into Xcode files. The settings are deserialized, and each output
 * is built from a template in an XcodeTemplates folder beside the running program. Each result is
 * written under OutputDirectory, and its full path is printed. When IL2CPP is on, the GameAssembly
 * project has to be built before the main project, which receives it (null for Mono); the shared
 * scheme is written last.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using NiceIO;
using PlayerBuildProgramLibrary;
using UnityEditor.iOS.Xcode;

public class MacStandalonePlayerBuildProgram(string[] args) : PlayerBuildProgramBase(args)
{
    // Writes the Xcode projects and the scheme for the JSON settings named by the second argument.
    protected override void SetupPlayerBuild()
    {
        // Only Args[1] is read here; templates come from AppContext.BaseDirectory rather than from
        // Args[0].
        var c = JsonSerializer.Deserialize<MacPlayerBuildConfig>(File.ReadAllText(Args[1]));
        var xcodeproj = c.ProductName + ".xcodeproj";
        NPath Template(string name) => new NPath(Path.Combine(AppContext.BaseDirectory, "XcodeTemplates", name));
        void Write(string path, string text)
        {
            // Paths are relative, such as "Game.xcodeproj/project.pbxproj", and land under
            // OutputDirectory; parent folders such as xcshareddata/xcschemes are created first.
            path = Path.Combine(c.OutputDirectory, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            Console.WriteLine(path);
        }

        PBXProject il2cpp = null;
        if (c.UseIl2cpp)
        {
            il2cpp = MacStandalonePlayerXcodeProject.GameAssemblyPBXProjectFrom(Template("GameAssembly.pbxproj"),
                c.TargetOSVersion, c.Il2CppSourceFiles.Select(f => new NPath(f)), c.Il2CppBuildScript);
            Write("GameAssembly.xcodeproj/project.pbxproj", il2cpp.WriteToString());
        }
        Write(xcodeproj + "/project.pbxproj", MacStandalonePlayerXcodeProject.PBXProjectFrom(Template("project.pbxproj"),
            c.ProductName, c.ApplicationIdentifier, c.Architecture, c.IsServer, c.Plugins.Select(p => new NPath(p)).ToArray(),
            c.RuntimeVersion, c.TargetOSVersion, c.UseIl2cpp, il2cpp).WriteToString());
        Write($"{xcodeproj}/xcshareddata/xcschemes/{c.ProductName}.xcscheme", MacStandalonePlayerXcodeProject.XcSchemeFrom(
            Template("MacPlayerExec.xcscheme"), c.ProductName, c.RunConfig, xcodeproj).WriteToString());
    }
}
