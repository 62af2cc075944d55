namespace Common
{
    /// <summary>
    /// A folder on this machine that update files are written to, as the server's DirectoryStructure lists it.
    /// </summary>
    public class ClsDirectory
    {
        public int Id { get; set; }
        public string DirectoryPath { get; set; }
    }
}
