/*
 * Holds the tray version string that Program.AppVersion reports.
 */
namespace TorleNix {

    internal static class BuildInfo {
        internal const string TrayVersion = "1.12.7";
    }
}
