/*
 * Registers and unregisters a COM add-in and decides whether it applies to a host version. Version
 * strings of the form "major.minor.build" become three-byte vectors, which each VersionSupportRule
 * tests component by component, with 255 or an empty part acting as a wildcard.
 * DoAddInRegistration parses the command line and drives RegistrationExeUtil, which writes the
 * CLSID keys through AddInRegistrationExeInfo and then calls back into the caller's
 * IAddInRegistrationInfo. On install the add-in itself is registered only when the last-run host
 * version, read from HKCU with an HKLM fallback, satisfies every rule.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Permissions;


namespace InventorRegistration
{
    public enum VersionSupportType
    {
        SupportedSoftwareVersionLessThan = 0,
        SupportedSoftwareVersionGreaterThan,
        SupportedSoftwareVersionEqualTo,
        SupportedSoftwareVersionNotEqualTo
    };

    /// <summary>
    /// A comparison type paired with a version string, parsed once into m_bytes at construction so
    /// each test only compares bytes.
    /// </summary>
    public struct VersionSupportRule
    {
        /// <summary>
        /// Marks a component that matches anything; an empty segment and a literal "255" both parse
        /// to this value.
        /// </summary>
        private const byte kWildCard = 255;

        private VersionSupportType m_supportType;
        private string m_softwareVersion;
        /// <summary>
        /// Three components, major first, filled by _FillOutByteVec in the constructor.
        /// </summary>
        private byte[] m_bytes;
        /// <summary>
        /// Writes the parsed components into oVec, which must already hold at least three bytes;
        /// every caller here passes a fresh three-byte array.
        /// </summary>
        internal static void _FillOutByteVec(string softwareVersion, ref byte[] oVec)
        {
            string[] parts = softwareVersion.Split('.');
            // Anything other than exactly three dot-separated parts leaves oVec unchanged rather
            // than throwing.
            if (parts.Length != 3)
            {
                return;
            }
            for (int i = 0; i < 3; ++i)
            {
                string segment = parts[i];
                // byte.Parse throws FormatException on non-numeric text and OverflowException
                // above 255, and neither is caught here, so one bad segment fails the whole parse.
                // Example: "10..5" gives 10, 255, 5.
                oVec[i] = (segment == null || segment == string.Empty) ? kWildCard : byte.Parse(segment);
            }

        }

        public VersionSupportRule(VersionSupportType type, string softwareVersion)
        {
            m_supportType = type;
            m_softwareVersion = softwareVersion;
            m_bytes = new byte[3];
            _FillOutByteVec(m_softwareVersion, ref m_bytes);
        }

        public VersionSupportType SupportType
        {
            get { return m_supportType; }
        }
        public string SoftwareVersion
        {
            get { return m_softwareVersion; }
        }

        /// <summary>
        /// A wildcard on either side passes the component; otherwise the comparison named by
        /// m_supportType decides it.
        /// </summary>
        private bool _RuleSupportsComponent(byte ruleComponent, byte versionComponent)
        {
            switch (m_supportType)
            {
                case InventorRegistration.VersionSupportType.SupportedSoftwareVersionLessThan:
                    return (ruleComponent == kWildCard || versionComponent == kWildCard || versionComponent < ruleComponent);
                case InventorRegistration.VersionSupportType.SupportedSoftwareVersionGreaterThan:
                    return (ruleComponent == kWildCard || versionComponent == kWildCard || versionComponent > ruleComponent);
                case InventorRegistration.VersionSupportType.SupportedSoftwareVersionEqualTo:
                    return (ruleComponent == kWildCard || versionComponent == kWildCard || versionComponent == ruleComponent);
                case InventorRegistration.VersionSupportType.SupportedSoftwareVersionNotEqualTo:
                    return (ruleComponent == kWildCard || versionComponent == kWildCard || versionComponent != ruleComponent);
                default:
                    return false;
            }
        }


        /// <summary>
        /// Every component must pass on its own, so this is not a lexicographic version comparison.
        /// With LessThan "10.255.255", "9.0.1" passes (9 &lt; 10, then two wildcards) and "11.0.0"
        /// fails; with LessThan "10.5.0", "9.7.0" fails because 7 is not below 5.
        /// </summary>
        internal bool _Supports(byte[] versionBytes)
        {
            for (int i = 0; i < 3; ++i)
            {
                byte ruleComponent = m_bytes[i];
                byte versionComponent = versionBytes[i];

                if (!_RuleSupportsComponent(ruleComponent, versionComponent))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Parses the version exactly as the rule string was parsed, so the wildcard and three-part
        /// handling apply to both sides.
        /// </summary>
        public bool Supports(string version)
        {
            byte[] bytes = new byte[3];
            _FillOutByteVec(version, ref bytes);

            return _Supports(bytes);
        }
    }

    //regular utilities
    public sealed class Utils
    {
        /// <summary>
        /// Category GUID written under Implemented Categories of each registered add-in's CLSID
        /// key.
        /// </summary>
        public static string InventorAddInRegistrationExeGuidStr = "{E956B1CC-1AA4-41c6-A40C-687B4A4AE0E9}";
        public static string InventorAddInGuidStr = "{39AD2B5C-7A29-11D6-8E0A-0010B541CAA8}";

        private Utils() { }

        /// <summary>
        /// Reads HKCU first and HKLM second; the permission asserts cover exactly those two keys.
        /// </summary>
        [RegistryPermission(SecurityAction.Assert,
    Read= @"HKEY_LOCAL_MACHINE\Software\Autodesk\Inventor\Current Version")]
        [RegistryPermission(SecurityAction.Assert,
            Read = @"HKEY_CURRENT_USER\Software\Autodesk\Inventor\Current Version")]
        public static string LastInventorVersionRun()
        {
            string regPath = @"Software\Autodesk\Inventor\Current Version";
            try
            {
                // If the key is absent OpenSubKey returns null, and its values read as empty.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath);

                // Attempt to get the RegistryVersion for the current user
                string RegistryVersion = (key == null) ? string.Empty : (string)key.GetValue("RegistryVersion", string.Empty);
                // Only values carrying the "RegistryVersion" prefix are examined for an old major
                // version; the remainder after the prefix is the dotted version.
                if (RegistryVersion.StartsWith("RegistryVersion"))
                {
                    // A RegistryVersion earlier than version 10 is reported by its
                    // major version only.
                    string version = RegistryVersion.Substring("RegistryVersion".Length);
                    string[] segments = version.Split('.');
                    try
                    {
                        // "9.1" gives major 9, so the method returns "9..", which _FillOutByteVec
                        // turns into 9, 255, 255; the wildcards let minor and build pass any rule.
                        // A non-numeric or over-255 major falls through to the LastVersionRun
                        // lookup.
                        byte major = byte.Parse(segments[0]);
                        if (major < 10)
                        {
                            // key is not null here, since a null key yields an empty
                            // RegistryVersion that cannot match the prefix.
                            key.Close();
                            return segments[0] + ".." ;
                        }
                    }
                    catch (FormatException){}
                    catch (System.OverflowException) { }

                }

                // Get the LastVersionRun hkcu
                string LastVersionRunHKCU = (key == null) ? string.Empty : (string)key.GetValue("LastVersionRun",
                                string.Empty);
                // Closed only after both HKCU values are read; the early return above closes it on
                // its own path.
                if (key != null) key.Close();

                // Get the same value from HKLM to fall back on when HKCU has none.
                RegistryKey key2 = Registry.LocalMachine.OpenSubKey(regPath);
                string LastVersionRun = (key2 == null) ? string.Empty : (string)key2.GetValue("LastVersionRun",
                                string.Empty);
                if (key2 != null) key2.Close();

                // HKCU takes precedence
                if (LastVersionRunHKCU == string.Empty && LastVersionRun != string.Empty)
                    LastVersionRunHKCU = LastVersionRun;

                // Empty when neither hive has the value; ArgumentException and SecurityException
                // from the registry also produce an empty string.
                return LastVersionRunHKCU;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
            catch (System.Security.SecurityException)
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// For each relative path, loads the assembly from baseDirectory and registers or
        /// unregisters its COM types through RegistrationServices; with bSetCodeBase the assembly's
        /// file location is also recorded. A load failure throws and stops the loop, leaving
        /// earlier assemblies already processed.
        /// </summary>
        public static void RegisterDotNetAssemblies(string baseDirectory, string[] relativePathsToAssemblies, bool bRegister, bool bSetCodeBase)
        {
            RegistrationServices reg = new RegistrationServices();

            foreach (string relPath in relativePathsToAssemblies)
            {
                System.Reflection.Assembly a = System.Reflection.Assembly.LoadFrom(baseDirectory + "\\" + relPath);
                if (bRegister)
                {
                    AssemblyRegistrationFlags flags = bSetCodeBase ? AssemblyRegistrationFlags.SetCodeBase : AssemblyRegistrationFlags.None;
                    reg.RegisterAssembly(a, flags);
                }
                else
                {
                    reg.UnregisterAssembly(a);
                }
            }
        }

        /// <summary>
        /// The version is parsed once and every rule must accept it; an empty rules array accepts
        /// any version.
        /// </summary>
        public static bool RulesSupportVersion(string version, VersionSupportRule[] rules)
        {
            byte[] versionBytes = new byte[3];
            VersionSupportRule._FillOutByteVec(version, ref versionBytes);

            foreach (VersionSupportRule rule in rules)
            {
                if (!rule._Supports(versionBytes))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the Settings values written by AddInRegistrationExeInfo.Register, turning each
        /// value name back into a VersionSupportType and its data into the rule's version string.
        /// </summary>
        public static void GetRulesFromRegistry(string guidStr, out VersionSupportRule[] oRules)
        {
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(
                @"CLSID\" + guidStr + @"\Settings");
            string[] valNames = key.GetValueNames();

            int[] ruleTypes = new int[valNames.Length];
            int RULE_TYPE_FAIL_VALUE = (-1);
            int validRules = 0;
            // First pass: names that Enum.Parse rejects are marked -1, so the second pass can skip
            // them while the output array is sized exactly from validRules.
            for (int i = 0; i < valNames.Length; ++i)
            {
                try
                {
                    string valName = valNames[i];
                    VersionSupportType type = (VersionSupportType)Enum.Parse(typeof(VersionSupportType), valName);
                    ruleTypes[i] = (int)type;
                    validRules++;
                }
                catch (Exception)
                {
                    ruleTypes[i] = RULE_TYPE_FAIL_VALUE;
                }

            }
            // oRules is null, not empty, when no value name matched a support type, so callers
            // must check for null.
            if (validRules > 0)
            {
                oRules = new VersionSupportRule[validRules];
                int currentlyFilledInRules = 0;
                for (int i = 0; i < valNames.Length; ++i)
                {
                    if (ruleTypes[i] != RULE_TYPE_FAIL_VALUE)
                    {
                        VersionSupportRule outputRule = new VersionSupportRule(
                                        (VersionSupportType)ruleTypes[i], (string)key.GetValue(valNames[i]));

                        oRules[currentlyFilledInRules++] = outputRule;
                    }
                }
            }
            else
            {
                oRules = null;
            }
        }

        // To use this function, make a "main" within your registration program that does nothing other 
        // than call this function and return its result.
        public static int DoAddInRegistration(string[] args, IAddInRegistrationInfo info)
        {
            // Exit code 0 on success; 1 when there is not exactly one argument or any step throws.
            try
            {
                RegistrationExeUtil exeUtil = new RegistrationExeUtil(info);
                if (args.Length != 1)
                {
                    return 1;
                }
                // Case-insensitive, so "/INSTALL" also matches. Any argument other than the two
                // switches goes to RegistrationExeUtil.Register, for example "/usingConfig="
                // followed by a directory.
                if (string.Compare(args[0], "/install", true) == 0) // ignore case
                {
                    exeUtil.Install();
                }
                else if (string.Compare(args[0], "/uninstall", true) == 0) // ignore case
                {
                    exeUtil.Uninstall();
                }
                else
                {
                    exeUtil.Register(args[0]);
                }
                return 0;
            }
            catch (System.Exception)
            {
                return 1;
            }
        }
    };

    //utilities for the server exe
    public sealed class AddInRegistrationExeInfo
    {

    /*
    HKEY_CLASSES_ROOT 
        CLSID
            {GuidString}
                (Default) = DescriptiveName
            Description
                (Default) = DescriptiveName
            Implemented Categories
                {E956B1CC-1AA4-41c6-A40C-687B4A4AE0E9}
            LocalServer32
                (Default) = ExecutablePath
            Settings
                SupportedSoftwareVersionLessThan = 10.255.255
                SupportedSoftwareVersionGreaterThan = 7.255.255 
     
      */
        [RegistryPermission(SecurityAction.Assert,
    Write = @"HKEY_CLASSES_ROOT\CLSID")]
        public static void Register(IAddInRegistrationInfo info)
        { 
            // Creates or opens the add-in's CLSID key and the subkeys laid out above; CreateSubKey
            // opens keys that already exist, so rerunning overwrites values rather than failing.
            RegistryKey baseKey = Registry.ClassesRoot.CreateSubKey("CLSID\\" + info.GuidString);
            baseKey.SetValue("", info.DescriptiveName);
            using (RegistryKey description = baseKey.CreateSubKey("Description"))
            {
                description.SetValue("", info.DescriptiveName);
            }
            using (RegistryKey implementedCategories = baseKey.CreateSubKey("Implemented Categories"))
            {
                implementedCategories.CreateSubKey(Utils.InventorAddInRegistrationExeGuidStr);
            }
            using (RegistryKey localServer32 = baseKey.CreateSubKey("LocalServer32"))
            {
                localServer32.SetValue("", info.ExecutablePath);
            }
            using (RegistryKey settings = baseKey.CreateSubKey("Settings"))
            {
                VersionSupportRule[] supportedVersions = info.SupportedVersions;
                foreach (VersionSupportRule rule in supportedVersions)
                {
                    // Value names are support-type names, so two rules of the same type share one
                    // value and the later rule's version wins.
                    settings.SetValue(rule.SupportType.ToString(), rule.SoftwareVersion);
                }
            }
        }

        [RegistryPermission(SecurityAction.Assert,
    ViewAndModify = @"HKEY_CLASSES_ROOT\CLSID")]
        public static void Unregister(IAddInRegistrationInfo info)
        {
            try
            {
                // DeleteSubKeyTree throws ArgumentException when the key does not exist;
                // swallowing it lets uninstall run when the add-in was never registered or was
                // already removed.
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + info.GuidString);
            }
            catch (ArgumentException)
            { }
            catch (System.Security.SecurityException)
            { }
        }
        
    };


    // a registration exe helper object

    // utilities for the registration exe
    internal class RegistrationExeUtil
    {
        /// <summary>
        /// Supplied by the registration exe; its Register and Unregister perform the add-in's own
        /// registration.
        /// </summary>
        private IAddInRegistrationInfo m_info;
        #region constructor
        internal RegistrationExeUtil(IAddInRegistrationInfo info)
        {
            m_info = info;
        }


        #endregion //constructor

        #region operations available to derived classes
        /// <summary>
        /// The CLSID entries are written on every install, while the add-in's own registration
        /// depends on the version check below.
        /// </summary>
        internal void Install()
        {
            AddInRegistrationExeInfo.Register(m_info);

            // Every rule in SupportedVersions must accept the last-run version; a failing rule
            // skips m_info.Register but leaves the CLSID entries in place.
            if (Utils.RulesSupportVersion(Utils.LastInventorVersionRun(), m_info.SupportedVersions))
                m_info.Register();
        }
        internal void Uninstall()
        {
            // No version gate here: the host version last run may have changed since Install, and
            // the add-in must not be left registered.
            AddInRegistrationExeInfo.Unregister(m_info);

            m_info.Unregister();
        }
        /// <summary>
        /// forVersion is the single command-line argument that was neither /install nor /uninstall.
        /// </summary>
        internal void Register(string forVersion)
        {
            VersionSupportRule[] rulesFromReg;
            
            bool usingConfig = forVersion.StartsWith("/usingConfig");
            if (usingConfig)
            {
                // Everything after the first '=' is taken as the directory; without '=' IndexOf
                // gives -1 and Substring(0) yields the whole argument.
                int fileBegin = forVersion.IndexOf('=');
                string directory = forVersion.Substring(fileBegin + 1);
                string curDir = System.IO.Directory.GetCurrentDirectory();


                // m_info.Register runs with the config directory as the current directory, so
                // relative paths it uses resolve there; the previous directory is restored
                // afterwards.
                System.IO.Directory.SetCurrentDirectory(directory);
                m_info.Register();
                System.IO.Directory.SetCurrentDirectory(curDir);

            }
            else
            {
                // Reads the rules stored under this add-in's CLSID Settings key before
                // registering.
                Utils.GetRulesFromRegistry(m_info.GuidString, out rulesFromReg);
                m_info.Register();
            }
        }
        #endregion //operations available to derived classes
    };

    /// <summary>
    /// Implemented by each add-in's registration exe: the properties fill the CLSID layout and
    /// Settings values, and Register and Unregister are called back by RegistrationExeUtil for the
    /// add-in's own registration.
    /// </summary>
    public interface IAddInRegistrationInfo
    {
        string DescriptiveName { get; }
        string GuidString { get; }
        string ExecutablePath { get; }
        VersionSupportRule[] SupportedVersions { get; }
        void Register();
        void Unregister();
    };
}
