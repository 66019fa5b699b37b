namespace TorleNix {

    internal static class BuildInfo {
        internal const string TrayVersion = "1.12.7";
    }

    /// <summary>
    /// Stopping and Starting are transitional states between Stopped and Running.
    /// </summary>
    internal enum ServerState {
        Stopped,
        Starting,
        Running,
        Stopping,
        Error
    }
}
