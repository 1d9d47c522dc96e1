// Stand-in for the CAD host application, which does not run here. "CadHost <version>" records a run
// of that version as the host does when it starts, under the key that Utils.LastInventorVersionRun reads.
using Microsoft.Win32;

namespace CadHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string regPath = @"Software\Autodesk\Inventor\Current Version";
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(regPath))
            {
                user.SetValue("RegistryVersion", "RegistryVersion" + args[0]);
                user.SetValue("LastVersionRun", args[0]);
            }
            using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(regPath))
            {
                machine.SetValue("LastVersionRun", args[0]);
            }
        }
    }
}
