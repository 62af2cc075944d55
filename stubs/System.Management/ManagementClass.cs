// Stand-in for WMI (System.Management), a Windows host service that these machines lack: Mono's own
// ManagementClass throws NotImplementedException when it is built. The service only builds one, so this
// holds just that constructor. The service references it instead of the framework's System.Management
// when it is not built on Windows.
namespace System.Management
{
    public class ManagementClass
    {
        public ManagementClass(string path)
        {
        }
    }
}
