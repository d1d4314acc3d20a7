// Stand-in for the product's installer, which can't be had: records its own
// assembly version (build with -p:Version=X.Y.Z) as the installed DisplayVersion.
using System.Reflection;
using Microsoft.Win32;

namespace Setup
{
    static class Program
    {
        static void Main()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Garmefen"))
            {
                key.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            }
        }
    }
}
