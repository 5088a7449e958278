using Microsoft.Win32;
using System.ServiceProcess;

namespace DaldeRel
{
    public static class SvcHelper
    {
        // The service's Start value in the registry takes the numbers of ServiceStartMode.
        public static void ChangeStartMode(ServiceController svc, ServiceStartMode mode)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc.ServiceName, true))
                key.SetValue("Start", (int)mode, RegistryValueKind.DWord);
        }
    }
}
