using System.Runtime.InteropServices;

namespace Updater;

public static class Platform
{
    public static bool IsMacOS() => OperatingSystem.IsMacOS();

    /// <summary>The suffix of the bundled tool's file name for this processor.</summary>
    public static string ArchitectureSuffix() => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "amd64";
}
