/*
 * Checks connectivity in two ways. One is a quick query of the Windows wininet connected state.
 * The other sends a real HTTP request to an address taken from configuration, and it succeeds only
 * if a response arrives within ten seconds.
 */
using System.Runtime.InteropServices;

namespace ObdaTo
{
    /// <summary>
    /// Tests internet connectivity
    /// </summary>
    static class InternetConnection
    {
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);

        /// <summary>
        /// Internet Test
        /// </summary>
        public static bool ConnectMain()
        {
            int lpdwFlags = 0;

            // The flags output is discarded; only the boolean result of the native call is
            // returned.
            return InternetGetConnectedState(out lpdwFlags, 0);
        }

        /// <summary>
        /// CheckForInternetConnection - Checks if internet connection is present and website is working
        /// </summary>
        public static bool CheckForInternetConnection(string url)
        {
            System.Net.WebResponse response = null;
            try
            {
                // The argument is passed to readConfig.getConfigByKey, and whatever that returns
                // is used as the request address.
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(readConfig.getConfigByKey(url));
                request.KeepAlive = false;
                request.Timeout = 10000;
                // GetResponse throws on a timeout and on error status codes such as 404, so those
                // cases reach the catch and return false.
                response = (System.Net.HttpWebResponse)request.GetResponse();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (response != null) response.Dispose();
            }
        }


    }
}
