// Stand-in for the editor's Xcode project API, which no registry serves: only the members this
// program calls. Projects are edited as ASCII property lists with plist-cil, schemes as XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode
{
    public enum PBXSourceTree { Source }

    public class PBXProject
    {
        NSDictionary m_Root;
        string m_MainTargetName;

        NSDictionary Objects => (NSDictionary)m_Root["objects"];
        string Root => m_Root["rootObject"].ToString();
        internal NSDictionary O(string id) => (NSDictionary)Objects[id];
        internal NSArray A(string id, string key) => (NSArray)O(id)[key];
        internal IEnumerable<string> Ids(string id, string key) => A(id, key).Select(o => o.ToString());
        internal string Get(string id, string key) => O(id).ObjectForKey(key)?.ToString();
        internal string Find(string key, string value) => Objects.Keys.First(id => Get(id, key) == value);

        // Adds an object from its key/value pairs, nulls left out; returns its new id.
        internal string Add(params object[] pairs)
        {
            var obj = new NSDictionary();
            for (var i = 0; i < pairs.Length; i += 2)
                if (pairs[i + 1] != null)
                    obj.Add((string)pairs[i], pairs[i + 1]);
            string id;
            do id = Guid.NewGuid().ToString("N")[..24].ToUpperInvariant();
            while (Objects.ContainsKey(id));
            Objects.Add(id, obj);
            return id;
        }
        internal string AddTo(string owner, string key, params object[] pairs)
        {
            var id = Add(pairs);
            A(owner, key).Add(id);
            return id;
        }

        public void ReadFromString(string text) => m_Root = (NSDictionary)PropertyListParser.Parse(Encoding.UTF8.GetBytes(text));
        public string WriteToString() => "// !$*UTF8*$!\n" + m_Root.ToASCIIPropertyList();

        protected void SetUnityMainTargetName(string name) => m_MainTargetName = name;
        public string GetUnityMainTargetGuid() => TargetGuidByName(m_MainTargetName);
        public string TargetGuidByName(string name) => Ids(Root, "targets").First(t => Get(t, "name") == name);

        IEnumerable<string> Configs(string owner) => Ids(Get(owner, "buildConfigurationList"), "buildConfigurations");
        public void SetBuildProperty(string target, string name, string value)
        {
            foreach (var config in Configs(target))
                SetBuildPropertyForConfig(config, name, value);
        }
        public IEnumerable<string> BuildConfigNames() => Configs(Root).Select(c => Get(c, "name"));
        public string BuildConfigByName(string target, string name) => Configs(target).First(c => Get(c, "name") == name);
        public void SetBuildPropertyForConfig(string config, string name, string value) =>
            ((NSDictionary)O(config)["buildSettings"])[name] = new NSString(value);

        string AddFileReference(string path, string type) =>
            AddTo(Get(Root, "mainGroup"), "children", "isa", "PBXFileReference", "lastKnownFileType", type, "path", path, "sourceTree", "SOURCE_ROOT");
        /// <summary>
        /// projectPath is ignored here, and every file goes straight into the main group relative
        /// to SOURCE_ROOT, unlike Unity's PBXProject, which places the file at projectPath;
        /// AddFolderReference behaves the same.
        /// </summary>
        public string AddFile(string path, string projectPath, PBXSourceTree tree) => AddFileReference(path, null);
        public string AddFolderReference(string path, string projectPath, PBXSourceTree tree) => AddFileReference(path, "folder");

        string AddBuildPhase(string target, string isa, string name, params object[] pairs) => AddTo(target, "buildPhases", new object[] { "isa", isa,
            "name", name, "buildActionMask", "2147483647", "files", new object[0], "runOnlyForDeploymentPostprocessing", "0" }.Concat(pairs).ToArray());
        public string AddCopyFilesBuildPhase(string target, string name, string dstPath, string dstSubfolderSpec) =>
            AddBuildPhase(target, "PBXCopyFilesBuildPhase", name, "dstPath", dstPath, "dstSubfolderSpec", dstSubfolderSpec);
        public string AddShellScriptBuildPhase(string target, string name, string shellPath, string shellScript) =>
            AddBuildPhase(target, "PBXShellScriptBuildPhase", name, "shellPath", shellPath, "shellScript", shellScript);
        public string AddFileToBuildSection(string target, string phase, string file) => AddTo(phase, "files", "isa", "PBXBuildFile", "fileRef", file);

        public string GetTargetProductFileRef(string target) => Get(target, "productReference");

        /// <summary>
        /// projectPath is ignored here, as in AddFile, unlike Unity, which places the reference at
        /// that project path.
        /// </summary>
        public void AddExternalProjectDependency(string path, string projectPath, PBXSourceTree tree)
        {
            var projectRef = AddFileReference(path, "wrapper.pb-project");
            var group = Add("isa", "PBXGroup", "children", new object[0], "name", "Products", "sourceTree", "<group>");
            O(Root).TryAdd("projectReferences", new NSArray());
            A(Root, "projectReferences").Add(new Dictionary<string, object> { ["ProductGroup"] = group, ["ProjectRef"] = projectRef });
        }
        internal string ProductGroupOf(string projectRef) =>
            A(Root, "projectReferences").Cast<NSDictionary>().First(r => r["ProjectRef"].ToString() == projectRef)["ProductGroup"].ToString();

        public void AddTargetDependency(string target, string remoteTargetGuid, string remoteInfo) => AddTo(target, "dependencies",
            "isa", "PBXTargetDependency", "name", remoteInfo, "targetProxy", Add("isa", "PBXContainerItemProxy",
            "containerPortal", Find("path", remoteInfo + ".xcodeproj"), "proxyType", "1", "remoteGlobalIDString", remoteTargetGuid, "remoteInfo", remoteInfo));
    }

    public class XcScheme
    {
        public enum MetalValidation { Enabled }
        public enum FrameCaptureMode { Metal }

        XDocument m_Doc;
        XElement Launch => m_Doc.Root.Element("LaunchAction");

        public void ReadFromString(string text) => m_Doc = XDocument.Parse(text);
        public string WriteToString() => m_Doc.Declaration + "\n" + m_Doc;
        public void SetBuildConfiguration(string name) => Launch.SetAttributeValue("buildConfiguration", name);
        // Xcode writes enableGPUValidationMode="1" only to turn API validation off.
        public void SetMetalValidationOnRun(MetalValidation mode) => Launch.SetAttributeValue("enableGPUValidationMode", null);
        public void SetFrameCaptureModeOnRun(FrameCaptureMode mode) => Launch.SetAttributeValue("enableGPUFrameCaptureMode", "1");
        public void DisablePerformanceAntipatternChecker(bool disable) => Launch.SetAttributeValue("disablePerformanceAntipatternChecker", disable ? "YES" : null);
        public void UpdateXcodeProjectName(string xcodeproj)
        {
            foreach (var reference in m_Doc.Descendants("BuildableReference"))
                reference.SetAttributeValue("ReferencedContainer", "container:" + xcodeproj);
        }
    }
}

namespace UnityEditor.iOS.Xcode.Extensions
{
    public static class PBXProjectExtensions
    {
        public static void AddFileToEmbedFrameworks(this PBXProject proj, string target, string file, string phase)
        {
            phase ??= proj.Ids(target, "buildPhases").FirstOrDefault(p => proj.Get(p, "name") == "Embed Frameworks")
                ?? proj.AddCopyFilesBuildPhase(target, "Embed Frameworks", "", "10");
            proj.AddFileToBuildSection(target, phase, file);
            proj.SetCodeSignOnCopy(target, file, true);
        }

        public static void SetCodeSignOnCopy(this PBXProject proj, string target, string file, bool codeSign)
        {
            var buildFile = proj.O(proj.Find("fileRef", file));
            buildFile.Remove("settings");
            if (codeSign)
                buildFile.Add("settings", new Dictionary<string, object> { ["ATTRIBUTES"] = new[] { "CodeSignOnCopy", "RemoveHeadersOnCopy" } });
        }

        public static void AddExternalLibraryToEmbedFrameworks(this PBXProject proj, string target, string fileName,
            string remoteFileGuid, string projectPath, string remoteInfo)
        {
            var projectRef = proj.Find("path", projectPath);
            var proxy = proj.Add("isa", "PBXContainerItemProxy", "containerPortal", projectRef,
                "proxyType", "2", "remoteGlobalIDString", remoteFileGuid, "remoteInfo", remoteInfo);
            proj.AddFileToEmbedFrameworks(target, proj.AddTo(proj.ProductGroupOf(projectRef), "children", "isa", "PBXReferenceProxy",
                "fileType", "compiled.mach-o.dylib", "path", fileName, "remoteRef", proxy, "sourceTree", "BUILT_PRODUCTS_DIR"), null);
        }
    }
}
