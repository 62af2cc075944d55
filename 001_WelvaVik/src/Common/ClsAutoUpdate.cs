/*
 * Handles update commands that arrive as UDP text of the form
 * Command=Name:Data=(key=value||key=value). ProcessNewUDPconnection parses the command name and
 * hands the whole text to a handler. Each handler reads its pairs through GetKeyValuePairs, calls
 * the update web service through an HttpClient from CreateClient, and writes files, installers or
 * an HTML history page to disk. Progress and results go back to a local companion app on the
 * loopback address through SendCommand. The base URL parts and one lazily created UDP socket are
 * static and shared by every call. GetFilesForUpdate feeds both update paths: a null result means
 * the server gave no usable answer, and an empty list means nothing needs updating.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace Common
{
    /// <summary>
    /// Has only static members, so the URL parts and the socket are shared by every caller in the
    /// process.
    /// </summary>
    class ClsAutoUpdate
    {
        /// <summary>
        /// Null until the first SendCommand creates it. From then on that one socket sends every
        /// reply.
        /// </summary>
        public static Socket udpSender = null;
        /// <summary>
        /// Default host. SetURL may replace it from a config file, and the new value then holds for
        /// the rest of the process.
        /// </summary>
        static string updateSiteURL = "update.velradex.example";
        /// <summary>
        /// Default scheme. SetURL may replace it in the same way as the host.
        /// </summary>
        static string updateProtocol = "https";
        /// <summary>
        /// Built on each read, so it always reflects the latest SetURL values. CreateClient uses it
        /// as the base address, and error notes quote it.
        /// </summary>
        public static string URL
        {
            get
            {
                return updateProtocol + "://" + updateSiteURL;
            }
        }

        /// <summary>
        /// Matched without regard to case against the text after "Command=". None marks text that
        /// didn't parse. Stop and None have no case in the dispatch switch, so they do nothing.
        /// </summary>
        public enum CommandTypes
        {
            ExecuteUpdates
            ,CheckForUpdates
            , GetVersionHistory
            , InstallUpdateService
            , Stop
            ,InstallMsi
            , DownloadAndInstallMsi
            ,DeleteRegKey
            ,None
        }
        /// <summary>
        /// Sent as its ToString text inside UpdateComplete messages, so renaming a member changes
        /// what the receiver sees.
        /// </summary>
        public enum UpdateStatus
        {
            success
            ,noupdates
            ,failed
            ,fullrequired
            ,NotContactable
        }
        /// <summary>
        /// Dispatches one received datagram. Replies never go back to remoteEP; they go to loopback
        /// at BuddyAppPort. For example, "Command=CheckForUpdates:Data=(Client=ABC)" is cut to
        /// "Command=CheckForUpdates" and then split on '=' to give "CheckForUpdates". Text with no
        /// ':', no '=' or an unknown name leaves ct at None, and the method returns silently.
        /// </summary>
        public static void ProcessNewUDPconnection(IPEndPoint remoteEP, string stringData, int BuddyAppPort, int ServiceAppPort)
        {
            ClsAutoUpdate.CommandTypes ct = ClsAutoUpdate.CommandTypes.None;
            try
            {
                // IndexOf returns -1 when there is no ':', and Substring then throws. The empty
                // catch below absorbs it.
                string commandstring = stringData.Substring(0, stringData.IndexOf(":"));
                // Enum.Parse also accepts numeric text, so "0" parses to ExecuteUpdates.
                ct = (ClsAutoUpdate.CommandTypes)Enum.Parse(typeof(ClsAutoUpdate.CommandTypes), commandstring.Split("=".ToCharArray())[1], true);
            }
            catch { }
            // An unparsed command gets no reply at all.
            if (ct == CommandTypes.None)
                return;
            switch (ct)
            {
                case ClsAutoUpdate.CommandTypes.ExecuteUpdates:
                    ExecuteUpdates(stringData, new IPEndPoint(IPAddress.Loopback, BuddyAppPort));
                    break;
                case ClsAutoUpdate.CommandTypes.CheckForUpdates:
                    CheckForUpdates(stringData, new IPEndPoint(IPAddress.Loopback, BuddyAppPort));
                    break;
                case ClsAutoUpdate.CommandTypes.GetVersionHistory:
                    GetVersionHistory(stringData, new IPEndPoint(IPAddress.Loopback, BuddyAppPort));
                    break;
                // InstallUpdateService and InstallMsi run the same installer code. With
                // WaitForExit false, msiexec is started and the method returns without any
                // progress or result notes.
                case ClsAutoUpdate.CommandTypes.InstallUpdateService:
                    InstallMsi(stringData, false, new IPEndPoint(IPAddress.Loopback, BuddyAppPort));
                    break;
                case ClsAutoUpdate.CommandTypes.InstallMsi:
                    InstallMsi(stringData, true, new IPEndPoint(IPAddress.Loopback, BuddyAppPort));
                    break;
                // DownloadAndInstallMsi is async void. The call returns at its first incomplete
                // await, the download continues afterwards, and this switch doesn't wait for it.
                case ClsAutoUpdate.CommandTypes.DownloadAndInstallMsi:
                    DownloadAndInstallMsi(stringData, true, new IPEndPoint(IPAddress.Loopback, BuddyAppPort), new IPEndPoint(IPAddress.Loopback, ServiceAppPort));
                    break;
                case ClsAutoUpdate.CommandTypes.DeleteRegKey:
                    DeleteRegKey(stringData);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs a full update. It reads the options, may show a popup and delay, gets the list of
        /// stale files and downloads each one as "Client/Id". It writes each file, logs it, and
        /// sends UpdateComplete with the status, the key version, the last file path and any error.
        /// Last, it stamps the check time in the registry.
        /// </summary>
        public static void ExecuteUpdates(string stringData, IPEndPoint BuddyEndPoint)
        {
            //Get the key value pairs
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            //Extract the data
            string clientTag = "";
            string RootRegKey = "";
            bool showUpdateBalloon = false;
            bool DelayUpdate = false;
            foreach (string s in KeyValuePairs)
            {
                // Splits on every '=', so a value that itself contains '=' keeps only the text
                // before it. Convert.ToBoolean accepts "true" or "false" in any case; other text
                // throws, and that is not caught here.
                string[] pairs = s.Split("=".ToCharArray());
                switch (pairs[0])
                {
                    case "DelayUpdate":
                        DelayUpdate = Convert.ToBoolean(pairs[1]);
                        break;
                    case "ShowBalloon":
                        showUpdateBalloon = Convert.ToBoolean(pairs[1]);
                        break;
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "RootRegKey":
                        RootRegKey = pairs[1];
                        break;
                    default:
                        break;
                }
            }
            string strCommand = "";
            if (showUpdateBalloon)
            {
                //Send command to show the popup
                strCommand = string.Format("Command={0}:Data=(Client={1})", "ShowUpdatePopup", clientTag);
                SendCommand(strCommand, BuddyEndPoint);
            }

            if (DelayUpdate)
            {
                // Blocks this thread for five seconds after the popup request has been sent.
                System.Threading.Thread.Sleep(5000);
            }
            // Starts as failed. The loop raises it to success or fullrequired as files are
            // written.
            UpdateStatus updateStatus = UpdateStatus.failed;
            string updateToVersion = "";
            string errorMessage = "";
            // Holds the path of the last file handled, and that path is reported in
            // UpdateComplete.
            string filePath = "";
            // Null leads to NotContactable and an empty list leads to noupdates. Only a non-empty
            // list opens a client and downloads.
            List<ClsFile> files = GetFilesForUpdate(clientTag, RootRegKey);
            if (files != null)
            {
                string error;
                // The error text is not used. A null client makes the first GetAsync throw inside
                // the try below, and the outer catch then reports failed.
                HttpClient client = CreateClient(out error);
                if (files.Count() > 0)
                {
                    strCommand = string.Format("Command={0}:Data=(Client={1})", "UpdatingFiles", clientTag);
                    SendCommand(strCommand, BuddyEndPoint);
                    //Log folder under the common application data
                    string logFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + clientTag;
                    if (!Directory.Exists(logFolder))
                        Directory.CreateDirectory(logFolder);
                    // Appends to the log and creates the file if it is missing. Writes are
                    // buffered until Dispose below.
                    StreamWriter logWriter = File.AppendText(logFolder + "\\" + clientTag + "_updatelog.txt");
                    try
                    {
                    foreach (ClsFile sf in files)
                    {
                        // Resolved against the client's base address, so a base with no path gives
                        // host/ABC/12.
                        string urlParameters = clientTag + "/" + sf.Id.ToString();
                        // Blocks until the reply arrives. A non-success status skips this file
                        // silently and leaves updateStatus unchanged.
                        HttpResponseMessage response = client.GetAsync(urlParameters).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            // Get the string    
                            string json = response.Content.ReadAsStringAsync().Result;
                            filePath = sf.FullPath;
                            // The JSON is turned into XML so that XPath can be used. A missing
                            // node later gives null, and the outer catch turns that
                            // NullReferenceException into failed for the whole run, skipping the
                            // remaining files.
                            XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(json);
                            XmlNode dateNode = XmlDoc.SelectSingleNode("VelraDex/File/LastModifiedDate");
                            // Converted to UTC, the same basis GetFilesForUpdate uses for
                            // LastWriteTimeAvailable.
                            DateTime lastWriteTime = Convert.ToDateTime(dateNode.InnerText).ToUniversalTime();
                            // A full-install file is saved as Installer.msi in the log folder
                            // instead of at its own path. The fullrequired status it sets cannot
                            // be turned back into success by later files.
                            if (sf.RequiresFullInstall)
                            {
                                updateStatus = UpdateStatus.fullrequired;
                                filePath = logFolder + "\\Installer.msi";
                            }
                            //Get the file stream node
                            XmlNode fileStreamNode = XmlDoc.SelectSingleNode("VelraDex/File/FileStream");
                            string StreamData = fileStreamNode.InnerText;
                            // The whole file is decoded into memory before it is written.
                            byte[] byteFile = Convert.FromBase64String(StreamData);
                            try
                            {
                                // Creates the folder named by the reply's FullFilePath before the
                                // write, when the reply carries that node.
                                XmlNode filePathNode = XmlDoc.SelectSingleNode("VelraDex/File/FullFilePath");
                                if (filePathNode != null)
                                {
                                    string dirPath = Path.GetDirectoryName(filePathNode.InnerText);
                                    if (!Directory.Exists(dirPath))
                                        Directory.CreateDirectory(dirPath);
                                }
                                // Overwrites any existing file at filePath.
                                File.WriteAllBytes(filePath, byteFile);
                                if (!sf.RequiresFullInstall)
                                    File.SetLastWriteTime(sf.FullPath, lastWriteTime);
                                logWriter.WriteLine(string.Format("[{0}] - Replaced File with new version: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), filePath));
                                // For one client tag and file name, the available version is
                                // posted to a fixed web address, and any failure of that post is
                                // ignored. The ServicePointManager settings are process-wide and
                                // stay in force after this block.
                                if (clientTag == "VCY" && sf.FileName == "QuabeDexRV_2021.dll")
                                {
                                    try
                                    {
                                        WebClient webClient = new WebClient();
                                        ServicePointManager.Expect100Continue = true;
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                        NameValueCollection values = new NameValueCollection();
                                        string downloadUrl = "https://kb.quabedex.example/scripts/revit_download.php";
                                        values["field1"] = sf.VersionAvailable;
                                        webClient.UploadValues(downloadUrl, "POST", values);
                                        webClient.Dispose();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed write waits one second. If the file still reports
                                // NeedsUpdating, the error is kept and the break leaves the loop
                                // with failed, skipping the status lines below. Otherwise the loop
                                // moves on to the next file.
                                Thread.Sleep(1000);
                                if (sf.NeedsUpdating)
                                {
                                    errorMessage = ex.Message;
                                    updateStatus = UpdateStatus.failed;
                                    break;
                                }
                            }
                            // Example: an ordinary file A followed by a full-install file B gives
                            // success after A and fullrequired after B, and the status stays
                            // fullrequired.
                            if (!sf.RequiresFullInstall && updateStatus != UpdateStatus.fullrequired)
                                updateStatus = UpdateStatus.success;
                            // Only a file flagged as the key version sets the version reported to
                            // the companion app.
                            if (sf.IsKeyVersionFile)
                                updateToVersion = sf.VersionAvailable;
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        //A download that fails or a reply that can't be read fails the update, as a file that can't be written does.
                        errorMessage = ex.GetBaseException().Message;
                        updateStatus = UpdateStatus.failed;
                    }
                    // Reached whether the loop ended normally or through the catch, so the
                    // buffered log lines are flushed in both cases.
                    logWriter.Dispose();
                }
                else
                    updateStatus = UpdateStatus.noupdates;
                client.Dispose();
            }
            else
                updateStatus = UpdateStatus.NotContactable;

            // For example,
            // "Command=UpdateComplete:Data=(updateStatus=success||UpdateToVersion=2.1||FilePath=C:\x.dll||Error=||Client=ABC)".
            // A value containing "||" would be split apart when this text is parsed with
            // GetKeyValuePairs.
            strCommand = string.Format("Command={0}:Data=(updateStatus={1}||UpdateToVersion={2}||FilePath={3}||Error={4}||Client={5})", "UpdateComplete", updateStatus.ToString(), updateToVersion, filePath, errorMessage, clientTag);
            SendCommand(strCommand, BuddyEndPoint);
            if (RootRegKey != "")
            {
                // Any key path containing this fragment is replaced with a fixed key name before
                // the write.
                if (RootRegKey.Contains(@"Artisan\R200"))
                    RootRegKey = "CS Design";
                // Opens the 32-bit view of HKLM. CreateSubKey opens or creates the key for
                // writing. Any exception here is not caught, and it happens after UpdateComplete
                // has already been sent.
                RegistryKey basekey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                RegistryKey key = basekey.CreateSubKey(@"Software\" + RootRegKey);
                // Stored as day, short month name, year and 24-hour time, in the current culture.
                RegistryUtilities.SetRegistryValue(key, "LastCheckedForUpdate", DateTime.Now.ToString("dd MMM yyyy HH:mm:ss"));
            }
        }


        /// <summary>
        /// Checks for updates without downloading anything. A null list sends NotContactable, and a
        /// non-empty list sends ShowUpdatePopupPreLaunch. An empty list sends noupdates only when a
        /// balloon was requested; otherwise it sends nothing. Every path then stamps the registry
        /// in the same way as ExecuteUpdates.
        /// </summary>
        public static void CheckForUpdates(string stringData, IPEndPoint EndPoint)
        {
            //Get the key value pairs
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            //Extract the data
            string clientTag = "";
            string RootRegKey = "";
            bool showUpdateBalloon = false;
            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split("=".ToCharArray());
                switch (pairs[0])
                {
                    case "ShowBalloon":
                        showUpdateBalloon = Convert.ToBoolean(pairs[1]);
                        break;
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "RootRegKey":
                        RootRegKey = pairs[1];
                        break;
                    default:
                        break;
                }
            }

            if (showUpdateBalloon)
            {
                //Send command to show the popup
                string strCommand = string.Format("Command={0}:Data=(Client={1})", "ShowUpdatePopup", clientTag);
                SendCommand(strCommand, EndPoint);
            }

            // Get the string    
                List<ClsFile> files = GetFilesForUpdate(clientTag, RootRegKey);
                if (files == null)
                {
                    // The fields other than status and client are sent empty, so the receiver gets
                    // the same message shape as an update that failed to connect.
                    string strCommand = string.Format("Command={0}:Data=(updateStatus={1}||UpdateToVersion={2}||FilePath={3}||Error={4}||Client={5})", "UpdateComplete", UpdateStatus.NotContactable.ToString(), "", "", "", clientTag);
                    SendCommand(strCommand, EndPoint);
                }
                else if (files.Count > 0)
                {
                    // Only tells the companion app that updates exist. The download itself needs a
                    // later ExecuteUpdates command.
                    string strCommand = string.Format("Command={0}:Data=(Client={1})", "ShowUpdatePopupPreLaunch", clientTag);
                    SendCommand(strCommand, EndPoint);
                }
                else if (showUpdateBalloon)
                {
                    // Reached only with an empty list and a requested balloon. A balloon that was
                    // shown is closed off with noupdates.
                    string strCommand = string.Format("Command={0}:Data=(updateStatus={1}||UpdateToVersion={2}||FilePath={3}||Error={4}||Client={5})", "UpdateComplete", UpdateStatus.noupdates.ToString(), "", "", "", clientTag);
                    SendCommand(strCommand, EndPoint);
                }
            // Runs on every outcome, including NotContactable, so LastCheckedForUpdate records
            // attempts as well as successes.
            if (RootRegKey != "")
            {
                //RootRegKey
                if (RootRegKey.Contains(@"Artisan\R200"))
                    RootRegKey = "CS Design";
                RegistryKey basekey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                RegistryKey key = basekey.CreateSubKey(@"Software\" + RootRegKey);
                RegistryUtilities.SetRegistryValue(key, "LastCheckedForUpdate", DateTime.Now.ToString("dd MMM yyyy HH:mm:ss"));

            }
        }


        //Get Version History
        public static void GetVersionHistory(string stringData, IPEndPoint EndPoint)
        {
            //Get the key value pairs
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            //Extract the data
            string clientTag = "";
            string RootRegKey = "";
            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split("=".ToCharArray());
                switch (pairs[0])
                {
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "RootRegKey":
                        RootRegKey = pairs[1];
                        break;
                    default:
                        break;
                }
            }
            // Fetches VersionHistory/Client and renders it as an HTML page under common
            // application data. It sends ShowVersionHistory with FilePath set either to the page's
            // path or to an "ERROR:" text. This default page is written when the reply has no
            // VersionControl root.
            string strContent = "<html><body><h1>No version history exists</h1></body></html>";
            string ResultPath = "";
            //Get the config file
            string error;
            HttpClient client = CreateClient(out error);
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            string urlParameters = "VersionHistory/" + clientTag;
            HttpResponseMessage response;
            try { response = client.GetAsync(urlParameters).Result; }
            catch (AggregateException) { response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable); } //The server can't be reached: answered as an error below.

            if (response.IsSuccessStatusCode)
            {
                // Get the string    
                string json = response.Content.ReadAsStringAsync().Result;
                // A reply carrying the FailedURI marker ends the method with no reply to the
                // companion app.
                if (json.Contains("FailedURI"))
                {
                    return;
                }
                XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(json);
                XmlNode configNode = XmlDoc.SelectSingleNode(@"VersionControl");
                if (configNode != null)
                {
                    string strCSS = @"<style>body { font-family: arial; font-size: 12px; color: #2c2c2c; margin: 20px; }h1 { font-size: 18px; color: black; }h2 { font-size: 16px; color: black; margin: 30px 0px 5px 0px; }h3 { font-size: 14px; color: black; margin: 10px 0px 5px 0px; }p { font-size: 13px; }</style>";
                    // The Heading, Date, Version and PathFromCommonApplicationData attributes are
                    // read without null checks, so each must be present in the reply.
                    strContent = "<html><head>" + strCSS + "</head><body><h1>" + configNode.Attributes["Heading"].Value + "</h1>";

                    // Tags containing "autoupdate" or "viewer" in any case get no intro paragraph.
                    // The longer prefix is tested before the shorter one it begins with, because
                    // the shorter test would also match it.
                    if (!(clientTag.ToLower().Contains("autoupdate") || clientTag.ToLower().Contains("viewer")))
                    {
                        if (clientTag.StartsWith("ArtisanRV"))
                        {
                            strContent += @"<p>This product supports multiple Revit versions (2016, 2017, 2018, 2019, 2020).  The notation XX is used to represent the last two digits of those versions.  So, as an example, if you are running Artisan RV 2019, your installed Artisan RV version would be something like 19.3.40.0.</p>";
                        }
                        else if (clientTag.StartsWith("Artisan"))
                        {
                            strContent += @"<p>This product supports multiple AutoCAD versions (2016, 2017, 2018, 2019, 2020).  The notation XX is used to represent the last two digits of those versions.  So, as an example, if you are running Artisan 2017, your installed Artisan version would be something like 17.3.2.0.</p>";
                        }
                        else if (clientTag.StartsWith("GIA"))
                        {
                            strContent += @"<p>This product supports multiple AutoCAD versions (2016, 2017, 2018, 2019, 2020).  The versioning prefix used here is deliberately targeting 2018.  If you are running AutoCAD 2019 then the 19 can be substituted for 19 (similarly, the same applies to 2016-2018).</p>";
                        }
                        else if (clientTag.StartsWith("ANA"))
                        {
                            strContent += @"<p>This product supports multiple Revit versions.  The notation XX is used to represent the last two digits of those versions.  So, as an example, if you are running Revit 2020, your installed RV AddIn version would be something like 20.2.10.0.</p>";
                        }
                    }
                    // Each child of VersionControl is one version entry. Every child of its
                    // Features and Bugs nodes becomes one list item, and InnerText is inserted as
                    // it stands.
                    foreach (XmlNode versionNode in configNode.ChildNodes)
                    {
                        // Parsed with the current culture, converted to UTC, and then written out
                        // as a long date in the current culture.
                        DateTime theDate = System.Convert.ToDateTime(versionNode.Attributes["Date"].Value);
                        theDate = theDate.ToUniversalTime();
                        string strDateShort = theDate.ToLongDateString();
                        strContent = strContent + "<h2>Version: " + versionNode.Attributes["Version"].Value + " - Date: " + strDateShort + "</h2>";
                        XmlNode featuresNode = versionNode.SelectSingleNode("Features");
                        if (featuresNode != null)
                        {
                            strContent += "<h3>Feature Enhancements</h3>";
                            strContent += "<ul>";
                            foreach (XmlNode node in featuresNode)
                                strContent = strContent + "<li>" + node.InnerText + "</li>";
                            strContent += "</ul>";
                        }
                        XmlNode bugsNode = versionNode.SelectSingleNode("Bugs");
                        if (bugsNode != null)
                        {
                            strContent += "<h3>Bug Fixes</h3>";
                            strContent += "<ul>";
                            foreach (XmlNode node in bugsNode)
                                strContent = strContent + "<li>" + node.InnerText + "</li>";
                            strContent += "</ul>";
                        }
                        XmlNode imagesNode = versionNode.SelectSingleNode("Images");
                        if (imagesNode != null)
                        {
                            strContent += "<h3>Images</h3>";
                            strContent += "<ul>";
                            // Restarts at 1 for each version, so each version's links read Media
                            // 1, Media 2 and so on.
                            int count = 1;
                            foreach (XmlNode node in imagesNode)
                            {
                                strContent = strContent + "<li><a href=\"" + node.InnerText + "\" target=\"_blank\">Media " + count.ToString() + "</a> </li>";
                                count++;
                            }
                            strContent += "</ul>";
                        }
                    }
                    strContent += "</body></html>";
                }
                else
                {
                    strContent = "<html><body><h1>No version history exists</h1></body></html>";
                }

                // The attribute is joined directly, so it must begin with a separator. For
                // example, C:\ProgramData plus "\ABC" gives C:\ProgramData\ABC\VersionHistory.htm.
                // With no VersionControl node, "\" plus the client tag is used.
                ResultPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + (configNode != null ? configNode.Attributes["PathFromCommonApplicationData"].Value : @"\" + clientTag);
                if (!Directory.Exists(ResultPath))
                    Directory.CreateDirectory(ResultPath);
                ResultPath += @"\VersionHistory.htm";
                // Overwrites any earlier page at this path.
                using (StreamWriter sw = new StreamWriter(ResultPath))
                {
                    sw.Write(strContent);
                }
            }
            else
            {
                ResultPath = "ERROR: " + response.StatusCode.ToString() + " - " + response.ReasonPhrase;
            }
            string strCommand = string.Format("Command={0}:Data=(Client={1}||FilePath={2})", "ShowVersionHistory", clientTag, ResultPath);
            SendCommand(strCommand, EndPoint);
        }


        /// <summary>
        /// Reads the client tag and the installer path, and may store a service port in the
        /// registry. It then runs msiexec on the installer. When waiting, it sends "Installing...",
        /// blocks until msiexec exits and then reports the result. A missing installer file gets a
        /// "not found" note and nothing is run.
        /// </summary>
        public static void InstallMsi(string stringData, bool WaitForExit, IPEndPoint BuddyEndPoint)
        {
            //Get the key value pairs
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            //Extract the data
            string clientTag = "";
            string msiPath = "";
            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split("=".ToCharArray());
                switch (pairs[0])
                {
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "msiPath":
                        // An empty msiPath value is ignored, so an earlier non-empty msiPath pair
                        // is kept.
                        if (pairs[1] != "")
                            msiPath = pairs[1];
                        break;
                    case "ServiceUpdatePort":
                        // The key name depends on the client tag parsed so far. If
                        // ServiceUpdatePort comes before Client in the data, the tag is still
                        // empty and the default name is used.
                        string appName = "MELDAREX";
                        if (clientTag.StartsWith("CSD"))
                            appName = "CS Design";
                        else if (clientTag.StartsWith("LCH") || clientTag.StartsWith("CB6"))
                            appName = "Zalvarix";
                        RegistryKey basekey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                        // The key is opened or created in the 32-bit HKLM view. A failure here is
                        // not caught.
                        RegistryKey key = basekey.CreateSubKey(@"SOFTWARE\" + appName + "\\Auto Update Service");
                        RegistryUtilities.SetRegistryValue(key, "ServiceUpdaterPort", pairs[1]);
                        break;
                    default:
                        break;
                }
            }
            // Also true for an empty path, which produces the note "Installer file  not found.".
            if (!File.Exists(msiPath))
            {
                string strNote = "Installer file " + msiPath + " not found.";
                string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, strNote);
                SendCommand(strCommand, BuddyEndPoint);
                return;
            }
            char c = '"';
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            string logpath = Path.GetDirectoryName(msiPath);
            string logFile = logpath + "\\installLog.txt";
            process.StartInfo.FileName = "msiexec";
            // For C:\T\a.msi this gives: /i "C:\T\a.msi" /passive, a licence-acceptance property,
            // /L*V "C:\T\installLog.txt" /norestart. So the install shows a progress bar only,
            // writes a verbose log next to the installer and never restarts the machine.
            process.StartInfo.Arguments = "/i " + c + msiPath.Replace("\"", "\\\"") + c + " /passive IACCEPTMSSQLCMDLNUTILSLICENSETERMS=YES /L*V " + c + logFile.Replace("\"", "\\\"") + c + " /norestart";
            process.Start();

            if (WaitForExit)
            {
                string strNote = "Installing...";

                string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, strNote);
                SendCommand(strCommand, BuddyEndPoint);
                // Blocks the calling thread until msiexec exits.
                process.WaitForExit();
                string callbackmessage = "";
                // Exit codes 0 and 3010 are both reported as a completed install. Any other code,
                // such as 1603, gives "Install Failed. Error code 1603".
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                    callbackmessage = "Install Failed. Error code " + process.ExitCode.ToString();
                else
                {
                    if (clientTag.StartsWith("CSD"))
                        callbackmessage = "Install Complete!  Launch your respective CAD / BIM package to license Artisan or return to the Licence / Settings screen.";
                    else
                        callbackmessage = "Install Complete!";
                }
                strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, callbackmessage);
                SendCommand(strCommand, BuddyEndPoint);
            }
            // When not waiting, this releases only the process handle. The installer keeps
            // running.
            process.Dispose();
        }

        /// <summary>
        /// Reads Reg as a subkey path under 32-bit HKLM and Key as the value name, and passes them
        /// to RegistryUtilities to delete that value. Every error is ignored, and no reply is sent.
        /// </summary>
        public static void DeleteRegKey(string stringData)
        {
            //Get the key value pairs
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            //Extract the data
            string Reg = "";
            string Key = "";
            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split("=".ToCharArray());
                switch (pairs[0])
                {
                    case "Reg":
                        Reg = pairs[1];
                        break;
                    case "Key":
                        Key = pairs[1];
                        break;
                    default:
                        break;
                }
            }
            try
            {
                Microsoft.Win32.RegistryKey key = RegistryUtilities.GetKeyLocalMachine32(Reg, true);
                if (key != null)
                {
                    RegistryUtilities.DeleteRegistryValue(key, Key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Streams Client/0 into a temp JSON file and sends a percentage note per chunk, then
        /// decodes the embedded file and writes it to FullFilePath. It then sends an InstallMsi
        /// command to the service port, so the install runs on the service side. Errors become a
        /// note to the companion app.
        /// </summary>
        public static async void DownloadAndInstallMsi(string stringData, bool WaitForExit, IPEndPoint BuddyEndPoint, IPEndPoint ServiceEndPoint)
        {
            //Get the key value pairs
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            //Extract the data
            string clientTag = "";
            string RootRegKey = "";
            //Extract the data
            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split("=".ToCharArray());
                switch (pairs[0])
                {
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "RootRegKey":
                        RootRegKey = pairs[1];
                        break;
                    default:
                        break;
                }
            }
            //Get the update files
            string error;
            HttpClient client = CreateClient(out error);
            // A null client ends the method silently, with no note sent.
            if (client != null)
            {
                try
                {
                    string urlParameters = clientTag + "/0";
                    // ResponseHeadersRead makes .Result return once the headers arrive, so the
                    // body can be read as a stream with progress.
                    using (HttpResponseMessage response = client.GetAsync(urlParameters, HttpCompletionOption.ResponseHeadersRead).Result)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // With no Content-Length, the boxed null converts to 0, and the loop
                            // then skips the percentage notes.
                            double maximum = Convert.ToDouble(response.Content.Headers.ContentLength);
                            // GetTempPath already ends with a separator, giving a doubled
                            // backslash that Windows paths accept. FileMode.Create replaces any
                            // earlier file for the same tag.
                            string jsonPath = System.IO.Path.GetTempPath() + "\\" + clientTag + ".json";
                            using (var contentStream = await response.Content.ReadAsStreamAsync())
                            {
                                using (var fileStream = new FileStream(jsonPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                                {

                                    var totalRead = 0L;
                                    var buffer = new byte[8192];
                                    var isMoreToRead = true;
                                    do
                                    {
                                        var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                                        // A read of zero bytes marks the end of the stream and
                                        // ends the loop.
                                        if (read == 0)
                                        {
                                            isMoreToRead = false;
                                        }
                                        else
                                        {
                                            await fileStream.WriteAsync(buffer, 0, read);

                                            totalRead += read;
                                            if (maximum == 0) continue; //The server gave no length (a chunked reply): there is no percentage to show.
                                            // For example, 40960 of 102400 bytes gives 0.4 * 100 =
                                            // 40. One UDP note is sent per chunk read, up to 8 KB
                                            // each.
                                            int percent = Convert.ToInt32((totalRead / maximum) * 100);
                                            string strCommand1 = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Downloading (" + percent.ToString() + "%)...");
                                            SendCommand(strCommand1, BuddyEndPoint);

                                        }
                                    }
                                    while (isMoreToRead);
                                    string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Downloading Complete!");
                                    SendCommand(strCommand, BuddyEndPoint);
                                }
                            }

                            //Then use the file
                            StreamReader theStreamReader = new StreamReader(jsonPath);
                            // The whole JSON file, including the Base64 payload, is read into
                            // memory at once.
                            string jsonString = theStreamReader.ReadToEnd();
                            theStreamReader.Dispose();
                            XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(jsonString);
                            // A null result gets its own error note in the else branch.
                            if (XmlDoc != null)
                            {
                                //Get the file stream node
                                XmlNode fileStreamNode = XmlDoc.SelectSingleNode("VelraDex/File/FileStream");
                                string StreamData = fileStreamNode.InnerText;
                                byte[] byteFile = Convert.FromBase64String(StreamData);
                                XmlNode filePathNode = XmlDoc.SelectSingleNode("VelraDex/File/FullFilePath");
                                // Without a FullFilePath node, nothing is written and no message
                                // is sent.
                                if (filePathNode != null)
                                {
                                    string dirPath = Path.GetDirectoryName(filePathNode.InnerText);
                                    if (!Directory.Exists(dirPath))
                                        Directory.CreateDirectory(dirPath);
                                    File.WriteAllBytes(filePathNode.InnerText, byteFile);
                                    // For example,
                                    // "Command=InstallMsi:Data=(Client=ABC||msiPath=C:\x\setup.msi||BuddyAppPort=5000)".
                                    // Only the first ':' is cut when this text is parsed, so the
                                    // drive letter's colon stays in the value.
                                    string strCommand = string.Format("Command={0}:Data=(Client={1}||msiPath={2}||BuddyAppPort={3})", CommandTypes.InstallMsi.ToString(), clientTag, filePathNode.InnerText, BuddyEndPoint.Port.ToString());
                                    SendCommand(strCommand, ServiceEndPoint);
                                }
                            }
                            else
                            {
                                string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Error: The Json string returned from the server was null" + "\r" + "URL used: " + URL);
                                SendCommand(strCommand, BuddyEndPoint);
                            }


                        }
                        else
                        {
                            string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Error: Failed to get a response from the server.  URL used: " + URL);
                            SendCommand(strCommand, BuddyEndPoint);
                        }
                    }
                    client.Dispose();
                }
                catch (Exception ex)
                {
                    // Any failure, whether the network, the decode or the file write, ends up here
                    // as a single "Error:" note.
                    string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Error: " + ex.Message);
                    SendCommand(strCommand, BuddyEndPoint);
                    client.Dispose();
                }
            }

        }

        /// <summary>
        /// Gets fileType/clientTag and returns it as XML. It returns null when the server can't be
        /// reached, when the status is not a success, or when the reply has the FailedURI marker.
        /// </summary>
        public static XmlDocument GetConfig(string clientTag, string fileType)
        {
            string error;
            HttpClient client = CreateClient(out error);
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            string urlParameters = fileType + "/" + clientTag;
            HttpResponseMessage response;
            try { response = client.GetAsync(urlParameters).Result; }
            catch (AggregateException) { return null; } //The server can't be reached.
            if (response.IsSuccessStatusCode)
            {
                // Get the string    
                string json = response.Content.ReadAsStringAsync().Result;
                if (json.Contains("FailedURI"))
                {
                    return null;
                }
                XmlDocument returnDoc = JsonConvert.DeserializeXmlNode(json);
                return returnDoc;
            }
            return null;
        }

        /// <summary>
        /// Posts the document's XML as UTF-8 text/xml to PostConfig/clientTag. Only status 200
        /// returns true, so 201 or 204 return false. A network failure surfaces from .Result as an
        /// AggregateException to the caller.
        /// </summary>
        public static bool PostConfig(XmlDocument xmlDoc, string clientTag, string RootRegKey)
        {
            string error;
            HttpClient client = CreateClient(out error);
            string urlParameters = "PostConfig/" + clientTag;
            StringContent content = new StringContent(xmlDoc.InnerXml, Encoding.UTF8, "text/xml");
            HttpResponseMessage response = client.PostAsync(urlParameters, content).Result;
            if (response.StatusCode == HttpStatusCode.OK)
                return true;
            return false;

        }
        /// <summary>
        /// Posts the XML to Mapping/GeoLocate. Null results follow the same rules as GetConfig,
        /// except that an unreachable server throws an AggregateException to the caller.
        /// </summary>
        public static XmlDocument GetGeoCodes(XmlDocument xmlDoc)
        {
            string error;
            HttpClient client = CreateClient(out error);
            string urlParameters = "Mapping/GeoLocate";
            StringContent content = new StringContent(xmlDoc.InnerXml, Encoding.UTF8, "text/xml");
            HttpResponseMessage response = client.PostAsync(urlParameters, content).Result;
            if (response.IsSuccessStatusCode)
            {
                // Get the string    
                string json = response.Content.ReadAsStringAsync().Result;
                if (json.Contains("FailedURI"))
                {
                    return null;
                }
                XmlDocument returnDoc = JsonConvert.DeserializeXmlNode(json);
                return returnDoc;
            }
            return null;
        }
        /// <summary>
        /// Builds a client that sends the current Windows credentials and asks for JSON. It returns
        /// null, with a message in error, when either stage fails.
        /// </summary>
        public static HttpClient CreateClient(out string error)
        {
            error = "";
            HttpClient client = null;
            try
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.UseDefaultCredentials = true;

                client = new HttpClient(handler);
            }
            catch (Exception ex)
            {
                error = "Error loading settings: " + ex.Message;
                return null;
            }
            try
            {
                // SetURL runs before the base address is read, so config file edits take effect on
                // the next client without a restart.
                SetURL();
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                // A bad host or scheme from the config makes new Uri throw, and the client is then
                // returned as null.
                client.BaseAddress = new Uri(URL);
            }
            catch (Exception ex)
            {
                error = "Error setting URL: " + ex.Message;
                return null;
            }
            return client;
        }
        /// <summary>
        /// Gets the application definition for clientTag and builds a ClsFile for each Files child.
        /// It keeps only the files that need updating, with full-install files ordered last, and at
        /// most one of them. It returns null on any exception, a non-success status or the
        /// FailedURI marker.
        /// </summary>
        static List<ClsFile> GetFilesForUpdate(string clientTag, string RootRegKey)
        {
            List<ClsFile> ResultList = null;
            //Get the config file
            string error;
            HttpClient client = CreateClient(out error);
            string urlParameters = clientTag;
            try
            {
                HttpResponseMessage response = client.GetAsync(urlParameters).Result;
                if (response.IsSuccessStatusCode)
                {
                    // Get the string    
                    string json = response.Content.ReadAsStringAsync().Result;
                    if (json.Contains("FailedURI"))
                    {
                        return null;
                    }
                    XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(json);
                    //Get Dirs
                    List<ClsDirectory> DirList = new List<ClsDirectory>();
                    XmlNode dirsNode = XmlDoc.SelectSingleNode(@"VelraDex/ApplicationDefinition/DirectoryStructure");
                    if (dirsNode != null)
                    {
                        foreach (XmlNode node in dirsNode.ChildNodes)
                        {
                            // Every directory node needs an Id attribute, and its InnerText is the
                            // local path.
                            ClsDirectory c = new ClsDirectory() { Id = Convert.ToInt32(node.Attributes["Id"].Value), DirectoryPath = node.InnerText };
                            DirList.Add(c);
                        }
                    }
                    //Get Files
                    List<ClsFile> FileList = new List<ClsFile>();
                    XmlNode fileParentNode = XmlDoc.SelectSingleNode(@"VelraDex/ApplicationDefinition/Files");
                    if (fileParentNode != null)
                    {
                        foreach (XmlNode node in fileParentNode.ChildNodes)
                        {
                            // Id, LocalDirectoryId and ServerSource are required. Version and
                            // LastModifiedDate default to null, and the two flags default to
                            // false. A LocalDirectoryId with no matching directory leaves
                            // Directory null.
                            int fileId = Convert.ToInt32(node.Attributes["Id"].Value);
                            int dirId = Convert.ToInt32(node.Attributes["LocalDirectoryId"].Value);
                            string version = null;
                            if (node.Attributes["Version"] != null)
                                version = node.Attributes["Version"].Value;
                            DateTime? lastWriteTimeAvailable = null;
                            if (node.Attributes["LastModifiedDate"] != null)
                                lastWriteTimeAvailable = Convert.ToDateTime(node.Attributes["LastModifiedDate"].Value).ToUniversalTime();
                            bool isKey = false;
                            if (node.Attributes["IsKeyVersionFile"] != null)
                                isKey = Convert.ToBoolean(node.Attributes["IsKeyVersionFile"].Value);
                            bool fullInstall = false;
                            if (node.Attributes["RequiresFullInstall"] != null)
                                fullInstall = Convert.ToBoolean(node.Attributes["RequiresFullInstall"].Value);

                            ClsFile sf = new ClsFile()
                            {
                                Id = fileId
                                ,
                                Directory = DirList.Where(d => d.Id == dirId).FirstOrDefault()
                                ,
                                FileName = Path.GetFileName(node.Attributes["ServerSource"].Value)
                                ,
                                VersionAvailable = version
                                ,
                                LastWriteTimeAvailable = lastWriteTimeAvailable
                                ,
                                RequiresFullInstall = fullInstall
                                ,
                                IsKeyVersionFile = isKey
                            };
                            FileList.Add(sf);
                        }
                    }
                    // OrderBy is stable and false sorts before true, so ordinary files keep server
                    // order and full-install files follow.
                    ResultList = FileList.Where(f => f.NeedsUpdating).OrderBy(f => f.RequiresFullInstall).ToList();
                    // Example: A, X, Y, Z with X, Y and Z full-install gives fullCount 3. X is
                    // removed and then Y, and the loop stops at a count of 1, leaving A and Z, the
                    // last full-install entry.
                    int fullCount = ResultList.Where(f => f.RequiresFullInstall).Count();
                    if (fullCount > 1)
                    {
                        for (int i = 0; i < ResultList.Count; i++)
                        {
                            if (ResultList[i].RequiresFullInstall)
                            {
                                ResultList.RemoveAt(i--);
                                if (--fullCount == 1) break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            // The null check covers a CreateClient failure. Reaching this line needs a client,
            // because a null one throws inside the try.
            client?.Dispose();
            return ResultList;
        }

        /// <summary>
        /// Sends the text as one UDP datagram from a socket bound to a loopback ephemeral port.
        /// ASCII encoding turns non-ASCII characters into '?'. Every failure, including a datagram
        /// too large to send, is ignored, so the caller never learns whether a send failed.
        /// </summary>
        public static void SendCommand(string command, IPEndPoint udpEndPoint)
        {
            try
            {
                if (udpSender == null)
                {
                    udpSender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    udpSender.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                    udpSender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                }
                byte[] command_bytes = Encoding.ASCII.GetBytes(command);
                udpSender.SendTo(command_bytes, udpEndPoint);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Example: "Command=X:Data=(Client=A||ShowBalloon=true)" is cut after the first ':' and
        /// loses "Data=(" and the final ')', then splits into "Client=A" and "ShowBalloon=true".
        /// "Data=null" gives an empty array. Text shorter than seven characters after the cut
        /// throws.
        /// </summary>
        public static string[] GetKeyValuePairs(string data)
        {
            string[] sep = new string[] { "||" };
            if (data.StartsWith("Command"))
            {
                //Probably a server instruction... strip to data command only
                data = data.Substring(data.IndexOf(":") + 1);
            }
            if (data == "Data=null")
                return new string[0];
            data = data.Substring(6);
            data = data.Substring(0, data.Length - 1);
            return data.Split(sep, StringSplitOptions.None);
        }
        /// <summary>
        /// Reads Protocol and URL from AU_Config.xml, then from AU_Config_DEV.xml, both in the
        /// assembly's folder, so the second file wins when both exist. Empty values keep the
        /// current value. A missing node throws, and CreateClient reports that as a URL error.
        /// </summary>
        static void SetURL()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string sPath = assembly.Location;
            string dir = Path.GetDirectoryName(sPath);
            string path = dir + @"\AU_Config.xml";
            if (File.Exists(path))
            {
                XmlDocument xmlConfigDoc = new XmlDocument();
                xmlConfigDoc.Load(path);
                string protocol = xmlConfigDoc.SelectSingleNode("AU_Configuration/Protocol").InnerText;
                string url = xmlConfigDoc.SelectSingleNode("AU_Configuration/URL").InnerText;
                if (protocol != "")
                    updateProtocol = protocol;
                if (url != "")
                    updateSiteURL = url;
            }
            // Values set by an earlier call stay in the statics even after a config file is
            // removed.
            path = dir + @"\AU_Config_DEV.xml";
            if (File.Exists(path))
            {
                XmlDocument xmlConfigDoc = new XmlDocument();
                xmlConfigDoc.Load(path);
                string protocol = xmlConfigDoc.SelectSingleNode("AU_Configuration/Protocol").InnerText;
                string url = xmlConfigDoc.SelectSingleNode("AU_Configuration/URL").InnerText;
                if (protocol != "")
                    updateProtocol = protocol;
                if (url != "")
                    updateSiteURL = url;
            }
        }
    }
}
