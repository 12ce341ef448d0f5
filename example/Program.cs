// Plays Revit's part and no more: reads the add-in manifest beside this program, loads the assembly it names,
// starts the class it names for the Revit version given (such as 2024), then shuts it down.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            XElement addIn = XDocument.Load(Path.Combine(folder, "AlriRio.addin")).Root.Element("AddIn");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
            var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName").Value));
            var a = new UIControlledApplication(args[0]);
            Console.WriteLine($"OnStartup: {app.OnStartup(a)}");
            Console.WriteLine($"OnShutdown: {app.OnShutdown(a)}");
        }
    }
}
