// Stand-in for Revit's API (RevitAPIUI): only the members that the add-in, the plug-in stand-in and the host example use.
// Revit itself is not rebuilt; a host makes a UIControlledApplication for one Revit version.
namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber { get; set; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIControlledApplication
    {
        public UIControlledApplication(string versionNumber)
        {
            ControlledApplication = new ApplicationServices.ControlledApplication { VersionNumber = versionNumber };
        }

        public ApplicationServices.ControlledApplication ControlledApplication { get; }
    }
}
