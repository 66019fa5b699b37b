/*
 * Probes the local server's /health endpoint once over HTTP and records whether it answered 200 or
 * timed out; any other failure leaves both flags false.
 */
using System;
using System.Net;

namespace TorleNix {
    // One probe of the server's /health endpoint.
    sealed class HealthSnapshot {
        public bool Ok;
        public bool Timeout;

        public static HealthSnapshot Take(int port) {
            HealthSnapshot snapshot = new HealthSnapshot();
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                    "http://127.0.0.1:" + port + "/health");
                // Both limits are 1.5 s, shorter than the 2 s tick of TrayContext's timer.
                request.Timeout = 1500;
                request.ReadWriteTimeout = 1500;
                // No proxy is used, so the loopback request goes straight to the server.
                request.Proxy = null;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    snapshot.Ok = response.StatusCode == HttpStatusCode.OK;
                }
            } catch (WebException ex) {
                // A refused connection or an error status also lands here, and only
                // WebExceptionStatus.Timeout sets Timeout.
                snapshot.Timeout = ex.Status == WebExceptionStatus.Timeout;
            } catch (Exception) {
            }
            return snapshot;
        }
    }
}
