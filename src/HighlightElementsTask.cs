/*
 * Sets the active UI document's selection to the given element ids, shows those elements in the
 * view, and returns the selected ids as integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriteTor.RTBI.Revit.Addin.Models;
using PriteTor.RTBI.Revit.Models;

namespace PriteTor.RTBI.Revit.Addin.Implementations;

internal class HighlightElementsTask : IHighlightElementsTask
{
    private readonly TaskExecutor executor;

    public HighlightElementsTask(TaskExecutor executor)
    {
        this.executor = executor;
    }

    public async Task<ITaskResult> HighlightElements(ICollection<int> intElementIds)
    {
        var result = await executor.Execute(new System.Func<Autodesk.Revit.UI.UIApplication, object?>((app) =>
        {
            Autodesk.Revit.UI.UIDocument? doc = app.ActiveUIDocument;
            if (doc is null) throw new Exception("No Active Document.");
            if (!doc.IsValidObject) throw new Exception("No Active Document.");

            Autodesk.Revit.UI.Selection.Selection selection = doc.Selection;
            var ids = intElementIds.Select(x => new Autodesk.Revit.DB.ElementId(x)).ToList();

            selection.SetElementIds(ids);

            // The ids that are shown and returned are read back from the selection after setting
            // it, not taken from the input list.
            var newIds = selection.GetElementIds().ToList();
            doc.ShowElements(newIds);

            // Select is deferred, so this projection over newIds is only enumerated when the
            // caller consumes the result.
            return newIds.Select(x => x.IntegerValue);
        }));

        return result;
    }
}
