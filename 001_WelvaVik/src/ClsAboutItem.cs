/*
 * Plain data holder with three settable strings: name, version and description.
 */
namespace WelvaVik
{
    public class ClsAboutItem
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
    }
}
