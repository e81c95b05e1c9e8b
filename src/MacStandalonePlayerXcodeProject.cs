/*
 * Builds the Xcode project and scheme for a macOS standalone player from template files.
 * PBXProjectFrom reads the main template after replacing its placeholder names, sets the main
 * target's build settings and plugin copy phase, and then adds either the Mono runtime files or a
 * link to the GameAssembly project. GameAssemblyPBXProjectFrom builds that separate IL2CPP
 * project, and its result is passed back into PBXProjectFrom when IL2CPP is used. XcSchemeFrom
 * fills in the run scheme for the chosen build configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using NiceIO;
using PlayerBuildProgramLibrary;
using UnityEditor.iOS.Xcode;
using UnityEditor.iOS.Xcode.Extensions;

/// <summary>
/// Subclass whose only addition is a public wrapper around SetUnityMainTargetName, used by
/// PBXProjectFrom to name the main target after the product.
/// </summary>
class MacPBXProject : PBXProject
{
    public void SetMainTargetName( string name )
    {
        SetUnityMainTargetName(name);
    }
}

public static class MacStandalonePlayerXcodeProject
{
    /// <summary>
    /// Maps the build's architecture label to a VALID_ARCHS value: "x64" becomes "x86_64",
    /// "x64arm64" becomes "arm64 x86_64" for a universal binary, and any other label throws.
    /// </summary>
    private static string XCodeArchitectureForArchitecture(string architecture)
    {
        switch (architecture)
        {
            case "x64":
                return "x86_64";
            case "arm64":
                return "arm64";
            case "x64arm64":
                return "arm64 x86_64";
            default:
                throw new NotSupportedException("Unsupported Xcode architecture " + architecture);
        }
    }

    public static PBXProject PBXProjectFrom(
        NPath template, string safeProductName, string applicationIdentifier, 
        string architecture, bool isServer,
        NPath[] plugins,
        string runtimeVersion,string targetOSVersion, bool useIl2cpp,
        PBXProject il2cppPBXProject )
    {
        var pbxProject = new MacPBXProject();
        // The placeholders are replaced in the raw text before parsing, so target names,
        // executable names and the bundle identifier in the template all take the product's
        // values.
        pbxProject.ReadFromString(template.ReadAllText().Replace(
            new Dictionary<string, string>()
            {
                { "MacPlayerExec", safeProductName },
                {"MacPlayerEntryPoint", safeProductName },
                {"com.unity3d.ProductBundleIdentifier", applicationIdentifier }
            }));

        // Done before the GUID lookup below, so that the main target is found under the product
        // name.
        pbxProject.SetMainTargetName(safeProductName);

        var main = pbxProject.GetUnityMainTargetGuid();
        pbxProject.SetBuildProperty(main, 
            "VALID_ARCHS", 
            XCodeArchitectureForArchitecture(architecture));
        pbxProject.SetBuildProperty(main, "UNITY_RUNTIME_VERSION", runtimeVersion);
        // The flag is stored as the string "1" or "0".
        pbxProject.SetBuildProperty(main,"UNITY_SCRIPTING_IL2CPP", (useIl2cpp ? 1 : 0).ToString());
        pbxProject.SetBuildProperty(main,"MACOSX_DEPLOYMENT_TARGET", targetOSVersion);

        // With no plugins, no copy phase is added at all.
        if( plugins.Any() )
        {
            // Plugin paths are relative to the project file: product "MyGame" and plugin
            // "/x/Foo.bundle" give "MyGame/Plugins/Foo.bundle".
            var relativePathFromProjectFileToPlugins = (NPath)(safeProductName + "/Plugins");
            var copyPhase = pbxProject.AddCopyFilesBuildPhase(
                main, "CopyPlugIns", "", "13");
            foreach (var plugin in plugins)
            {
                var path = $"{relativePathFromProjectFileToPlugins}/{plugin.FileName}";
                var fileRef = pbxProject.AddFile( path, path, PBXSourceTree.Source );
                pbxProject.AddFileToBuildSection(main, copyPhase, fileRef);
                // Each copied plugin is code-signed as it is copied.
                pbxProject.SetCodeSignOnCopy(main, fileRef, true);
            }
        }

        // il2cppPBXProject is read only on this branch; the Mono branch uses isServer instead.
        if(useIl2cpp)
            return AppendIl2CppConfigurationToXcodeProject(pbxProject, safeProductName, il2cppPBXProject);
        return AppendMonoConfigurationToXcodeProject(pbxProject, safeProductName, isServer);
    }

    /// <summary>
    /// The template must contain a target named "GameAssembly". Every source file is added as a
    /// project-relative reference, a shell script phase runs buildScript, and each build
    /// configuration gets its product name and deployment target.
    /// </summary>
    public static PBXProject GameAssemblyPBXProjectFrom(
        NPath template, string targetOSVersion, IEnumerable<NPath> il2CppSourceFiles, string buildScript )
    {
        var pbxProject = new PBXProject();
        pbxProject.ReadFromString(template.ReadAllText());

        foreach (var sourceFile in il2CppSourceFiles)
        {
            // An absolute path throws at once, and the partly filled project is never returned.
            if(!sourceFile.IsRelative)
                throw new ArgumentException($"Source file paths should be expressed in a project relative way '{sourceFile}'");
            pbxProject.AddFile($"{sourceFile}", $"{sourceFile}", PBXSourceTree.Source);
        }

        var target = pbxProject.TargetGuidByName("GameAssembly");
        pbxProject.AddShellScriptBuildPhase(target, null, "/bin/sh", buildScript);
            
        foreach (var configName in pbxProject.BuildConfigNames())
        {
            var config = pbxProject.BuildConfigByName(target, configName);
            // The product takes the target's name, which matches the GameAssembly.dylib the main
            // project embeds.
            pbxProject.SetBuildPropertyForConfig(config, "PRODUCT_NAME", "$(TARGET_NAME)");
            pbxProject.SetBuildPropertyForConfig(config, "MACOSX_DEPLOYMENT_TARGET", targetOSVersion);
        }
        return pbxProject;
    }

    public static XcScheme XcSchemeFrom(
        NPath template, string safeProductName,
        MacPlayerBuildConfig.XcodeBuildConfig runConfig,
        string xcodeproj )
    {
        var xcscheme = new XcScheme();
        xcscheme.ReadFromString(template.ReadAllText().Replace(
            new Dictionary<string, string>()
            {
                { "MacPlayerExec", safeProductName }
            }));

        // Debug maps to "Debug" and Release maps to "ReleaseForRunning".
        string buildConfigName = "";
        switch( runConfig )
        {
            case MacPlayerBuildConfig.XcodeBuildConfig.Debug:
                buildConfigName = "Debug";
                break;
            case MacPlayerBuildConfig.XcodeBuildConfig.Release:
                buildConfigName = "ReleaseForRunning";
                break;
        }
        xcscheme.SetBuildConfiguration(buildConfigName);
        // Only Debug runs turn on Metal API validation and Metal frame capture.
        if (runConfig == MacPlayerBuildConfig.XcodeBuildConfig.Debug)
        {
            xcscheme.SetMetalValidationOnRun(XcScheme.MetalValidation.Enabled);
            xcscheme.SetFrameCaptureModeOnRun(XcScheme.FrameCaptureMode.Metal);
        }

        xcscheme.DisablePerformanceAntipatternChecker( true );
        // Points the scheme at the project file name that was passed in.
        xcscheme.UpdateXcodeProjectName(xcodeproj);

        return xcscheme;
    }

    static PBXProject AppendMonoConfigurationToXcodeProject(PBXProject pbxProject, string safeProductName, bool isServer)
    {
        var mainTarget = pbxProject.TargetGuidByName(safeProductName);
        // Server builds keep the Mono libraries directly under the product folder, and other
        // builds keep them in a Frameworks subfolder. For example, "MyGame" gives
        // "MyGame/Frameworks/libmono-native.dylib".
        string monoFxDir = $"{safeProductName}{(isServer ? "" : "/Frameworks")}";
        foreach (var monoLib in new List<string>
        {
            "libmonobdwgc-2.0.dylib",
            "libMonoPosixHelper.dylib",
            "libmono-native.dylib"
        })
        {
            var libPath = monoFxDir + "/" + monoLib;
            var fileRef = pbxProject.AddFile(libPath, libPath, PBXSourceTree.Source);
            pbxProject.AddFileToEmbedFrameworks(mainTarget, fileRef, null);
        }

        var sourcePath = safeProductName + "/MonoBleedingEdge";
        // The MonoBleedingEdge folder is copied as a whole folder reference, into the "Contents"
        // subpath unless this is a server build.
        var copyPhase = pbxProject.AddCopyFilesBuildPhase(mainTarget, "CopyFiles", isServer ? "" : "Contents", "1");
        var monoFx = pbxProject.AddFolderReference(sourcePath, sourcePath, PBXSourceTree.Source);
        pbxProject.AddFileToBuildSection(mainTarget, copyPhase, monoFx);

        return pbxProject;
    }

    /// <summary>
    /// Links the main target to the separate GameAssembly project instead of compiling IL2CPP code
    /// itself. It references GameAssembly.xcodeproj, makes the main target depend on its
    /// GameAssembly target, and embeds the GameAssembly.dylib that this target produces.
    /// </summary>
    static PBXProject AppendIl2CppConfigurationToXcodeProject(PBXProject proj, string safeProductName, PBXProject il2cppPBXProject )
    {
        var target = proj.TargetGuidByName(safeProductName);
        var il2cppTarget = il2cppPBXProject.TargetGuidByName("GameAssembly");
        proj.AddExternalProjectDependency(@"GameAssembly.xcodeproj", @"GameAssembly.xcodeproj", PBXSourceTree.Source);
        proj.AddTargetDependency(target, il2cppTarget, "GameAssembly" );
        proj.AddExternalLibraryToEmbedFrameworks(target, @"GameAssembly.dylib",
            il2cppPBXProject.GetTargetProductFileRef(il2cppTarget),
            "GameAssembly.xcodeproj", "GameAssembly");

        return proj;
    }
}
