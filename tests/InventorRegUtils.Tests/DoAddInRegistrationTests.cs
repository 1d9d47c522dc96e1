/*
 * Drives Utils.DoAddInRegistration through its command-line switches and checks the exit code, the
 * CLSID keys left in the registry, and the calls recorded on a RecordingInfo. Most tests first
 * write a host run so the last-run version is known. RecordingInfo's Dispose removes its CLSID
 * tree after each test that uses it.
 */
using System.IO;
using System.Reflection;
using ExampleRegistration;
using InventorRegistration;
using Xunit;

namespace InventorRegUtils.Tests
{
    public class DoAddInRegistrationTests
    {
        [Fact]
        public void ExampleProgram_InstallsAndUninstallsAfterAHostRun()
        {
            // Invokes the host program's entry point with 25.0.0, recording a last run that the
            // example's rules accept.
            Assembly.Load("CadHost").EntryPoint.Invoke(null, new object[] { new[] { "25.0.0" } });
            MethodInfo main = typeof(ExampleAddIn).Assembly.EntryPoint;
            string programGuid = "{B1F4E6D2-3A95-4C07-8E1B-6F2D9A4C7E30}";
            string addInGuid = typeof(ExampleAddIn).GUID.ToString("B");

            // Runs the example program's Main. Exit code 0 is success, and the tests below expect
            // 1 on failure.
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/install" } }));
            Assert.NotNull(TestRegistry.OpenClsid(programGuid, @"\LocalServer32"));
            // The add-in class must carry the assembly's CodeBase, written because the example
            // passes true for the code-base flag.
            Assert.Equal(typeof(ExampleAddIn).Assembly.CodeBase, TestRegistry.OpenClsid(addInGuid, @"\InprocServer32").GetValue("CodeBase"));

            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/uninstall" } }));
            Assert.Null(TestRegistry.OpenClsid(programGuid));
            Assert.Null(TestRegistry.OpenClsid(addInGuid));
        }

        [Fact]
        public void InstallAndUninstall_WriteAndRemoveTheEntryButInstallLeavesAnUnsupportedHostAlone()
        {
            // 45.0.0 fails the LessThan 40 rule, so install should write the LocalServer32 entry
            // but must not call Register.
            TestRegistry.RecordHostRun("RegistryVersion45.0.0", "45.0.0", "45.0.0");
            using (RecordingInfo info = new RecordingInfo())
            {
                // Upper-case switches are accepted here, as lower-case ones are in the test above.
                Assert.Equal(0, Utils.DoAddInRegistration(new[] { "/INSTALL" }, info));
                Assert.NotNull(TestRegistry.OpenClsid(info.GuidString, @"\LocalServer32"));
                Assert.Empty(info.RegisterDirectories);

                Assert.Equal(0, Utils.DoAddInRegistration(new[] { "/UNINSTALL" }, info));
                Assert.Null(TestRegistry.OpenClsid(info.GuidString));
                Assert.Equal(1, info.UnregisterCalls);
            }
        }

        [Fact]
        public void UsingConfig_RegistersInThatDirectoryAndReturnsToTheOldOne()
        {
            string before = Directory.GetCurrentDirectory();
            // A trailing slash is trimmed so config can equal the directory string that Register
            // records.
            string config = Path.GetTempPath().TrimEnd('/');
            RecordingInfo info = new RecordingInfo();

            Assert.Equal(0, Utils.DoAddInRegistration(new[] { "/usingConfig=" + config }, info));
            // Register records the current directory, so a single entry equal to config shows the
            // switch changed directory before the call. The next assert shows the old directory
            // was restored.
            Assert.Equal(config, Assert.Single(info.RegisterDirectories));
            Assert.Equal(before, Directory.GetCurrentDirectory());
        }

        [Fact]
        public void Version_RegistersWhateverTheStoredRulesSay()
        {
            using (RecordingInfo info = new RecordingInfo())
            {
                // Writes the rules under the CLSID before a run whose only argument is a bare
                // version.
                AddInRegistrationExeInfo.Register(info);
                Assert.Equal(0, Utils.DoAddInRegistration(new[] { "45.0.0" }, info));
                Assert.Single(info.RegisterDirectories);
            }
        }

        [Fact]
        public void Failures_ReturnOne()
        {
            TestRegistry.RecordHostRun("RegistryVersion25.0.0", "25.0.0", "25.0.0");
            using (RecordingInfo info = new RecordingInfo())
            {
                // Both an empty argument list and two switches at once return 1 and never reach
                // Register.
                Assert.Equal(1, Utils.DoAddInRegistration(new string[0], info));
                Assert.Equal(1, Utils.DoAddInRegistration(new[] { "/install", "/uninstall" }, info));
                Assert.Empty(info.RegisterDirectories);

                // An exception from Register comes back as exit code 1 instead of reaching the
                // test.
                info.RegisterThrows = true;
                Assert.Equal(1, Utils.DoAddInRegistration(new[] { "/install" }, info));
            }
        }
    }
}
