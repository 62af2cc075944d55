namespace WelvaVik
{
    /// <summary>
    /// A client tag that BuddyApp shows updates for, and the registry key its product keeps its settings under.
    /// </summary>
    public class AppUpdateItem
    {
        public string Name { get; set; }
        public string ClientRegKeyRootName { get; set; }
    }
}
