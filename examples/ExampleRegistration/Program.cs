/*
 * Builds the registration executable for ExampleAddIn. Main passes the command line and an
 * ExampleRegistrationInfo to Utils.DoAddInRegistration and returns its result as the exit code.
 * The info object supplies the name, GUID, path and version rules, and Register and Unregister do
 * the COM registration of this assembly.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using InventorRegistration;

namespace ExampleRegistration
{
    // The add-in class that this registration program registers for COM.
    [ComVisible(true)]
    [Guid("5D3C0A1E-8B47-4F2A-9C61-2E7B4D90A3F5")]
    public class ExampleAddIn
    {
    }

    internal class ExampleRegistrationInfo : IAddInRegistrationInfo
    {
        public string DescriptiveName
        {
            get { return "Example add-in registration"; }
        }
        public string GuidString
        {
            get { return "{B1F4E6D2-3A95-4C07-8E1B-6F2D9A4C7E30}"; }
        }
        public string ExecutablePath
        {
            // The path of this running assembly, so the registered server and the registered
            // add-in are the same file.
            get { return Assembly.GetExecutingAssembly().Location; }
        }
        public VersionSupportRule[] SupportedVersions
        {
            get
            {
                // Per the tests, every rule must hold and empty parts match anything, so a major
                // version above 10 and below 40 passes.
                return new VersionSupportRule[] {
                    new VersionSupportRule(VersionSupportType.SupportedSoftwareVersionGreaterThan, "10.."),
                    new VersionSupportRule(VersionSupportType.SupportedSoftwareVersionLessThan, "40..") };
            }
        }
        public void Register()
        {
            _RegisterAddIn(true);
        }
        public void Unregister()
        {
            _RegisterAddIn(false);
        }

        private void _RegisterAddIn(bool bRegister)
        {
            // Passing true for the last argument writes the assembly's CodeBase under
            // InprocServer32, which the end-to-end test checks.
            Utils.RegisterDotNetAssemblies(Path.GetDirectoryName(ExecutablePath),
                new string[] { Path.GetFileName(ExecutablePath) }, bRegister, true);
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            return Utils.DoAddInRegistration(args, new ExampleRegistrationInfo());
        }
    }
}
