// Stand-in for the framework's COM registration, which Mono leaves unimplemented. Compiled into the
// library only off Windows; it writes the CLSID entries of an assembly's COM-visible classes in
// Mono's registry, as registering the assembly for COM does on Windows.
using System.Reflection;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
    internal class RegistrationServices
    {
        public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
        {
            Type[] types = _ComVisibleClasses(assembly);
            foreach (Type type in types)
            {
                using (RegistryKey clsid = Registry.ClassesRoot.CreateSubKey(_ClsidPath(type)))
                using (RegistryKey server = clsid.CreateSubKey("InprocServer32"))
                {
                    clsid.SetValue("", type.FullName);
                    server.SetValue("Class", type.FullName);
                    server.SetValue("Assembly", assembly.FullName);
                    if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
                    {
                        server.SetValue("CodeBase", assembly.CodeBase);
                    }
                }
            }
            return types.Length > 0;
        }

        public bool UnregisterAssembly(Assembly assembly)
        {
            Type[] types = _ComVisibleClasses(assembly);
            foreach (Type type in types)
            {
                Registry.ClassesRoot.DeleteSubKeyTree(_ClsidPath(type), false);
            }
            return types.Length > 0;
        }

        // Mono has no Marshal.IsTypeVisibleFromCom, so the class's own attribute decides.
        private static Type[] _ComVisibleClasses(Assembly assembly)
        {
            return Array.FindAll(assembly.GetExportedTypes(), type =>
            {
                ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute));
                return type.IsClass && visible != null && visible.Value;
            });
        }

        private static string _ClsidPath(Type type)
        {
            return "CLSID\\" + type.GUID.ToString("B");
        }
    }
}
