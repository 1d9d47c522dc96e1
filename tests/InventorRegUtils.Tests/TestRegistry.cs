/*
 * Provides the shared fixtures: helpers that write the host's last-run values and open CLSID keys,
 * and RecordingInfo, an IAddInRegistrationInfo that logs Register and Unregister calls.
 * RecordingInfo uses a fresh GUID per instance, and its Dispose deletes that CLSID tree. This
 * keeps tests from seeing each other's keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InventorRegistration;
using Microsoft.Win32;
using Xunit;

// The tests share the host's keys in the registry and the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InventorRegUtils.Tests
{
    internal static class TestRegistry
    {
        /// <summary>
        /// Same key path the CadHost program writes.
        /// </summary>
        internal const string HostPath = @"Software\Autodesk\Inventor\Current Version";

        // Writes the values that Utils.LastInventorVersionRun reads, as the host leaves them.
        internal static void RecordHostRun(string registryVersion, string userLastVersionRun, string machineLastVersionRun)
        {
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(HostPath))
            {
                user.SetValue("RegistryVersion", registryVersion);
                user.SetValue("LastVersionRun", userLastVersionRun);
            }
            using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(HostPath))
            {
                machine.SetValue("LastVersionRun", machineLastVersionRun);
            }
        }

        /// <summary>
        /// subKey must begin with a backslash. Returns null when the key is absent, which the tests
        /// use to assert removal.
        /// </summary>
        internal static RegistryKey OpenClsid(string guidStr, string subKey = "")
        {
            return Registry.ClassesRoot.OpenSubKey(@"CLSID\" + guidStr + subKey);
        }
    }

    // The library's caller hands this in; this one records the calls made on it.
    internal sealed class RecordingInfo : IAddInRegistrationInfo, IDisposable
    {
        /// <summary>
        /// New GUID in brace form per instance, so registry entries from different tests never
        /// collide.
        /// </summary>
        private readonly string m_guidString = Guid.NewGuid().ToString("B");
        /// <summary>
        /// One entry per Register call, holding the current directory at that moment.
        /// </summary>
        internal readonly List<string> RegisterDirectories = new List<string>();
        internal int UnregisterCalls;
        /// <summary>
        /// When set, Register throws instead of recording, to test how failures are reported.
        /// </summary>
        internal bool RegisterThrows;

        public string DescriptiveName
        {
            get { return "Recording add-in"; }
        }
        public string GuidString
        {
            get { return m_guidString; }
        }
        public string ExecutablePath
        {
            // Never read as a file by these tests; it is only written to LocalServer32 and
            // compared.
            get { return "/opt/recording/Registration.exe"; }
        }
        public VersionSupportRule[] SupportedVersions
        {
            get
            {
                return new VersionSupportRule[] {
                    new VersionSupportRule(VersionSupportType.SupportedSoftwareVersionGreaterThan, "10.."),
                    new VersionSupportRule(VersionSupportType.SupportedSoftwareVersionLessThan, "40..") };
            }
        }
        public void Register()
        {
            if (RegisterThrows)
                throw new InvalidOperationException("Register failed");
            RegisterDirectories.Add(Directory.GetCurrentDirectory());
        }
        public void Unregister()
        {
            UnregisterCalls++;
        }

        public void Dispose()
        {
            // The false argument keeps deletion from throwing when the tree was never created or
            // is already gone.
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + m_guidString, false);
        }
    }
}
