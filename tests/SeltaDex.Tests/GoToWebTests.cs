/*
 * Checks that the web-site command, loaded from the panel DLL, starts the program that openweb_url
 * names in the app.config beside the assembly holding HttpTask. It points that key at a shell
 * script that only creates a marker file, and waits for the file to appear.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.UI;
using ObdaTo;
using Xunit;

namespace SeltaDex.Tests
{
    public class GoToWebTests
    {
        [Fact]
        public void GoToWeb_StartsTheAddressConfiguredAsOpenwebUrl()
        {
            var folder = Path.GetDirectoryName(typeof(HttpTask).Assembly.Location);
            var appConfig = Path.Combine(folder, "app.config");
            var original = File.ReadAllText(appConfig);
            var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ran");
            var browser = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sh");
            File.WriteAllText(browser, "#!/bin/sh\ntouch '" + marker + "'\n");
            // Without execute permission the script could not be started directly.
            Process.Start("chmod", "+x " + browser).WaitForExit();
            // The unchanged text is kept in original, so finally can write it back for the other
            // tests that read this file.
            File.WriteAllText(appConfig, Regex.Replace(original, "key=\"openweb_url\" value=\"[^\"]*\"", "key=\"openweb_url\" value=\"" + browser + "\""));
            try
            {
                // As Revit runs the button: the class named by addPanel's PushButtonData, from the DLL it names.
                var command = (IExternalCommand)Assembly.LoadFrom(Path.Combine(folder, "MaterialExportAddinPanel.dll")).CreateInstance("ObdaTo.SeltaDexWebsite");
                string message = null;

                Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(new Model().Doc), ref message, new ElementSet()));

                // The script runs in its own process after Execute returns, so the test waits up
                // to 100 × 100 ms, 10 seconds, for the marker.
                for (int i = 0; i < 100 && !File.Exists(marker); i++)
                {
                    Thread.Sleep(100);
                }

                Assert.True(File.Exists(marker));
            }
            finally
            {
                File.WriteAllText(appConfig, original);
                File.Delete(marker);
                File.Delete(browser);
            }
        }
    }
}
