using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

// AutoCAD stand-in (not AutoCAD): acad.exe opens a text drawing, loads the plug-in assembly and
// runs the commands typed on standard input by their [CommandMethod] names; end of input quits.
namespace Autodesk.AutoCAD
{
    internal static class Host
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: acad.exe <drawing.txt> <plug-in.dll>");
                return 2;
            }
            Application.DocumentManager.Open(args[0]);
            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in Assembly.LoadFrom(args[1]).GetExportedTypes())
                foreach (MethodInfo method in type.GetMethods())
                    foreach (CommandMethodAttribute command in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        commands[command.GlobalName] = method;
            System.Windows.Forms.Application.EnableVisualStyles();

            while (true)
            {
                Console.Write("\n命令: ");
                string line = Console.ReadLine();
                if (line == null)
                    return 0;
                MethodInfo method;
                if (line.Trim().Length == 0)
                    continue;
                if (!commands.TryGetValue(line.Trim(), out method))
                {
                    Console.Write("未知命令“" + line.Trim() + "”。");
                    continue;
                }
                try
                {
                    // A new instance for each run, unlike AutoCAD, which keeps one instance per
                    // document for instance command methods.
                    method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
                }
                catch (TargetInvocationException ex)
                {
                    Console.Write("\n" + ex.InnerException.Message);
                }
            }
        }
    }
}
