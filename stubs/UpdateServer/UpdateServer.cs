// Stand-in for the update server, which these machines can't reach: a small HttpListener server on loopback
// that answers what ClsAutoUpdate and BuddyApp's Installers window ask, worked out from a data folder.
// Each answer is the JSON that JsonConvert.SerializeXmlNode makes of the XML that the client reads back.
//
// The data folder holds one folder per client tag, each with an Application.xml and the files it serves:
//   <Application>
//     <DirectoryStructure><Directory Id="1">folder on the client</Directory></DirectoryStructure>
//     <Files><File Id="1" LocalDirectoryId="1" ServerSource="file in this folder" IsKeyVersionFile="true" RequiresFullInstall="false" /></Files>
//     <Installer LocalDirectoryId="1" ServerSource="Setup.msi" Name="" Description="" CanAutoUpdate="true" ShowLicenceAgreement="true" Icon="" />
//     <VersionControl Heading="" PathFromCommonApplicationData=""><Version Version="" Date="">...</Version></VersionControl>
//   </Application>
//
// Usage: UpdateServer.exe port dataFolder
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;

namespace UpdateServer
{
    public class UpdateServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly string dataFolder;
        const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'"; //Whole seconds in UTC, which every file system keeps.

        public UpdateServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        static void Main(string[] args)
        {
            new UpdateServer(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Update server stand-in on http://localhost:" + args[0] + "/ serving " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Answer(context));
                    }
                }
                catch (Exception) { } //The listener was stopped.
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Answer(HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            XmlDocument answer = null;
            try
            {
                if (parts.Length == 1)
                    answer = ApplicationDefinition(parts[0]);
                else if (parts.Length == 2 && parts[0] == "VersionHistory")
                    answer = VersionHistory(parts[1]);
                else if (parts.Length == 2 && parts[0] == "Installers")
                    answer = InstallerDefinitions(parts[1]);
                else if (parts.Length == 2)
                    answer = FileAnswer(parts[0], int.Parse(parts[1]));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(context.Request.Url + ": " + ex.Message);
            }

            string json = answer != null ? JsonConvert.SerializeXmlNode(answer) : JsonConvert.SerializeObject(new { FailedURI = context.Request.Url.AbsolutePath });
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.SendChunked = body.Length > 65536; //A larger answer is streamed in chunks, with no length, as a server does once its output buffer fills.
            if (!context.Response.SendChunked)
                context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The tag's Application.xml; null for a tag that this server doesn't know.
        /// </summary>
        XmlElement Application(string tag)
        {
            string path = Path.Combine(dataFolder, tag, "Application.xml");
            if (!File.Exists(path))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc.DocumentElement;
        }

        /// <summary>
        /// A new answer VelraDex/{name}; the element named is returned.
        /// </summary>
        static XmlNode VelraDex(string name)
        {
            XmlDocument doc = new XmlDocument();
            return doc.AppendChild(doc.CreateElement("VelraDex")).AppendChild(doc.CreateElement(name));
        }

        XmlDocument ApplicationDefinition(string tag)
        {
            XmlElement application = Application(tag);
            if (application == null)
                return null;

            XmlNode definition = VelraDex("ApplicationDefinition");
            XmlDocument doc = definition.OwnerDocument;
            definition.AppendChild(doc.ImportNode(application.SelectSingleNode("DirectoryStructure"), true));
            XmlNode files = definition.AppendChild(doc.CreateElement("Files"));
            foreach (XmlElement file in application.SelectNodes("Files/File"))
            {
                XmlElement served = (XmlElement)files.AppendChild(doc.ImportNode(file, true));
                string source = Path.Combine(dataFolder, tag, file.GetAttribute("ServerSource"));
                served.SetAttribute("LastModifiedDate", File.GetLastWriteTimeUtc(source).ToString(DateFormat));
                string version = FileVersionInfo.GetVersionInfo(source).FileVersion;
                if (!string.IsNullOrEmpty(version))
                    served.SetAttribute("Version", version);
            }
            return doc;
        }

        /// <summary>
        /// One file with its bytes and where it goes on the client; Id 0 is the tag's installer.
        /// </summary>
        XmlDocument FileAnswer(string tag, int id)
        {
            XmlElement application = Application(tag);
            XmlElement file = (XmlElement)(id == 0 ? application?.SelectSingleNode("Installer") : application?.SelectSingleNode("Files/File[@Id='" + id + "']"));
            if (file == null)
                return null;

            string source = Path.Combine(dataFolder, tag, file.GetAttribute("ServerSource"));
            string directory = application.SelectSingleNode("DirectoryStructure/Directory[@Id='" + file.GetAttribute("LocalDirectoryId") + "']").InnerText;

            XmlNode answer = VelraDex("File");
            XmlDocument doc = answer.OwnerDocument;
            answer.AppendChild(doc.CreateElement("LastModifiedDate")).InnerText = File.GetLastWriteTimeUtc(source).ToString(DateFormat);
            answer.AppendChild(doc.CreateElement("FileStream")).InnerText = Convert.ToBase64String(File.ReadAllBytes(source));
            answer.AppendChild(doc.CreateElement("FullFilePath")).InnerText = Path.Combine(directory, Path.GetFileName(source));
            return doc;
        }

        /// <summary>
        /// The tag's VersionControl; an empty answer for a tag that has none.
        /// </summary>
        XmlDocument VersionHistory(string tag)
        {
            XmlElement application = Application(tag);
            if (application == null)
                return null;
            XmlDocument doc = new XmlDocument();
            XmlNode history = application.SelectSingleNode("VersionControl");
            if (history != null)
                doc.AppendChild(doc.ImportNode(history, true));
            return doc;
        }

        /// <summary>
        /// Every product in the data folder that has an installer.
        /// </summary>
        XmlDocument InstallerDefinitions(string tag)
        {
            if (Application(tag) == null)
                return null;

            XmlNode definitions = VelraDex("InstallerDefinitions");
            XmlDocument doc = definitions.OwnerDocument;
            foreach (string folder in Directory.GetDirectories(dataFolder).OrderBy(f => f))
            {
                string product = Path.GetFileName(folder);
                XmlElement installer = (XmlElement)Application(product)?.SelectSingleNode("Installer");
                if (installer == null)
                    continue;
                XmlNode definition = definitions.AppendChild(doc.CreateElement("Installer"));
                definition.AppendChild(doc.CreateElement("Tag")).InnerText = product;
                foreach (string name in new[] { "Name", "Description", "CanAutoUpdate", "ShowLicenceAgreement", "Icon" })
                    definition.AppendChild(doc.CreateElement(name)).InnerText = installer.GetAttribute(name);
            }
            return doc;
        }
    }
}
