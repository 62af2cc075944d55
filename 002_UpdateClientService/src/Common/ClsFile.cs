using System;
using System.Diagnostics;
using System.IO;

namespace Common
{
    /// <summary>
    /// A file that the update server offers, and where it goes on this machine.
    /// </summary>
    public class ClsFile
    {
        public int Id { get; set; }
        public ClsDirectory Directory { get; set; }
        public string FileName { get; set; }
        public string VersionAvailable { get; set; }
        public DateTime? LastWriteTimeAvailable { get; set; }
        public bool RequiresFullInstall { get; set; }
        public bool IsKeyVersionFile { get; set; }

        public string FullPath
        {
            get { return Path.Combine(Directory.DirectoryPath, FileName); }
        }

        /// <summary>
        /// Worked out on every read, so a file written since the last read is judged as it now stands.
        /// </summary>
        public bool NeedsUpdating
        {
            get
            {
                if (!File.Exists(FullPath))
                    return true;

                if (VersionAvailable != null)
                {
                    try
                    {
                        return new Version(FileVersionInfo.GetVersionInfo(FullPath).FileVersion) < new Version(VersionAvailable);
                    }
                    catch (Exception)
                    {
                        //The file's own version can't be read, so it is replaced.
                        return true;
                    }
                }

                return File.GetLastWriteTimeUtc(FullPath) != LastWriteTimeAvailable;
            }
        }
    }
}
