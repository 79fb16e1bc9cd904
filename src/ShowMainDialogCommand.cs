using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriteTor.RTBI.Revit.Addin;

/// <summary>
/// Shows the add-in's main window.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ShowMainDialogCommand : IExternalCommand
{
    /// <summary>
    /// Relies on App.OnStartup having set MainWindow.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        App.MainWindow!.Show();
        return Result.Succeeded;
    }
}
