/*
 * Writes a StatusWeb configuration with one login option on into a temporary PUBLIC folder. It
 * then starts the site through its serve.sh script on a free loopback port and checks that the
 * home page shows exactly the login links that configuration allows. The two InlineData cases swap
 * which of the two options is on. Whatever the outcome, the server gets SIGTERM and the temp
 * folder is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StatusWebConfigurationLib;
using Xunit;

public class HomePageTests
{
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void HomePage_ShowsTheLoginLinksTheConfigurationAllows(bool allowEntraId, bool allowWindows)
    {
        // StatusWebConfig's folder is $PUBLIC\BravaDor\StatusWeb<major version>\; PUBLIC points at a temp folder.
        string lPublic = Path.Combine(Path.GetTempPath(), "swweb" + Guid.NewGuid().ToString("N"));
        // A major version of 0 gives a folder named "StatusWeb" with no number; 9 gives
        // "StatusWeb9".
        int lMajor = typeof(StatusWebConfiguration).Assembly.GetName().Version.Major;
        string lFolder = Path.Combine(lPublic, "BravaDor", "StatusWeb" + (lMajor == 0 ? "" : lMajor.ToString()));
        Directory.CreateDirectory(lFolder);
        var lConfig = StatusWebConfiguration.LoadOrCreateConfiguration(lFolder);
        lConfig.AllowEntraIdLogin = allowEntraId;
        lConfig.AllowWindowsLogin = allowWindows;
        lConfig.SaveConfiguration(lFolder);

        string lSite = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test's base directory, one folder at a time, until a folder holding
        // StatusWeb/serve.sh is found.
        while (!File.Exists(Path.Combine(lSite, "StatusWeb", "serve.sh")))
            lSite = Path.GetDirectoryName(lSite.TrimEnd('/'));
        var lListener = new TcpListener(IPAddress.Loopback, 0);
        lListener.Start();
        int lPort = ((IPEndPoint)lListener.LocalEndpoint).Port;
        lListener.Stop();

        var lStart = new ProcessStartInfo("bash", $"\"{Path.Combine(lSite, "StatusWeb", "serve.sh")}\" 127.0.0.1 {lPort}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Set only for the child process, so the site reads the configuration written above.
        lStart.EnvironmentVariables["PUBLIC"] = lPublic;
        Process lServer = Process.Start(lStart);
        // Both output streams are read asynchronously and thrown away, so a full pipe cannot stall
        // the server.
        lServer.OutputDataReceived += (s, e) => { };
        lServer.ErrorDataReceived += (s, e) => { };
        lServer.BeginOutputReadLine();
        lServer.BeginErrorReadLine();
        try
        {
            string lPage = null;
            // Up to 120 tries 500 ms apart, about a minute, while the server starts; a
            // WebException means it is not answering yet.
            for (int i = 0; i < 120 && lPage == null; i++)
            {
                try { lPage = new WebClient().DownloadString($"http://127.0.0.1:{lPort}/"); }
                catch (WebException) { Thread.Sleep(500); }
            }
            Assert.NotNull(lPage);
            Assert.Contains("you may start and stop jobs", lPage);
            Assert.Equal(allowEntraId, lPage.Contains("href=\"/Home/UseEntraIdClick\""));
            Assert.Equal(allowWindows, lPage.Contains("href=\"/Home/UseWindowsClick\""));
        }
        finally
        {
            // Sends SIGTERM, then waits at most 20 s for the server to exit before the folder is
            // removed.
            Process.Start("kill", "-TERM " + lServer.Id).WaitForExit();
            lServer.WaitForExit(20000);
            Directory.Delete(lPublic, true);
        }
    }
}
