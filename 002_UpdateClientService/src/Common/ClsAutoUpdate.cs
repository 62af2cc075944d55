/*
 * Runs an update client driven by short text commands received over UDP. ProcessNewUDPconnection
 * reads the command name, and each handler pulls its own key/value pairs from the same string
 * through GetKeyValuePairs. Handlers call an HTTP update server through clients built by
 * CreateClient, whose base address SetURL may override from XML files beside the executable, and
 * they convert its JSON replies to XML for XPath lookups. Results and progress go back in the same
 * command format through SendCommand, which lazily opens one shared loopback UDP socket. Handlers
 * also write downloaded files, run msiexec, and read or write 32-bit HKLM registry values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Threading;

namespace Common
{
    /// <summary>
    /// All members are static, so the socket and the URL parts are shared by every caller in the
    /// process; no setup call is needed first, because SendCommand and CreateClient prepare what
    /// they need on first use.
    /// </summary>
    class ClsAutoUpdate
    {
        /// <summary>
        /// Created by the first SendCommand call and then reused for every later send; it is never
        /// closed here.
        /// </summary>
        public static Socket udpSender = null;

        /// <summary>
        /// Default host name. SetURL replaces it when a config file supplies a non-empty URL, and
        /// the change stays in this static field for later calls.
        /// </summary>
        private static string updateSiteURL = "update.velradex.example";
        /// <summary>
        /// Default scheme, which URL joins with the host. It is overridden the same way from the
        /// config files' Protocol node.
        /// </summary>
        private static string updateProtocol = "https";


        public static string URL
        {
            get
            {
                return updateProtocol + @"://" + updateSiteURL;
            }
        }

        /// <summary>
        /// ProcessNewUDPconnection matches these names case-insensitively against the text after
        /// Command=. None is the sentinel for unparsable input, and Stop has no case in the
        /// dispatch switch, so it is parsed and then ignored.
        /// </summary>
        public enum CommandTypes
        {
            ExecuteUpdates,
            CheckForUpdates,
            GetVersionHistory,
            InstallUpdateService,
            Stop,
            InstallMsi,
            DownloadAndInstallMsi,
            DeleteRegKey,
            None
        }

        /// <summary>
        /// Reported by name in UpdateComplete messages through the enum's ToString, so receivers
        /// see the member names as written, e.g. updateStatus=noupdates; renaming a member changes
        /// the text that is sent.
        /// </summary>
        public enum UpdateStatus
        {
            success,
            noupdates,
            failed,
            fullrequired,
            NotContactable
        }

        /// <summary>
        /// Parses the command name and dispatches it. Every reply goes to the loopback address on
        /// BuddyAppPort, and only DownloadAndInstallMsi also gets the ServiceAppPort endpoint for
        /// its follow-up command. Handlers run on the caller's thread, except that
        /// DownloadAndInstallMsi is async void and hands control back here at its first await that
        /// does not complete at once.
        /// </summary>
        public static void ProcessNewUDPconnection(IPEndPoint remoteEP, string stringData, int BuddyAppPort, int ServiceAppPort)
        {
            CommandTypes command = CommandTypes.None;
            try
            {
                // Takes the text before the first colon, then the part after its '='. For example,
                // Command=CheckForUpdates:Data=(Client=X) gives Command=CheckForUpdates, then
                // CheckForUpdates. A string with no colon, a missing '=' or an unknown name
                // throws, and the empty catch leaves command as None.
                string CommandString = stringData.Substring(0, stringData.IndexOf(":"));
                string strCommand = CommandString.Split("=".ToCharArray())[1];
                command = (CommandTypes)Enum.Parse(typeof(CommandTypes), strCommand, true);
            }
            catch
            {
            }
            // Unparsable or unrecognised input is dropped silently, with no reply.
            if (command == CommandTypes.None)
                return;

            // InstallUpdateService and InstallMsi share one handler and differ only in whether it
            // waits for msiexec and reports the result.
            switch (command)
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
                case ClsAutoUpdate.CommandTypes.InstallUpdateService:
                    InstallMsi(stringData, false, new IPEndPoint(IPAddress.Loopback, BuddyAppPort));
                    break;
                case ClsAutoUpdate.CommandTypes.InstallMsi:
                    InstallMsi(stringData, true, new IPEndPoint(IPAddress.Loopback, BuddyAppPort));
                    break;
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
        /// Downloads and writes every file that GetFilesForUpdate reports as needing an update,
        /// logging each replacement. It then sends one UpdateComplete message with the final
        /// status, the version of the last key-version file, the last written path and any error.
        /// The status ends as NotContactable when the list could not be fetched and noupdates when
        /// the list is empty. It is fullrequired when the full-install file was fetched, success
        /// when a plain file was fetched and nothing stopped the loop, and failed otherwise.
        /// </summary>
        public static void ExecuteUpdates(string stringData, IPEndPoint BuddyEndPoint)
        {
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            string clientTag = "";
            string RootRegKey = "";

            // Set from the DelayUpdate key; when true, the method pauses before downloading.
            bool PullingUpdate = false;
            bool ShowBalloon = false;
            string strCommand = "";

            foreach (string s in KeyValuePairs)
            {
                // Each pair is split on '=' and only the first two pieces are used, so keys are
                // matched exactly and case-sensitively, and values must not contain '='. Unknown
                // keys are ignored.
                string[] pairs = s.Split('=');
                switch (pairs[0])
                {
                    case "DelayUpdate":
                        // Convert.ToBoolean accepts true or false in any letter case; any other
                        // text throws out of this method before any message is sent.
                        PullingUpdate = Convert.ToBoolean(pairs[1]);
                        break;
                    case "ShowBalloon":
                        ShowBalloon = Convert.ToBoolean(pairs[1]);
                        break;
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "RootRegKey":
                        RootRegKey = pairs[1];
                        break;

                }
            }
            strCommand = "";
            // The popup message is sent before the pause and before any network work, so the
            // receiver hears of the update even if the server later proves unreachable.
            if (ShowBalloon)
            {
                strCommand = string.Format("Command={0}:Data=(Client={1})", "ShowUpdatePopup", clientTag);
                SendCommand(strCommand, BuddyEndPoint);
            }

            if (PullingUpdate)
            {
                //Sleep a few seconds to allow the application to settle before it closes.
                Thread.Sleep(5000);
            }

            // Starts at failed so that a loop that gets no successful reply for any file still
            // reports failure.
            UpdateStatus UpdateStatus = UpdateStatus.failed;
            string UpdateToVersion = "";
            string message = "";
            string FilePath = "";

            // Null means the list could not be fetched or parsed, including when no HttpClient
            // could be created, and becomes NotContactable below. An empty list means nothing
            // needs updating.
            List<ClsFile> filesForUpdate = GetFilesForUpdate(clientTag, RootRegKey);
            if (filesForUpdate != null)
            {
                //Update to the respective services / API's
                HttpClient theClient = CreateClient(out string clientError);

                // This first value is only the list path. Each loop pass replaces it with
                // clientTag/Id to fetch one file; e.g. tag X and Id 12 give X/12 relative to the
                // base address.
                string relativeURL = clientTag;
                if (filesForUpdate.Count() > 0)
                {
                    strCommand = string.Format("Command={0}:Data=(Client={1})", "UpdatingFiles", clientTag);
                    SendCommand(strCommand, BuddyEndPoint);

                    // The log and any full installer both live under
                    // CommonApplicationData\<clientTag>. CreateDirectory also creates missing
                    // parent folders.
                    string LogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + clientTag;
                    if (!Directory.Exists(LogPath)) Directory.CreateDirectory(LogPath);
                    // AppendText creates the log if it is absent and otherwise appends, so the
                    // file grows across runs. It is disposed after the loop even when the loop
                    // throws, because the outer catch handles the exception first.
                    StreamWriter logFile = File.AppendText(LogPath + @"\" + clientTag + "_updatelog.txt");

                    try
                    {
                    foreach (ClsFile theFile in filesForUpdate)
                    {
                        relativeURL = clientTag + "/" + theFile.Id.ToString();
                        // .Result blocks until the reply arrives. A transport failure surfaces as
                        // AggregateException, which the outer catch turns into a failed status,
                        // and the remaining files are not fetched. A non-success status code just
                        // skips this file and leaves the status unchanged.
                        var response = theClient.GetAsync(relativeURL).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            string jsonString = response.Content.ReadAsStringAsync().Result;
                            // By default the bytes overwrite the file at its own local path.
                            FilePath = theFile.FullPath;

                            // The JSON reply is converted to XML so its fields can be read by
                            // XPath. A reply that cannot be converted throws into the outer catch.
                            XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(jsonString);
                            XmlNode LastModifiedDate = XmlDoc.SelectSingleNode("VelraDex/File/LastModifiedDate");
                            // Parsed in the current culture and then moved to UTC. A reply without
                            // this node makes the InnerText read throw into the outer catch.
                            DateTime fileLastModifiedDate = Convert.ToDateTime(LastModifiedDate.InnerText);
                            fileLastModifiedDate = fileLastModifiedDate.ToUniversalTime();

                            //If the first file in the list requires a full install then flag the entire update with the full install component.
                            if (theFile.RequiresFullInstall)
                            {
                                // GetFilesForUpdate sorts full-install files to the end of the
                                // list and keeps at most one, so this branch runs for the final
                                // file. Its bytes go to Installer.msi in the log folder, and that
                                // path is what UpdateComplete reports.
                                UpdateStatus = UpdateStatus.fullrequired;
                                FilePath = LogPath + @"\Installer.msi";
                            }

                            // The file contents arrive as base64 text; invalid base64 throws
                            // FormatException into the outer catch.
                            XmlNode FileStreamNode = XmlDoc.SelectSingleNode("VelraDex/File/FileStream");
                            string StreamData = FileStreamNode.InnerText;
                            byte[] byteFile = Convert.FromBase64String(StreamData);

                            try
                            {
                                // Only the folder of the reported full path is created here; the
                                // write below still targets FilePath, not this reported path.
                                XmlNode fileDirectoryNode = XmlDoc.SelectSingleNode("VelraDex/File/FullFilePath");
                                if (fileDirectoryNode != null)
                                {
                                    string directory = Path.GetDirectoryName(fileDirectoryNode.InnerText);
                                    if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                                }

                                // WriteAllBytes replaces the whole file. A locked or unwritable
                                // target throws into the inner catch below.
                                File.WriteAllBytes(FilePath, byteFile);
                                // The timestamp is set only on files replaced in place, which
                                // gives them the server's modified time. The installer copy keeps
                                // the time it was written.
                                if (!theFile.RequiresFullInstall)
                                    File.SetLastWriteTime(theFile.FullPath, fileLastModifiedDate);

                                // Log lines use local time in a year-month-day format, while the
                                // file itself receives the UTC value parsed above.
                                logFile.WriteLine(string.Format("[{0}] - Replaced File with new version: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), FilePath));

                                // For one specific client tag and file name, the newly available
                                // version is posted to a remote script after the file is written.
                                // This happens before the status below is updated.
                                if (clientTag == "VCY" && theFile.FileName == "QuabeDexRV_2021.dll")
                                {
                                    try
                                    {
                                        //Post the installed add-in version to the remote server.
                                        using (WebClient client = new WebClient())
                                        {

                                            // These set process-wide ServicePointManager values,
                                            // so later ServicePointManager-based connections in
                                            // this process are also limited to TLS 1.2, not just
                                            // this post.
                                            ServicePointManager.Expect100Continue = true;
                                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                                            NameValueCollection nvc = new NameValueCollection();
                                            string url = "https://kb.quabedex.example/scripts/revit_download.php";

                                            // The version travels as field1 in a form-encoded POST
                                            // body, and the reply is ignored.
                                            nvc["field1"] = theFile.VersionAvailable;

                                            client.UploadValues(url, "POST", nvc);
                                            client.Dispose();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        //Do nothing, the file has failed to be uploaded to the remote server but the sole reason for that
                                        //is going to be a firewall / proxy issue which our client can't do anything about. 
                                    }
                                    
                                }
                                

                            }
                            catch (Exception ex)
                            {
                                //Possibilities here:
                                //1) The file is in use i.e. the source application hasn't been shutdown.
                                Thread.Sleep(1000);

                                //Only fail if the file needed updating BEFORE the update process.
                                if (theFile.NeedsUpdating)
                                {
                                    // Breaking out skips all remaining files, including a
                                    // full-install file sorted to the end. The status stays failed
                                    // even if earlier files were written.
                                    message = ex.Message;
                                    UpdateStatus = UpdateStatus.failed;
                                    break;
                                }
                            }

                            // Any plain file whose reply was read sets success unless a full
                            // install is already flagged. Because full-install files are sorted
                            // last, plain files set success first and the final full-install file
                            // overrides it with fullrequired.
                            if (!theFile.RequiresFullInstall && UpdateStatus != UpdateStatus.fullrequired)
                                UpdateStatus = UpdateStatus.success;
                            // The version reported back is that of the last key-version file
                            // processed, or empty when there was none.
                            if (theFile.IsKeyVersionFile)
                                UpdateToVersion = theFile.VersionAvailable;

                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        //A download that fails or a reply that can't be read fails the update, as a file that can't be written does.
                        message = ex.GetBaseException().Message;
                        // The line above uses GetBaseException to unwrap the AggregateException
                        // thrown by .Result, so the reported message names the underlying cause
                        // rather than the wrapper.
                        UpdateStatus = UpdateStatus.failed;
                    }

                    logFile.Dispose();
                    
                }
                else
                    UpdateStatus = UpdateStatus.noupdates;

                // The client is disposed only on this path; the NotContactable path never created
                // one here.
                theClient.Dispose();
            }
            else
                UpdateStatus = UpdateStatus.NotContactable;

            // One UpdateComplete message carries every result field separated by ||, in the same
            // Data=(...) shape that GetKeyValuePairs parses. A clean run sends
            // updateStatus=success with the key version and last written path, and an empty Error.
            strCommand = string.Format("Command={0}:Data=(updateStatus={1}||UpdateToVersion={2}||FilePath={3}||Error={4}||Client={5})", "UpdateComplete",
                                        UpdateStatus, UpdateToVersion, FilePath, message, clientTag);
            SendCommand(strCommand, BuddyEndPoint);

            // Recorded only when the caller passed a root key. It happens after the reply is sent,
            // so a registry failure here throws out of the method without keeping the result from
            // the receiver.
            if (RootRegKey != "")
            {
                //Older Artisan add-ins passed a root key containing Artisan\R200; record their update check under CS Design instead.
                if (RootRegKey.Contains(@"Artisan\R200")) RootRegKey = "CS Design";

                // Opens the 32-bit registry view of HKLM, and CreateSubKey opens the key or
                // creates it, which needs write access to that hive. The timestamp is local time:
                // a two-digit day, the month's abbreviated name in the current culture, the year
                // and 24-hour time.
                RegistryKey GlobalHklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                RegistryKey SoftwareHklm = GlobalHklm.CreateSubKey(@"Software\" + RootRegKey);
                RegistryUtilities.SetRegistryValue(SoftwareHklm, "LastCheckedForUpdate", DateTime.Now.ToString("dd MMM yyyy HH:mm:ss"));
            }
        }

        /// <summary>
        /// Reports whether updates exist without downloading anything. A fetch failure answers
        /// NotContactable, and a non-empty list asks the receiver to show its pre-launch update
        /// popup. An empty list answers noupdates only when ShowBalloon was set; otherwise no
        /// message is sent at all. The last-checked time is still recorded when a root key was
        /// given.
        /// </summary>
        public static void CheckForUpdates(string stringData, IPEndPoint EndPoint)
        {
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            string clientTag = "";
            string RootRegKey = "";

            bool ShowBalloon = false;
            string strCommand = "";

            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split('=');
                switch (pairs[0])
                {
                    case "ShowBalloon":
                        ShowBalloon = Convert.ToBoolean(pairs[1]);
                        break;
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "RootRegKey":
                        RootRegKey = pairs[1];
                        break;

                }
            }

            // As in ExecuteUpdates, the balloon message goes out before the list fetch, but there
            // is no DelayUpdate pause here.
            if (ShowBalloon)
            {
                strCommand = string.Format("Command={0}:Data=(Client={1})", "ShowUpdatePopup", clientTag);
                SendCommand(strCommand, EndPoint);
            }

            List<ClsFile> filesForUpdate = GetFilesForUpdate(clientTag, RootRegKey);
            if (filesForUpdate == null)
            {
                strCommand = string.Format("Command={0}:Data=(updateStatus={1}||UpdateToVersion={2}||FilePath={3}||Error={4}||Client={5})", "UpdateComplete",
                                        ClsAutoUpdate.UpdateStatus.NotContactable, "", "", "", clientTag);
                SendCommand(strCommand, EndPoint);
            }
            else if (filesForUpdate.Count() > 0)
            {
                strCommand = string.Format("Command={0}:Data=(Client={1})", "ShowUpdatePopupPreLaunch", clientTag);
                SendCommand(strCommand, EndPoint);
            }
            else if (ShowBalloon)
            {
                strCommand = string.Format("Command={0}:Data=(updateStatus={1}||UpdateToVersion={2}||FilePath={3}||Error={4}||Client={5})", "UpdateComplete",
                    ClsAutoUpdate.UpdateStatus.noupdates, "", "", "", clientTag);
                SendCommand(strCommand, EndPoint);
            }

            // Same registry record as in ExecuteUpdates, written even when the server could not be
            // reached.
            if (RootRegKey != "")
            {
                //Older Artisan add-ins passed a root key containing Artisan\R200; record their update check under CS Design instead.
                if (RootRegKey.Contains(@"Artisan\R200")) RootRegKey = "CS Design";

                RegistryKey GlobalHklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                RegistryKey SoftwareHklm = GlobalHklm.CreateSubKey(@"Software\" + RootRegKey);
                RegistryUtilities.SetRegistryValue(SoftwareHklm, "LastCheckedForUpdate", DateTime.Now.ToString("dd MMM yyyy HH:mm:ss"));
            }

        }

        /// <summary>
        /// Fetches the version history for a client tag, renders it as a standalone HTML page with
        /// embedded CSS, saves it as VersionHistory.htm and sends the page path back in a
        /// ShowVersionHistory message. A failed request sends ERROR: text in the same FilePath
        /// field instead, so the receiver must tell the two apart by that prefix. A reply
        /// containing FailedURI ends the method with no message.
        /// </summary>
        public static void GetVersionHistory(string stringData, IPEndPoint EndPoint)
        {
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            string clientTag = "";
            string RootRegKey = "";

            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split('=');
                switch (pairs[0])
                {
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "RootRegKey":
                        RootRegKey = pairs[1];
                        break;
                }
            }

            // Default page, kept when the reply has no VersionControl node.
            string strHtml = "<html><body><h1>No version history exists</h1></body></html>";
            string FinalPath = "";

            HttpClient theClient = CreateClient(out string clientError);

            theClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // For example, tag X requests VersionHistory/X relative to the base address.
            string relativeURL = "VersionHistory/" + clientTag;
            HttpResponseMessage response;
            try { response = theClient.GetAsync(relativeURL).Result; }
            catch (AggregateException) { response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable); } //The server can't be reached: answered as an error below.
            // A status outside 200-299, including the substitute 503 for an unreachable server,
            // goes to the ERROR branch at the bottom.
            if (response.IsSuccessStatusCode)
            {
                string jsonString = response.Content.ReadAsStringAsync().Result;
                // A reply that contains the text FailedURI anywhere is treated as a server-side
                // failure, and the method returns before writing or sending anything.
                if (jsonString.Contains("FailedURI"))
                {
                    return;
                }

                XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(jsonString);
                // The converted document's root must be VersionControl. Its Heading attribute
                // titles the page, and each child element is one version entry.
                XmlNode FileStreamNode = XmlDoc.SelectSingleNode("VersionControl");

                if (FileStreamNode != null)
                {
                    string strCSS = @"<style>body { font-family: arial; font-size: 12px; color: #2c2c2c; margin: 20px; }h1 { font-size: 18px; color: black; }h2 { font-size: 16px; color: black; margin: 30px 0px 5px 0px; }h3 { font-size: 14px; color: black; margin: 10px 0px 5px 0px; }p { font-size: 13px; }</style>";
                    // Heading, and later Version and Date, are read without null checks, so a
                    // reply missing any of them throws out of this method.
                    strHtml = "<html><head>" + strCSS + "</head><body><h1>" + FileStreamNode.Attributes["Heading"].Value + "</h1>";

                    // The explanatory paragraph is skipped for any tag that contains autoupdate or
                    // viewer in any letter case.
                    if (!clientTag.ToLower().Contains("autoupdate") && !clientTag.ToLower().Contains("viewer"))
                    {
                        //Add some textual information to be explicit about what a portion of the notation 
                        //in the Bug / Feature headings actually mean.
                        if (clientTag.StartsWith("ArtisanRV"))
                        {
                            // The longer prefix is tested first because every tag that starts with
                            // it also starts with the shorter prefix of the next branch. Swapping
                            // the branches would send these tags to the wrong paragraph.
                            strHtml +=  "<p>This product supports multiple Revit versions (2016, 2017, 2018, 2019, 2020).  The notation XX is used to represent the last two digits of those versions.  So, as an example, if you are running Artisan RV 2019, your installed Artisan RV version would be something like 19.3.40.0.</p>";
                        }
                        else if (clientTag.StartsWith("Artisan"))
                        {
                            strHtml += "<p>This product supports multiple AutoCAD versions (2016, 2017, 2018, 2019, 2020).  The notation XX is used to represent the last two digits of those versions.  So, as an example, if you are running Artisan 2017, your installed Artisan version would be something like 17.3.2.0.</p>";
                        }
                        else if (clientTag.StartsWith("GIA"))
                        {
                            strHtml += "<p>This product supports multiple AutoCAD versions (2016, 2017, 2018, 2019, 2020).  The versioning prefix used here is deliberately targeting 2018.  If you are running AutoCAD 2019 then the 19 can be substituted for 19 (similarly, the same applies to 2016-2018).</p>";
                        }
                        else if (clientTag.StartsWith("ANA"))
                        {
                            strHtml += "<p>This product supports multiple Revit versions.  The notation XX is used to represent the last two digits of those versions.  So, as an example, if you are running Revit 2020, your installed RV AddIn version would be something like 20.2.10.0.</p>";
                        }
                    }

                    // Versions are rendered in the order the server lists them. Each gets an h2
                    // heading and optional Features, Bugs and Images lists.
                    foreach (XmlNode verNode in FileStreamNode.ChildNodes)
                    {
                        // The date is parsed in the current culture, moved to UTC and shown in the
                        // current culture's long date pattern, so both the parse and the output
                        // depend on machine settings.
                        DateTime OriginalDate = Convert.ToDateTime(verNode.Attributes["Date"].Value);
                        OriginalDate = OriginalDate.ToUniversalTime();

                        string Date = OriginalDate.ToLongDateString();

                        strHtml += "<h2>Version: " + verNode.Attributes["Version"].Value + " - Date: " + Date + "</h2>";


                        XmlNode FeaturesNode = verNode.SelectSingleNode("Features");
                        if (FeaturesNode != null)
                        {
                            // Every child of Features becomes one bullet holding its inner text;
                            // the Bugs list below works the same way.
                            strHtml += "<h3>Feature Enhancements</h3>";
                            strHtml += "<ul>";
                            foreach (XmlNode node in FeaturesNode)
                                strHtml += "<li>" + node.InnerText + "</li>";
                            strHtml += "</ul>";
                        }

                        XmlNode BugNode = verNode.SelectSingleNode("Bugs");
                        if (BugNode != null)
                        {
                            strHtml += "<h3>Bug Fixes</h3>";
                            strHtml += "<ul>";
                            foreach (XmlNode node in BugNode)
                                strHtml += "<li>" + node.InnerText + "</li>";
                            strHtml += "</ul>";
                        }

                        XmlNode MediaNode = verNode.SelectSingleNode("Images");
                        if (MediaNode != null)
                        {
                            strHtml += "<h3>Images</h3>";
                            strHtml += "<ul>";
                            // Image links are numbered from 1 within each version; e.g. three
                            // Images children give Media 1, Media 2 and Media 3, each opening in a
                            // new browser tab.
                            int MediaCount = 1;
                            foreach (XmlNode node in MediaNode)
                            {
                                strHtml += "<li><a href=\"" + node.InnerText + "\" target=\"_blank\">Media " + MediaCount.ToString() + "</a> </li>";
                                MediaCount++;
                            }
                            strHtml += "</ul>";
                        }

                    }

                    strHtml += "</body></html>";
                }
                else
                {
                    strHtml = "<html><body><h1>No version history exists</h1></body></html>";
                }

                // With a VersionControl node, the folder comes from its
                // PathFromCommonApplicationData attribute, appended directly to
                // CommonApplicationData, so the attribute must begin with a backslash. Without
                // one, the folder falls back to CommonApplicationData\<clientTag>, the same folder
                // ExecuteUpdates logs to.
                FinalPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + (FileStreamNode != null ? FileStreamNode.Attributes["PathFromCommonApplicationData"].Value : @"\" + clientTag);
                if (!Directory.Exists(FinalPath)) Directory.CreateDirectory(FinalPath);

                FinalPath += @"\VersionHistory.htm";

                // StreamWriter overwrites any earlier page and writes UTF-8 by default.
                using (StreamWriter sw = new StreamWriter(FinalPath))
                {
                    sw.Write(strHtml);
                }
            }
            else
            {
                // For example, the substitute reply for an unreachable server gives text beginning
                // ERROR: ServiceUnavailable, followed by its reason phrase.
                FinalPath = "ERROR: " + response.StatusCode.ToString() + " - " + response.ReasonPhrase;
            }


            // FilePath carries either the saved page path or the ERROR text.
            string strCommand = string.Format("Command={0}:Data=(Client={1}||FilePath={2})", "ShowVersionHistory", clientTag, FinalPath);
            SendCommand(strCommand, EndPoint);

        }

        /// <summary>
        /// Runs an MSI through msiexec with a passive UI, verbose logging beside the installer and
        /// no automatic restart. With WaitForExit, it sends Installing... and blocks until msiexec
        /// ends. It then reports success for exit code 0 or 3010 (the Windows Installer code for
        /// success with a restart required) and failure for any other code. Without WaitForExit,
        /// the process is started and released with no result message.
        /// </summary>
        public static void InstallMsi(string stringData, bool WaitForExit, IPEndPoint BuddyEndPoint)
        {
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            string clientTag = "";
            string msiPath = "";

            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split('=');
                switch (pairs[0])
                {
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "msiPath":
                        // An empty msiPath value is ignored. If no path is ever given, it stays
                        // empty and the File.Exists check below fails.
                        if (pairs[1] != "")
                            msiPath = pairs[1];
                        break;
                    // The registry key is chosen from clientTag at the moment this pair is read,
                    // so Client must come before ServiceUpdatePort in the data. Otherwise the tag
                    // is still empty and the default product name is used.
                    case "ServiceUpdatePort":
                        string ProductName = "MELDAREX";
                        // Prefix checks pick the registry product folder; tags that match none
                        // keep the default name.
                        if (clientTag.StartsWith("CSD")) ProductName = "CS Design";
                        else if (clientTag.StartsWith("LCH")) ProductName = "Zalvarix";
                        else if (clientTag.StartsWith("CB6")) ProductName = "Zalvarix";
                        RegistryKey GlobalHklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                        // The port text is stored under a fixed Auto Update Service subkey in the
                        // 32-bit HKLM view, which is created if absent.
                        RegistryKey SoftwareHklm = GlobalHklm.CreateSubKey(@"SOFTWARE\" + ProductName + @"\Auto Update Service");
                        RegistryUtilities.SetRegistryValue(SoftwareHklm, "ServiceUpdaterPort", pairs[1]);
                        break;
                }
            }

            // A missing installer is reported to the receiver as a popup note, and nothing is
            // started.
            if (!File.Exists(msiPath))
            {
                string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Installer file " + msiPath + " not found.");
                SendCommand(strCommand, BuddyEndPoint);

                return;
            }

            char Symbol = '"';
            Process update = new Process();
            string LogFileDirectory = Path.GetDirectoryName(msiPath);
            string LogFilePath = LogFileDirectory + @"\installLog.txt";
            update.StartInfo.FileName = "msiexec";
            // Both paths are wrapped in double quotes, with embedded quotes backslash-escaped, so
            // a path containing spaces stays one argument. The install log is written next to the
            // installer as installLog.txt.
            update.StartInfo.Arguments = "/i " + Symbol + msiPath.Replace("\"", "\\\"") + Symbol + " /passive IACCEPTMSSQLCMDLNUTILSLICENSETERMS=YES /L*V " + Symbol + LogFilePath.Replace("\"", "\\\"") + Symbol + " /norestart";
            update.Start();
            if (WaitForExit)
            {
                string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Installing...");
                SendCommand(strCommand, BuddyEndPoint);

                update.WaitForExit();

                string message = "";
                if (update.ExitCode != 0 && update.ExitCode != 3010)
                    message = "Install Failed. Error code " + update.ExitCode.ToString();
                else
                {
                    // Tags with this prefix get a longer completion note that points to licensing;
                    // all other tags get a plain one.
                    if (clientTag.StartsWith("CSD"))
                        message = "Install Complete!  Launch your respective CAD / BIM package to license Artisan or return to the Licence / Settings screen.";
                    else
                        message = "Install Complete!";
                }
                strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, message);
                SendCommand(strCommand, BuddyEndPoint);
            }
            // Dispose releases only the process handle; an msiexec that was not waited for keeps
            // running.
            update.Dispose();
        }

        /// <summary>
        /// Deletes the value named by Key under the key that RegistryUtilities.GetKeyLocalMachine32
        /// returns for the Reg code, with write access requested. A null key or any exception is
        /// ignored, and nothing is reported back.
        /// </summary>
        public static void DeleteRegKey(string stringData)
        {
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            string strRegCode = "";
            string strKey = "";
            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split('=');
                switch (pairs[0])
                {
                    case "Reg":
                        strRegCode = pairs[1];
                        break;
                    case "Key":
                        strKey = pairs[1];
                        break;
                }
            }

            try
            {
                RegistryKey RootKey = RegistryUtilities.GetKeyLocalMachine32(strRegCode, true);
                if (RootKey != null)
                {
                    RegistryUtilities.DeleteRegistryValue(RootKey, strKey);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Streams an installer package, sent as JSON with base64 content, from &lt;clientTag&gt;/0
        /// into a temporary file while posting percentage progress popups. It then decodes the
        /// package to the path the server names and sends an InstallMsi command to the service
        /// endpoint so the service runs it. Errors inside the try are reported to the receiver as
        /// popup notes.
        /// </summary>
        public static async void DownloadAndInstallMsi(string stringData, bool WaitForExit, IPEndPoint BuddyEndPoint, IPEndPoint ServiceEndPoint)
        {
            string[] KeyValuePairs = GetKeyValuePairs(stringData);
            string clientTag = "";
            string RootRegKey = "";
            foreach (string s in KeyValuePairs)
            {
                string[] pairs = s.Split('=');
                switch (pairs[0])
                {
                    case "Client":
                        clientTag = pairs[1];
                        break;
                    case "RootRegKey":
                        RootRegKey = pairs[1];
                        break;
                }
            }

            HttpClient theClient = CreateClient(out string clientError);
            // When no client can be built, the method ends silently.
            if (theClient != null)
            {
                try
                {
                    string relativeURL = clientTag + "/0";
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be streamed below for progress. The using block disposes the response after
                    // the file is decoded and written.
                    using (HttpResponseMessage response = theClient.GetAsync(relativeURL, HttpCompletionOption.ResponseHeadersRead).Result)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // A missing Content-Length converts to 0, which the loop uses to skip
                            // progress messages.
                            double maximum = Convert.ToDouble(response.Content.Headers.ContentLength);

                            string theTemp = Path.GetTempPath();
                            // The raw reply goes to <temp>\<clientTag>.json, and FileMode.Create
                            // replaces that file on each download.
                            string jsonPath = theTemp + "\\" + clientTag + ".json";
                            using (var contentStream = await response.Content.ReadAsStreamAsync())
                            using (Stream fileStream = new FileStream(jsonPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                            {
                                var totalRead = 0L;
                                var buffer = new byte[8192];
                                var isMoreToRead = true;

                                do
                                {
                                    // ReadAsync may return fewer than 8192 bytes, and 0 marks the
                                    // end of the body.
                                    var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                                    if (read == 0)
                                    {
                                        isMoreToRead = false;
                                    }
                                    else
                                    {
                                        // Just pull the file down to disk rather than process it here.

                                        await fileStream.WriteAsync(buffer, 0, read);

                                        totalRead += read;
                                        if (maximum == 0) continue; //The server gave no length (a chunked reply): there is no percentage to show.
                                        // Percentage of bytes received so far; e.g. 3000000 of
                                        // 12000000 gives 0.25 * 100 = 25. The long totalRead is
                                        // divided by the double maximum, so nothing is truncated
                                        // before Convert.ToInt32 rounds.
                                        int iPercentage = Convert.ToInt32((totalRead / maximum) * 100);

                                        // One UDP popup message is sent per chunk read, so a large
                                        // file sends many progress notes, often with repeated
                                        // percentages.
                                        string progressCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Downloading (" + iPercentage.ToString() + "%)...");
                                        SendCommand(progressCommand, BuddyEndPoint);
                                    }

                                }
                                while (isMoreToRead);

                                // Sent once the whole body is on disk, before it is parsed.
                                string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Downloading Complete!");
                                SendCommand(strCommand, BuddyEndPoint);
                            }

                            // The whole temp file is read back into one string, so the base64 text
                            // and the decoded installer are both held in memory at once.
                            StreamReader theStreamReader = new StreamReader(jsonPath);
                            string jsonString = theStreamReader.ReadToEnd();
                            theStreamReader.Dispose();

                            // A null conversion result is reported as an error note; malformed
                            // JSON throws into the catch below instead.
                            XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(jsonString);
                            if (XmlDoc != null)
                            {
                                XmlNode FileStreamNode = XmlDoc.SelectSingleNode("VelraDex/File/FileStream");
                                string StreamData = FileStreamNode.InnerText;
                                byte[] byteFile = Convert.FromBase64String(StreamData);
                                XmlNode filePathNode = XmlDoc.SelectSingleNode("VelraDex/File/FullFilePath");
                                // Without a FullFilePath node, the decoded bytes are discarded, no
                                // install is requested and no message is sent.
                                if (filePathNode != null)
                                {
                                    string directory = Path.GetDirectoryName(filePathNode.InnerText);
                                    if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

                                    // The decoded installer replaces any file already at that
                                    // path.
                                    File.WriteAllBytes(filePathNode.InnerText, byteFile);

                                    // Ask the service to run the downloaded installer.
                                    string strCommand = string.Format("Command={0}:Data=(Client={1}||msiPath={2}||BuddyAppPort={3})", CommandTypes.InstallMsi, clientTag, filePathNode.InnerText, BuddyEndPoint.Port.ToString());
                                    // The service receives Command=InstallMsi with msiPath and
                                    // BuddyAppPort pairs. When that process dispatches through
                                    // ProcessNewUDPconnection, the command reaches InstallMsi with
                                    // waiting enabled.
                                    SendCommand(strCommand, ServiceEndPoint);
                                }
                            }
                            else
                            {
                                string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Error: The Json string returned from the server was null" + "\r" + "URL used: " + ClsAutoUpdate.URL);
                                SendCommand(strCommand, BuddyEndPoint);
                            }
                        }
                        else
                        {
                            // For a non-success status, the note includes the base URL but not the
                            // status code.
                            string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Error: Failed to get a response from the server.  URL used: " + ClsAutoUpdate.URL);
                            SendCommand(strCommand, BuddyEndPoint);
                        }
                    }
                    theClient.Dispose();
                }
                catch (Exception ex)
                {
                    // Any exception in the download, write or parse steps ends up as one popup
                    // note with its message; the client is disposed on both paths.
                    string strCommand = string.Format("Command={0}:Data=(Client={1}||Note={2})", "ShowMessagePopup", clientTag, "Error: " + ex.Message);
                    SendCommand(strCommand, BuddyEndPoint);

                    theClient.Dispose();
                }
            }


        }

        /// <summary>
        /// Fetches &lt;fileType&gt;/&lt;clientTag&gt; and returns the reply as XML. It returns null
        /// for a non-success status or a reply containing FailedURI, while a network failure throws
        /// from .Result as AggregateException to the caller.
        /// </summary>
        public static System.Xml.XmlDocument GetConfig(string clientTag, string fileType)
        {
            HttpClient theClient = CreateClient(out string clientError);
            theClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            string relativeURL = fileType + "/" + clientTag;
            var response = theClient.GetAsync(relativeURL).Result;
            if (response.IsSuccessStatusCode)
            {
                string jsonString = response.Content.ReadAsStringAsync().Result;
                if (jsonString.Contains("FailedURI"))
                {
                    return null;
                }
                XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(jsonString);
                return XmlDoc;
            }
            else
                return null;
        }

        /// <summary>
        /// Posts the document's InnerXml as UTF-8 text/xml to PostConfig/&lt;clientTag&gt;. Only an
        /// exact 200 OK counts as success, so 201 or 204 return false.
        /// </summary>
        public static bool PostConfig(XmlDocument xmlDoc, string clientTag, string RootRegKey)
        {
            HttpClient theClient = CreateClient(out string clientError);
            string relativeURL = "PostConfig/" + clientTag;
            StringContent stringContent = new StringContent(xmlDoc.InnerXml, Encoding.UTF8, "text/xml");

            var response = theClient.PostAsync(relativeURL, stringContent).Result;
            if (response.StatusCode == HttpStatusCode.OK)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Posts the document to Mapping/GeoLocate and returns the JSON reply converted to XML,
        /// with the same null rules as GetConfig.
        /// </summary>
        public static XmlDocument GetGeoCodes(XmlDocument xmlDoc)
        {
            HttpClient theClient = CreateClient(out string clientError);
            string relativeURL = "Mapping/GeoLocate";
            StringContent stringContent = new StringContent(xmlDoc.InnerXml, Encoding.UTF8, "text/xml");

            var response = theClient.PostAsync(relativeURL, stringContent).Result;
            if (response.IsSuccessStatusCode)
            {
                string jsonString = response.Content.ReadAsStringAsync().Result;
                if (jsonString.Contains("FailedURI"))
                {
                    return null;
                }
                XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(jsonString);
                return XmlDoc;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds a client that sends the current Windows credentials when a server asks for
        /// authentication, accepts JSON and uses URL as its base address after SetURL re-reads the
        /// config files. Each call re-reads them, so a changed config takes effect on the next
        /// client. A failure in either step returns null with a prefixed message in error; the
        /// caller owns the returned client.
        /// </summary>
        public static HttpClient CreateClient(out string error)
        {
            error = "";
            HttpClient theClient = null;

            try
            {
                HttpClientHandler httphandler = new HttpClientHandler();
                httphandler.UseDefaultCredentials = true;
                theClient = new HttpClient(httphandler);

            }
            catch (Exception ex)
            {
                error = "Error loading settings: " + ex.Message;
                return null;
            }

            try
            {
                // A config file that cannot be loaded or parsed, or that lacks a required node,
                // makes SetURL throw, and the error is reported here as Error setting URL.
                SetURL();
                theClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                theClient.BaseAddress = new Uri(URL);
            }
            catch (Exception exi)
            {
                error = "Error setting URL: " + exi.Message;
                return null;
            }
            return theClient;
        }


        /// <summary>
        /// Downloads the application definition for a client tag and returns the files that need
        /// updating, with plain files first and at most one full-install file last. Null means the
        /// list is unknown: no client, a non-success status, a FailedURI reply or any exception
        /// while parsing. An empty list means the server was reached and nothing needs updating.
        /// </summary>
        static List<ClsFile> GetFilesForUpdate(string clientTag, string RootRegKey)
        {
            List<ClsFile> updatableFiles = null;

            HttpClient theClient = CreateClient(out string Error);

            string relativeURL = clientTag;

            try
            {
                var response = theClient.GetAsync(relativeURL).Result;
                if (response.IsSuccessStatusCode)
                {
                    string jsonString = response.Content.ReadAsStringAsync().Result;
                    if (jsonString.Contains("FailedURI"))
                    {
                        return null;
                    }
                    XmlDocument XmlDoc = JsonConvert.DeserializeXmlNode(jsonString);

                    //Location of the files within the filesystem relative to a given root
                    List<ClsDirectory> localDirectoryList = new List<ClsDirectory>();
                    // Directories map numeric Id attributes to local path text, so files can refer
                    // to them by LocalDirectoryId.
                    XmlNode listOfDirectories = XmlDoc.SelectSingleNode("VelraDex/ApplicationDefinition/DirectoryStructure");
                    if (listOfDirectories != null)
                    {
                        foreach (XmlNode directory in listOfDirectories.ChildNodes)
                        {
                            ClsDirectory localDirectory = new ClsDirectory
                            {
                                Id = Convert.ToInt32(directory.Attributes["Id"].Value),
                                DirectoryPath = directory.InnerText
                            };
                            localDirectoryList.Add(localDirectory);
                        }
                    }

                    List<ClsFile> listOfFilesOnServer = new List<ClsFile>();
                    XmlNode listOfFiles = XmlDoc.SelectSingleNode("VelraDex/ApplicationDefinition/Files");
                    if (listOfFiles != null)
                    {
                        foreach (XmlNode file in listOfFiles.ChildNodes)
                        {
                            // Id and LocalDirectoryId are required; the other attributes are
                            // optional and default to null or false.
                            int fileId = Convert.ToInt32(file.Attributes["Id"].Value);
                            int dirId = Convert.ToInt32(file.Attributes["LocalDirectoryId"].Value);

                            string VersionAvailable = null;
                            if (file.Attributes["Version"] != null)
                                VersionAvailable = file.Attributes["Version"].Value;

                            DateTime? lastWriteTimeAvailable = null;
                            if (file.Attributes["LastModifiedDate"] != null)
                                lastWriteTimeAvailable = Convert.ToDateTime(file.Attributes["LastModifiedDate"].Value).ToUniversalTime();

                            bool IsKeyVersionFile = false;
                            if (file.Attributes["IsKeyVersionFile"] != null)
                                IsKeyVersionFile = Convert.ToBoolean(file.Attributes["IsKeyVersionFile"].Value);

                            bool RequiresFullInstall = false;
                            if (file.Attributes["RequiresFullInstall"] != null)
                                RequiresFullInstall = Convert.ToBoolean(file.Attributes["RequiresFullInstall"].Value);

                            // A file whose LocalDirectoryId matches no directory gets a null
                            // Directory. FileName keeps only the last segment of ServerSource;
                            // e.g. a/b/x.dll gives x.dll.
                            ClsFile serverFile = new ClsFile
                            {
                                Id = fileId,
                                FileName = Path.GetFileName(file.Attributes["ServerSource"].Value),
                                VersionAvailable = VersionAvailable,

                                Directory = localDirectoryList.Where(d => d.Id == dirId).FirstOrDefault(),
                                LastWriteTimeAvailable = lastWriteTimeAvailable,
                                RequiresFullInstall = RequiresFullInstall,
                                IsKeyVersionFile = IsKeyVersionFile
                            };

                            listOfFilesOnServer.Add(serverFile);
                        }
                    }


                    // OrderBy is stable and false sorts before true, so plain files keep their
                    // server order and full-install files follow them; e.g. [F1, a, F2, b] becomes
                    // [a, b, F1, F2].
                    updatableFiles = listOfFilesOnServer.Where(f => f.NeedsUpdating).OrderBy(f => f.RequiresFullInstall).ToList();
                    //If more than one file requires the full install flag then keep only the last of them.
                    int FullInstallCount = updatableFiles.Where(f => f.RequiresFullInstall).Count();
                    // The loop removes full-install entries from the front until one remains. For
                    // [a, b, F1, F2, F3] with a count of 3, it removes F1 (count 2) and F2 (count
                    // 1), leaving [a, b, F3]. The i-- keeps the index on the element that slid
                    // into the removed slot.
                    if (FullInstallCount > 1)
                    {
                        for (int i = 0; i < updatableFiles.Count; i++)
                        {
                            if (updatableFiles[i].RequiresFullInstall)
                            {
                                updatableFiles.RemoveAt(i--);
                                if (--FullInstallCount == 1) break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // The null-conditional call covers the case where CreateClient returned null.
            theClient?.Dispose();
            return updatableFiles;
        }

        /// <summary>
        /// Sends the command as ASCII over UDP from the shared socket, so characters outside ASCII
        /// become '?'. Any failure, including creating the socket, is swallowed, so callers get no
        /// sign that a message was lost.
        /// </summary>
        public static void SendCommand(string command, IPEndPoint udpEndPoint)
        {
            try
            {
                if (udpSender == null)
                {
                    // The socket is bound to loopback on a port the system picks, and the
                    // broadcast option is enabled on it.
                    udpSender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    udpSender.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                    udpSender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                }

                byte[] Buffer;
                Buffer = Encoding.ASCII.GetBytes(command);
                udpSender.SendTo(Buffer, udpEndPoint);
            }
            catch (Exception)
            {
            }

        }


        /// <summary>
        /// Returns the ||-separated pairs inside Data=(...). For example,
        /// Command=X:Data=(Client=A||ShowBalloon=true) is cut after the first colon to
        /// Data=(Client=A||ShowBalloon=true). The six-character Data=( prefix and the final
        /// character are then dropped, leaving two pairs. The trims count characters without
        /// checking them, so input must have that prefix and end with ')', and values must not
        /// contain ||.
        /// </summary>
        public static string[] GetKeyValuePairs(string data)
        {
            string[] seperator = {
                                    "||"
                                 };
            //In case the entire command string is passed in instead of only the paramters
            if (data.StartsWith("Command"))
            {
                // Only the first colon counts, so later colons inside values, such as drive-letter
                // paths, stay intact.
                data = data.Substring(data.IndexOf(":") + 1);
            }

            // The literal Data=null means no parameters and yields an empty array, which the
            // handlers treat as all defaults.
            if (data == "Data=null")
                return new string[0];

            //Remove the "Data=(" Bit
            data = data.Substring(6);

            //Remove the last ")" Bit
            data = data.Substring(0, data.Length - 1);
            // StringSplitOptions.None keeps empty entries; e.g. Data=() gives one empty string,
            // which matches no key.
            return data.Split(seperator, StringSplitOptions.None);
        }

        /// <summary>
        /// Applies up to two XML overrides of the scheme and host: the normal config file first,
        /// then the DEV file, so the DEV values win. Empty nodes leave the current value. Because
        /// the fields are static, an override stays in effect for the rest of the process even if
        /// the file is later removed.
        /// </summary>
        static void SetURL()
        {
            Assembly exe = Assembly.GetExecutingAssembly();
            string exePath = exe.Location;
            string exeDirectory = Path.GetDirectoryName(exePath);

            //Check the config file to override the base URL if the API has been moved anywhere.
            string configPath = exeDirectory + "\\AU_Config.xml";
            if (File.Exists(configPath))
            {
                XmlDocument configDoc = new XmlDocument();
                configDoc.Load(configPath);

                // Both nodes must exist; a missing one makes InnerText throw
                // NullReferenceException, which CreateClient reports.
                string configProtocol = configDoc.SelectSingleNode("AU_Configuration/Protocol").InnerText;
                string configURL = configDoc.SelectSingleNode("AU_Configuration/URL").InnerText;

                if (configProtocol != "") updateProtocol = configProtocol;
                if (configURL != "") updateSiteURL = configURL;

            }

            //Possible to override with a DEV config too but only if that file exists.
            string configPath2 = exeDirectory + "\\AU_Config_DEV.xml";
            if (File.Exists(configPath2))
            {
                XmlDocument configDoc = new XmlDocument();
                configDoc.Load(configPath2);

                string configProtocol = configDoc.SelectSingleNode("AU_Configuration/Protocol").InnerText;
                string configURL = configDoc.SelectSingleNode("AU_Configuration/URL").InnerText;

                if (configProtocol != "") updateProtocol = configProtocol;
                if (configURL != "") updateSiteURL = configURL;
            }
        }

    }
}
