using System;

namespace TorleNix {
    // An error whose message is shown to the user as it is.
    sealed class TrayException : Exception {
        public TrayException(string message) : base(message) {
        }
    }
}
