/*
 * Checks the registry-facing helpers of Utils. These are reading the host's last-run version,
 * reading rules from a CLSID Settings key, registering an assembly's COM-visible classes, and
 * writing and removing the registration executable's CLSID layout. Each test builds its own keys
 * through TestRegistry or RecordingInfo and reads the results back directly.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using InventorRegistration;
using Microsoft.Win32;
using Xunit;

namespace InventorRegUtils.Tests
{
    /// <summary>
    /// Fixed GUID, so its CLSID path is known when this test assembly is registered.
    /// </summary>
    [ComVisible(true)]
    [Guid("7C2E9B41-0D5A-4E83-B6F1-93A4C8E2D517")]
    public class ComVisibleAddIn
    {
    }

    public class RegistryTests
    {
        /// <summary>
        /// The user's LastVersionRun wins unless it is empty, and then the machine's is used. The
        /// third row expects a RegistryVersion of 9.0 to yield "9.." whatever the LastVersionRun
        /// values are.
        /// </summary>
        [Theory]
        [InlineData("RegistryVersion25.0", "25.0.0", "24.0.0", "25.0.0")]
        [InlineData("RegistryVersion25.0", "", "24.0.0", "24.0.0")]
        [InlineData("RegistryVersion9.0", "25.0.0", "24.0.0", "9..")]
        public void LastInventorVersionRun_PrefersTheUserThenTheMachine(string registryVersion, string userLast, string machineLast, string expected)
        {
            TestRegistry.RecordHostRun(registryVersion, userLast, machineLast);
            Assert.Equal(expected, Utils.LastInventorVersionRun());
        }

        [Fact]
        public void LastInventorVersionRun_ReadsAnAbsentKeyAsEmpty()
        {
            TestRegistry.RecordHostRun("RegistryVersion25.0", "25.0.0", "24.0.0");
            // With the user key gone, the machine value 24.0.0 is returned.
            Registry.CurrentUser.DeleteSubKeyTree(TestRegistry.HostPath);
            Assert.Equal("24.0.0", Utils.LastInventorVersionRun());

            TestRegistry.RecordHostRun("RegistryVersion25.0", "25.0.0", "24.0.0");
            // With the machine key gone, the user value 25.0.0 is returned.
            Registry.LocalMachine.DeleteSubKeyTree(TestRegistry.HostPath);
            Assert.Equal("25.0.0", Utils.LastInventorVersionRun());
        }

        [Fact]
        public void GetRulesFromRegistry_ReadsRuleNamedValuesOnly()
        {
            using (RecordingInfo info = new RecordingInfo())
            {
                // Writes a rule by type name, one by the numeric name "2", and one value that is
                // not a rule.
                using (RegistryKey settings = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + info.GuidString + @"\Settings"))
                {
                    settings.SetValue("SupportedSoftwareVersionLessThan", "40..");
                    settings.SetValue("2", "25.0.0");
                    settings.SetValue("Other", "not a rule");
                }
                VersionSupportRule[] rules;
                Utils.GetRulesFromRegistry(info.GuidString, out rules);

                // Only two rules come back: "2" is read as an EqualTo rule, and "Other" is
                // skipped.
                Assert.Equal(2, rules.Length);
                Assert.Contains(rules, r => r.SupportType == VersionSupportType.SupportedSoftwareVersionLessThan && r.SoftwareVersion == "40..");
                Assert.Contains(rules, r => r.SupportType == VersionSupportType.SupportedSoftwareVersionEqualTo && r.SoftwareVersion == "25.0.0");

                using (RegistryKey settings = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + info.GuidString + @"\Settings"))
                {
                    settings.DeleteValue("SupportedSoftwareVersionLessThan");
                    settings.DeleteValue("2");
                }
                Utils.GetRulesFromRegistry(info.GuidString, out rules);
                // With no rule values left, the out array is null rather than empty.
                Assert.Null(rules);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RegisterDotNetAssemblies_WritesAndRemovesTheComVisibleClasses(bool bSetCodeBase)
        {
            Type addIn = typeof(ComVisibleAddIn);
            string guidStr = addIn.GUID.ToString("B");
            string[] files = { Path.GetFileName(addIn.Assembly.Location) };
            string directory = Path.GetDirectoryName(addIn.Assembly.Location);

            // Registers the whole test assembly, but only classes marked ComVisible(true) should
            // get keys.
            Utils.RegisterDotNetAssemblies(directory, files, true, bSetCodeBase);
            using (RegistryKey server = TestRegistry.OpenClsid(guidStr, @"\InprocServer32"))
            {
                Assert.Equal(addIn.FullName, TestRegistry.OpenClsid(guidStr).GetValue(""));
                Assert.Equal(addIn.FullName, server.GetValue("Class"));
                Assert.Equal(addIn.Assembly.FullName, server.GetValue("Assembly"));
                // The CodeBase value exists only when the flag is set, and otherwise it reads back
                // as null.
                Assert.Equal(bSetCodeBase ? addIn.Assembly.CodeBase : null, server.GetValue("CodeBase"));
            }
            // RegistryTests has no ComVisible attribute, so nothing is written under its GUID.
            Assert.Null(TestRegistry.OpenClsid(typeof(RegistryTests).GUID.ToString("B")));

            Utils.RegisterDotNetAssemblies(directory, files, false, bSetCodeBase);
            // Unregistering removes the class's whole CLSID tree.
            Assert.Null(TestRegistry.OpenClsid(guidStr));
        }

        [Fact]
        public void RegisterDotNetAssemblies_ThrowsOnAMissingAssembly()
        {
            // A file name that is not in the directory surfaces as FileNotFoundException instead
            // of being skipped.
            Assert.Throws<FileNotFoundException>(() =>
                Utils.RegisterDotNetAssemblies(Path.GetTempPath(), new[] { "Missing.dll" }, true, true));
        }

        [Fact]
        public void AddInRegistrationExeInfo_WritesTheDrawnLayoutAndRemovesIt()
        {
            using (RecordingInfo info = new RecordingInfo())
            {
                AddInRegistrationExeInfo.Register(info);

                Assert.Equal(info.DescriptiveName, TestRegistry.OpenClsid(info.GuidString).GetValue(""));
                Assert.Equal(info.DescriptiveName, TestRegistry.OpenClsid(info.GuidString, @"\Description").GetValue(""));
                // The implemented category is the subkey named by
                // Utils.InventorAddInRegistrationExeGuidStr.
                Assert.NotNull(TestRegistry.OpenClsid(info.GuidString, @"\Implemented Categories\" + Utils.InventorAddInRegistrationExeGuidStr));
                Assert.Equal(info.ExecutablePath, TestRegistry.OpenClsid(info.GuidString, @"\LocalServer32").GetValue(""));
                RegistryKey settings = TestRegistry.OpenClsid(info.GuidString, @"\Settings");
                // Each rule is stored as a value named after its support type, holding the version
                // string.
                Assert.Equal("10..", settings.GetValue("SupportedSoftwareVersionGreaterThan"));
                Assert.Equal("40..", settings.GetValue("SupportedSoftwareVersionLessThan"));

                AddInRegistrationExeInfo.Unregister(info);
                Assert.Null(TestRegistry.OpenClsid(info.GuidString));
                // A second Unregister on an already removed tree must not throw.
                AddInRegistrationExeInfo.Unregister(info);
            }
        }
    }
}
