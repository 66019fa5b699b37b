/*
 * Declares an internal enum of five named server states.
 */
namespace TorleNix {

    internal enum ServerState {
        /// <summary>
        /// Stopped has value 0, so uninitialized fields default to it.
        /// </summary>
        Stopped,
        Starting,
        Running,
        Stopping,
        Error
    }
}
