/*
 * At Revit startup, checks an XML update feed, installs newer builds per Revit version, then loads
 * the installed plug-in DLL for the running version and hands the OnStartup and OnShutdown calls
 * to its App class via reflection. OnStartup must run first: it fills the static paths,
 * RevitVersion and AppBuild, and makes the temp copy that LoadAssembly later loads for both calls.
 * Loading that copy rather than the installed file keeps the installed DLL free to be replaced by
 * a later update.
 */
using System;
using Autodesk.Revit.UI;
using System.Xml;
using System.IO.Compression;
using System.Reflection;
using System.Net;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace AlriRio
{
    class App : IExternalApplication
    {

        /// <summary>
        /// Installed plug-in DLL path for the running Revit version, set in OnStartup.
        /// </summary>
        private string _fullPath = "";
        /// <summary>
        /// Per-session copy of the installed DLL; the assembly is loaded from here.
        /// </summary>
        private string _fullTempPath = "";
        private string dllName = "NorreviaFamilyCreator";
        private static string _dllLocation = @"C:\ProgramData\Autodesk\ApplicationPlugins\NorreviaForRevit";
        /// <summary>
        /// Root shared by every Revit version in the feed; unlike _dllLocation it never gets a
        /// version appended.
        /// </summary>
        private static string _revitLocation = @"C:\ProgramData\Autodesk\ApplicationPlugins\NorreviaForRevit";
        private static string _addinLocation = @"C:\ProgramData\Autodesk\Revit\Addins";
        private static string RevitVersion = "";
        public static string AppBuild = "";
        public static string RegKey = "";

        /// <summary>
        /// Feed address, overridable through the environment variable.
        /// </summary>
        public static String CheckUpdate = Environment.GetEnvironmentVariable("NORREVIA_UPDATE_URL") ?? "https://updates.example/public/software/revit/update.xml";
        public Result OnStartup(UIControlledApplication a)
        {
            try
            {
                // With VersionNumber "2024", the DLL is expected under the plug-in root in a
                // "2024" subfolder.
                _dllLocation = Path.Combine(_dllLocation, a.ControlledApplication.VersionNumber);
                _fullPath = Path.Combine(_dllLocation, dllName + ".dll");
                RevitVersion = a.ControlledApplication.VersionNumber;
                string temp = Path.Combine(Path.GetTempPath(), dllName);
                // A GUID suffix gives each session its own file, so a copy still held by another
                // Revit process never blocks this one.
                string tempDll = dllName + Guid.NewGuid().ToString() + ".dll";
                _fullTempPath = Path.Combine(temp, tempDll);
                if (!Directory.Exists(_dllLocation))
                {
                    Directory.CreateDirectory(_dllLocation);
                }
                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }
                // Runs before the version read so AppBuild reports any build just installed.
                DownloadUpdate();
                AppBuild = AssemblyName.GetAssemblyName(_fullPath).Version.ToString(3);
            }
            catch
            {

            }
            // Outside the try, so a missing installed DLL makes startup throw here.
            File.Copy(_fullPath, _fullTempPath);

            LoadAssembly(a, "OnStartup");
            return Result.Succeeded;
        }
        public Result OnShutdown(UIControlledApplication a)
        {
            try
            {
                LoadAssembly(a, "OnShutdown");
            }
            catch
            {

            }
            return Result.Succeeded;
        }
        /// <summary>
        /// Creates a fresh instance of the loaded App type on each call, so the shutdown call does
        /// not reach the instance used at startup; only static state carries over.
        /// </summary>
        private void LoadAssembly(UIControlledApplication a, string method)
        {
            var dll = Assembly.LoadFrom(
                    _fullTempPath);
            Type classType = dll.GetType(
                          "NorreviaFamilyCreator.App");
            MethodInfo m = classType.GetMethod(method);
            object application = Activator.CreateInstance(
                        classType);
            m.Invoke(application, new object[] { a });
        }

        /// <summary>
        /// Fetches the feed as a list of AppVersion entries and, for each Revit version listed,
        /// downloads the package when no DLL is installed or the installed one is older. Each entry
        /// has its own try, so one bad entry does not stop the rest.
        /// </summary>
        private void DownloadUpdate()
        {
            try
            {
                using (WebClientEx webClient = new WebClientEx())
                {
                    // Five seconds per request, applied to the feed and to every zip.
                    webClient.Timeout = 5000;
                    string res = webClient.DownloadString(new Uri(CheckUpdate));
                    XmlSerializer serializer = new XmlSerializer(typeof(List<AppVersion>));
                    XmlReader reader = XmlReader.Create(new StringReader(res));
                    List<AppVersion> appVer = serializer.Deserialize(reader) as List<AppVersion>;
                    foreach (AppVersion v in appVer)
                    {

                        try
                        {
                            string version = v.RevitVersion.ToString();
                            string destDll = Path.Combine(_revitLocation, version, "NorreviaFamilyCreator.dll");
                            if (File.Exists(destDll))
                            {
                                Version verDest = AssemblyName.GetAssemblyName(destDll).Version;
                                // Parsing a malformed version string throws, which skips only this
                                // entry.
                                Version verSource = new Version(v.ApplicationVersion);
                                if (verDest < verSource)
                                {
                                    DownloadZip(webClient, v.DownloadUpdateUrl, version);
                                }
                            }
                            else
                            {
                                DownloadZip(webClient, v.DownloadUpdateUrl, version);
                            }
                        }
                        catch (Exception e)
                        {

                        }
                    }

                }
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Downloads one package to the temp folder and unpacks it, sending .addin files to the
        /// add-in folder and every other file to the plug-in folder for that version. Subfolders
        /// are flattened, so two files with the same name end as one. Temp files are removed
        /// afterwards.
        /// </summary>
        private void DownloadZip(WebClientEx webClient, string url, string revitVersion)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "NorreviaTemp");
            string temp = tempPath;
            Directory.CreateDirectory(temp);
            temp = Path.Combine(temp, "Norrevia" + revitVersion + ".zip");
            if (File.Exists(temp))
            {
                try
                {
                    File.Delete(temp);
                }
                catch (Exception e)
                {
                    // If the old zip cannot be deleted, a unique name avoids reusing it.
                    temp = Path.Combine(tempPath, "Norrevia" + revitVersion + Guid.NewGuid() + ".zip");
                }
            }
            webClient.DownloadFile(url, temp);
            // The zip unpacks into a sibling folder with the same name minus ".zip".
            string tempFolder = Path.Combine(Path.GetDirectoryName(temp), Path.GetFileNameWithoutExtension(temp));
            Directory.CreateDirectory(tempFolder);
            ZipFile.ExtractToDirectory(temp, tempFolder);
            Directory.CreateDirectory(Path.Combine(_revitLocation, revitVersion));
            Directory.CreateDirectory(Path.Combine(_addinLocation, revitVersion));
            foreach (string file in Directory.GetFiles(tempFolder, "*", SearchOption.AllDirectories))
            {
                if (file.EndsWith(".addin"))
                {
                    try
                    {
                        File.Copy(file, Path.Combine(_addinLocation, revitVersion, new FileInfo(file).Name), true);
                    }
                    catch (Exception e)
                    {

                    }
                }
                else
                {
                    try
                    {
                        File.Copy(file, Path.Combine(_revitLocation, revitVersion, new FileInfo(file).Name), true);
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
            try
            {
                File.Delete(temp);
            }
            catch (Exception e) { }
            try
            {
                // Removing the whole temp root also clears the extracted folder.
                Directory.Delete(tempPath, true);
            }
            catch (Exception e) { }
        }


        /// <summary>
        /// WebClient whose requests take the Timeout set on the client, in milliseconds.
        /// </summary>
        public class WebClientEx : WebClient
        {
            public int Timeout { get; set; }

            protected override WebRequest GetWebRequest(Uri address)
            {
                // These ServicePointManager settings are process-wide, so they also apply to other
                // HTTP traffic inside Revit.
                ServicePointManager.UseNagleAlgorithm = false;
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)base.GetWebRequest(address);
                request.AllowAutoRedirect = true;
                // Sends the Windows user's credentials, for servers or proxies that ask for them.
                request.Credentials = CredentialCache.DefaultCredentials;
                request.UnsafeAuthenticatedConnectionSharing = true;
                request.KeepAlive = false;
                request.Timeout = Timeout;

                return request;
            }
        }
    }
}
