// Stand-in for the downloaded NorreviaFamilyCreator plug-in, which is outside code: it only reports each call
// with its own build (set with -p:Version=... when built) and the Revit version it was started for.
using System;
using Autodesk.Revit.UI;

namespace NorreviaFamilyCreator
{
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication a) => Report("OnStartup", a);

        public Result OnShutdown(UIControlledApplication a) => Report("OnShutdown", a);

        private Result Report(string call, UIControlledApplication a)
        {
            Console.WriteLine($"NorreviaFamilyCreator {call}: plug-in {GetType().Assembly.GetName().Version.ToString(3)}, Revit {a.ControlledApplication.VersionNumber}");
            return Result.Succeeded;
        }
    }
}
