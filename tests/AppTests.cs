/*
 * Runs the AlriRio add-in end to end through the example host in a child process, using plug-in
 * builds made once from the stub and, in one test, a local server that offers a zip package. Each
 * test makes a scratch working folder, places plug-in DLLs in it with Install, then calls Host,
 * which passes the update URL in NORREVIA_UPDATE_URL and returns the host's console output. The
 * asserts check which plug-in build the host started and which Revit version folders were filled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UpdateServer;
using Xunit;

namespace AlriRio.Tests
{
    // Each run starts its own host process in a fresh folder: App keeps its folders in static fields.
    public class AppTests
    {
        private const string Plugins = @"C:\ProgramData\Autodesk\ApplicationPlugins\NorreviaForRevit";
        private const string Addins = @"C:\ProgramData\Autodesk\Revit\Addins";
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Built once per test process and shared by both tests: the plug-in stub is compiled as
        /// 1.0.0 and as 1.1.0, each into a subfolder named after its version.
        /// </summary>
        private static readonly Lazy<string> Builds = new Lazy<string>(() =>
        {
            string folder = NewFolder();
            foreach (string version in new[] { "1.0.0", "1.1.0" })
            {
                Run("dotnet", $"build \"{Path.Combine(Bin, "../../../../stubs/NorreviaFamilyCreator")}\" -p:Version={version} -o \"{Path.Combine(folder, version)}\"", folder, "");
            }
            return folder;
        });

        [Fact]
        public void StartsAndShutsDownInstalledPluginWhenServerDoesNotAnswer()
        {
            string work = NewFolder();
            Install(work, "2024", "1.0.0");

            // The port is free but nothing listens on it, so the update request gets no answer and
            // the test expects the installed 1.0.0 to start.
            string output = Host(work, $"http://127.0.0.1:{FreePort()}/update.xml");

            Assert.Contains("NorreviaFamilyCreator OnStartup: plug-in 1.0.0, Revit 2024", output);
            Assert.Contains("NorreviaFamilyCreator OnShutdown: plug-in 1.0.0, Revit 2024", output);
        }

        [Fact]
        public void UpdatesMissingAndOlderPluginsAndSkipsUnreadableEntries()
        {
            string work = NewFolder();
            Install(work, "2025", "1.0.0");
            Install(work, "2023", "1.0.0");
            Install(work, "2022", "1.1.0");
            Install(work, "2021", "1.1.0");
            string served = NewFolder();
            string package = NewFolder();
            File.Copy(Path.Combine(Builds.Value, "1.1.0", "NorreviaFamilyCreator.dll"), Path.Combine(package, "NorreviaFamilyCreator.dll"));
            File.Copy(Path.Combine(Bin, "AlriRio.addin"), Path.Combine(package, "AlriRio.addin"));
            ZipFile.CreateFromDirectory(package, Path.Combine(served, "package.zip"));
            string prefix = $"http://127.0.0.1:{FreePort()}/";
            var offers = new[] { ("2025", "abc"), ("2024", "1.1.0"), ("2023", "1.1.0"), ("2022", "1.1.0.0"), ("2021", "1.0.0") };
            File.WriteAllText(Path.Combine(served, "update.xml"), "<ArrayOfAppVersion>" + string.Concat(offers.Select(o =>
                $"<AppVersion><RevitVersion>{o.Item1}</RevitVersion><ApplicationVersion>{o.Item2}</ApplicationVersion><DownloadUpdateUrl>{prefix}package.zip</DownloadUpdateUrl></AppVersion>")) + "</ArrayOfAppVersion>");
            var server = new FileServer(served, prefix);

            string output;
            // The finally block stops the listener even when the exit-code assert in Run throws.
            try { output = Host(work, prefix + "update.xml"); }
            finally { server.Stop(); }

            // Seeing 1.1.0 here means the 2024 plug-in was installed before it was started.
            Assert.Contains("NorreviaFamilyCreator OnStartup: plug-in 1.1.0, Revit 2024", output);
            foreach (string revit in new[] { "2024", "2023" })
            {
                Assert.True(File.Exists(Path.Combine(work, Addins, revit, "AlriRio.addin")), revit);
                Assert.Equal("1.1.0", AssemblyName.GetAssemblyName(Path.Combine(work, Plugins, revit, "NorreviaFamilyCreator.dll")).Version.ToString(3));
            }
            foreach (string revit in new[] { "2025", "2022", "2021" })
            {
                // A missing Addins folder means nothing was written for that Revit version.
                Assert.False(Directory.Exists(Path.Combine(work, Addins, revit)), revit);
            }
        }

        private static string Host(string work, string updateUrl) => Run("mono", $"\"{Path.Combine(Bin, "example.exe")}\" 2024", work, updateUrl);

        private static void Install(string work, string revit, string version)
        {
            string folder = Directory.CreateDirectory(Path.Combine(work, Plugins, revit)).FullName;
            File.Copy(Path.Combine(Builds.Value, version, "NorreviaFamilyCreator.dll"), Path.Combine(folder, "NorreviaFamilyCreator.dll"));
        }

        private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, and the listener is released at once
            // so a test can use that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Run(string program, string arguments, string folder, string updateUrl)
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["NORREVIA_UPDATE_URL"] = updateUrl;
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }
    }
}
