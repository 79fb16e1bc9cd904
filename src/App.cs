using System;
using System.IO;
using Autodesk.Revit.UI;
using PriteTor.RTBI.Revit.Addin.Implementations;
using PriteTor.RTBI.Revit.Addin.Models;
using PriteTor.RTBI.Revit.Models;

namespace PriteTor.RTBI.Revit.Addin;

/// <summary>
/// The add-in's application: creates and joins its classes once when Revit starts, and closes the
/// main window when Revit shuts down.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// Null until OnStartup has run, so the window can only be shown after startup.
    /// </summary>
    internal static IMainWindow? MainWindow { get; private set; }

    public Result OnStartup(UIControlledApplication application)
    {
        var executor = new TaskExecutor();
        // Settings live in an "RTBI" folder under the user's application-data folder. On Linux
        // .NET takes that folder from XDG_CONFIG_HOME, which the start test redirects.
        var globalStore = new GlobalStore(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RTBI"));
        // The reducer and the elements task share one store, so a setting changed from the page is
        // what the next export reads.
        var reduxReducer = new ReduxReducer(globalStore,
            new GetElementsTaskSingleTable(executor, globalStore),
            new GetOpenDocumentCategoriesTask(executor),
            new HighlightElementsTask(executor),
            new IsolateElementsTask(executor),
            new DefaultMuidProvider());
        MainWindow = new MainDialog(globalStore, reduxReducer);
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // Skipped when startup never set the window.
        MainWindow?.Close();
        return Result.Succeeded;
    }
}
