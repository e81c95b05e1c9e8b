// Stand-in for the build system's namespaces that PlayerBuildProgram.cs imports; nothing in them is called.
namespace Bee.Core { }
namespace Bee.TundraBackend { }
namespace Bee.NativeProgramSupport { }
namespace Bee.Toolchain.Xcode { }
