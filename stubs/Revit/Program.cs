// Stand-in for Revit itself, the host program, which is not rebuilt: it opens a model file, loads
// the add-in that the .addin manifest beside it names, starts it, runs its command once as a user
// clicking it would, and shuts it down.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var uiApplication = new UIApplication();
uiApplication.OpenAndActivateDocument(args[0]);

var manifest = XDocument.Load(Directory.GetFiles(AppContext.BaseDirectory, "*.addin").Single());
T Create<T>(string type)
{
    var addIn = manifest.Root!.Elements("AddIn").Single(a => (string?)a.Attribute("Type") == type);
    var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, (string)addIn.Element("Assembly")!));
    return (T)assembly.CreateInstance((string)addIn.Element("FullClassName")!)!;
}

var application = Create<IExternalApplication>("Application");
var command = Create<IExternalCommand>("Command");
var controlledApplication = new UIControlledApplication();
application.OnStartup(controlledApplication);
var message = "";
command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
application.OnShutdown(controlledApplication);
