// Stand-in for the Windows installer that loads the custom-action DLL. The installer calls a custom
// action through the native export that [DllExport] names; this program finds the method that
// carries that export name, calls it with the string arguments given, and prints what it returns.
using System;
using System.Linq;
using System.Reflection;
using RGiesecke.DllExport;

namespace InstallerHost
{
    public static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: InstallerHost.exe <ExportName> [arg ...]");
                return 1;
            }
            try
            {
                Console.WriteLine(CallExport(args[0], args.Skip(1).ToArray()));
                return 0;
            }
            catch (MissingMethodException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        public static object CallExport(string exportName, params string[] args)
        {
            MethodInfo export = typeof(DllExportAttribute).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<DllExportAttribute>()?.ExportName == exportName);
            if (export == null)
                throw new MissingMethodException("MSICustomActions has no export named " + exportName);
            return export.Invoke(null, args);
        }
    }
}
