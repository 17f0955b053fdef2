using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ObdaTo;

namespace SeltaDex.Tests
{
    /// <summary>
    /// Starts the LCA service stand-in on a free loopback port and points the app.config beside
    /// ObdaTo.dll at it; puts the file back at the end.
    /// </summary>
    public sealed class LcaServiceFixture : IDisposable
    {
        private readonly Process process;
        private readonly string appConfig = Path.Combine(Path.GetDirectoryName(typeof(HttpTask).Assembly.Location), "app.config");
        private readonly string original;

        public LcaServiceFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var exe = Path.Combine(Path.GetDirectoryName(appConfig), "LcaService.exe");
            this.process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            this.process.StandardOutput.ReadLine();
            this.original = File.ReadAllText(this.appConfig);
            File.WriteAllText(this.appConfig, Regex.Replace(this.original, @"https://www\.lcapartner\.example|http://127\.0\.0\.1:\d+", "http://127.0.0.1:" + port));
        }

        public void Dispose()
        {
            File.WriteAllText(this.appConfig, this.original);
            this.process.Kill();
        }

        /// <summary>Signs in as the add-in does and keeps the user in the settings.</summary>
        internal static User SignIn(string name, string password)
        {
            var user = HttpTask.Login(name, password);
            user.Save();
            return user;
        }
    }
}
