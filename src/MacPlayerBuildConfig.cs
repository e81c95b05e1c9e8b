/*
 * Settings for one Xcode player build, filled from JSON by System.Text.Json, which matches
 * property names exactly.
 */
using System.Text.Json.Serialization;

public class MacPlayerBuildConfig
{
    /// <summary>
    /// Lets RunConfig be written as "Debug" or "Release" in the JSON instead of as a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum XcodeBuildConfig { Debug, Release }

    public string ProductName { get; set; }
    public string ApplicationIdentifier { get; set; }
    public string Architecture { get; set; }
    public bool IsServer { get; set; }
    /// <summary>
    /// Empty by default, so an omitted Plugins key still enumerates; Il2CppSourceFiles has no
    /// default and stays null when omitted.
    /// </summary>
    public string[] Plugins { get; set; } = [];
    public string RuntimeVersion { get; set; }
    public string TargetOSVersion { get; set; }
    public bool UseIl2cpp { get; set; }
    public string[] Il2CppSourceFiles { get; set; }
    public string Il2CppBuildScript { get; set; }
    public XcodeBuildConfig RunConfig { get; set; }
    public string OutputDirectory { get; set; }
}
