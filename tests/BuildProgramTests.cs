/*
 * Runs the whole program through Program.Main and checks the Xcode files it writes. Each test
 * merges its overrides into default settings for a product named Game. A fresh temp folder holds
 * both the settings file and the output. The tests then search the quote-stripped project and
 * scheme text for expected entries, or check the exit code and console text when a setting must be
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

public class BuildProgramTests
{
    /// <summary>
    /// These paths follow from ProductName "Game": the program writes
    /// Game.xcodeproj/project.pbxproj and a scheme named after the product.
    /// </summary>
    const string Project = "Game.xcodeproj/project.pbxproj", Scheme = "Game.xcodeproj/xcshareddata/xcschemes/Game.xcscheme";

    // Runs the program on settings written to a new temp folder, also the output; files are read without quotes.
    static (int Code, Func<string, string> Read, string Output) Run(params (string Key, object Value)[] overrides)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settings = new Dictionary<string, object> { ["ProductName"] = "Game", ["ApplicationIdentifier"] = "com.test.game", ["Architecture"] = "arm64",
            ["RuntimeVersion"] = "6.0", ["TargetOSVersion"] = "12.0", ["RunConfig"] = "Debug", ["OutputDirectory"] = dir };
        // Overrides replace defaults by key, so ("RunConfig", "Release") turns the Debug default
        // into Release.
        foreach (var (key, value) in overrides)
            settings[key] = value;
        var path = Path.Combine(dir, "settings.json");
        File.WriteAllText(path, JsonSerializer.Serialize(settings));
        var output = new StringWriter();
        // Redirects console output for the process, capturing each path the program prints after
        // writing a file, along with any error text.
        Console.SetOut(output);
        var code = Program.Main(new[] { AppContext.BaseDirectory, path });
        // Quotes are stripped so that an expected entry such as "VALID_ARCHS = arm64" matches
        // whether or not the property-list writer quoted the value.
        return (code, file => File.ReadAllText(Path.Combine(dir, file)).Replace("\"", ""), output.ToString());
    }

    static void Has(string text, params string[] parts)
    {
        foreach (var part in parts)
            Assert.Contains(part, text);
    }

    [Fact]
    public void MonoDebugBuildWritesProjectAndScheme()
    {
        // One relative and one absolute plugin are given; the absolute /abs/B.bundle is expected
        // to appear as Game/Plugins/B.bundle.
        var (code, read, _) = Run(("Plugins", new[] { "Plugins/A.bundle", "/abs/B.bundle" }));
        Assert.Equal(0, code);
        Has(read(Project), "VALID_ARCHS = arm64", "PRODUCT_BUNDLE_IDENTIFIER = com.test.game", "name = CopyPlugIns",
            "path = Game/Plugins/B.bundle", "path = Game/Frameworks/libmono-native.dylib",
            "dstPath = Contents", "path = Game/MonoBleedingEdge");
        var scheme = read(Scheme);
        Has(scheme, "buildConfiguration=Debug", "enableGPUFrameCaptureMode=1", "ReferencedContainer=container:Game.xcodeproj");
        // The scheme must carry no GPU validation attribute at all.
        Assert.DoesNotContain("enableGPUValidationMode", scheme);
    }

    [Fact]
    public void Il2CppReleaseBuildWritesGameAssemblyProject()
    {
        // A Release run configuration is expected to show up as ReleaseForRunning in the scheme.
        var (code, read, _) = Run(("UseIl2cpp", true), ("RunConfig", "Release"),
            ("Il2CppSourceFiles", new[] { "Il2Cpp/Bulk.cpp" }), ("Il2CppBuildScript", "sh build.sh"));
        Assert.Equal(0, code);
        Has(read("GameAssembly.xcodeproj/project.pbxproj"), "path = Il2Cpp/Bulk.cpp", "shellScript = sh build.sh");
        var project = read(Project);
        Has(project, "UNITY_SCRIPTING_IL2CPP = 1", "isa = PBXTargetDependency", "path = GameAssembly.dylib", "name = Embed Frameworks");
        Assert.DoesNotContain("libmono", project);
        Has(read(Scheme), "buildConfiguration=ReleaseForRunning");
    }

    [Fact]
    public void UnsupportedArchitectureFails()
    {
        // An unknown architecture must end with exit code 1 and the exception text on the captured
        // console output.
        var (code, _, output) = Run(("Architecture", "ppc"));
        Assert.Equal(1, code);
        Has(output, "System.NotSupportedException: Unsupported Xcode architecture ppc");
    }

    [Fact]
    public void ServerBuildKeepsMonoLibrariesUnderProductAndSkipsEmptyPluginPhase()
    {
        // No Plugins key is given, so Plugins stays empty; the project is expected to have no
        // CopyPlugIns phase and to keep Mono libraries directly under Game/.
        var (code, read, _) = Run(("IsServer", true));
        Assert.Equal(0, code);
        var project = read(Project);
        Has(project, "path = Game/libmonobdwgc-2.0.dylib");
        Assert.DoesNotContain("Frameworks/", project);
        Assert.DoesNotContain("CopyPlugIns", project);
        Assert.DoesNotContain("Contents", project);
    }

    [Fact]
    public void AbsoluteIl2CppSourceIsRejected()
    {
        var (code, _, output) = Run(("UseIl2cpp", true), ("Il2CppSourceFiles", new[] { "/src/Bulk.cpp" }));
        Assert.Equal(1, code);
        Has(output, "System.ArgumentException: Source file paths should be expressed in a project relative way '/src/Bulk.cpp'");
    }
}
