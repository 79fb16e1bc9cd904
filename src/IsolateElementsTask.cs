/*
 * Temporarily isolates the given elements in the active view, running inside the task executor's
 * Revit callback. Each integer id is resolved in the view's document, and ids that don't resolve
 * to a valid element are skipped. For a curtain wall panel or mullion that is a family instance
 * with a host, the host is isolated as well. A single transaction turns off any active temporary
 * hide/isolate and applies the new isolation, and the isolated ids are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriteTor.RTBI.Revit.Addin.Models;
using PriteTor.RTBI.Revit.Models;

namespace PriteTor.RTBI.Revit.Addin.Implementations;

internal class IsolateElementsTask : IIsolateElementsTask
{
    private readonly TaskExecutor executor;

    public IsolateElementsTask(TaskExecutor executor)
    {
        this.executor = executor;
    }

    public async Task<ITaskResult> IsolateElements(ICollection<int> intElementIds)
    {
        var result = await executor.Execute(new System.Func<Autodesk.Revit.UI.UIApplication, object?>((app) =>
        {
            Autodesk.Revit.UI.UIDocument? doc = app.ActiveUIDocument;
            if (doc is null) throw new Exception("No Active Document.");
            if (!doc.IsValidObject) throw new Exception("No Active Document.");

            Autodesk.Revit.DB.View? activeView = doc.ActiveView;
            if (activeView is null) throw new Exception("No active view. Open a view before executing this fuction.");
            // Ids are resolved against the active view's document, so the requested elements must
            // belong to that document.
            Autodesk.Revit.DB.Document revitDoc = activeView.Document;
            System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> toIsolate = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
            foreach (int intId in intElementIds)
            {
                var id = new Autodesk.Revit.DB.ElementId(intId);
                Autodesk.Revit.DB.Element element = revitDoc.GetElement(id);
                if (element is null || !element.IsValidObject)
                {
                    continue;
                }

                // The element's own id is added before the category check, so a panel or mullion
                // is still isolated when it isn't a family instance or has no host.
                toIsolate.Add(id);
                if (element.Category is Autodesk.Revit.DB.Category category)
                {
                    var categoryId = category.Id.IntegerValue;
                    if (categoryId == (int)Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels ||
                        categoryId == (int)Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallMullions)
                    {
                        var familyInstance = element as Autodesk.Revit.DB.FamilyInstance;
                        if (familyInstance is null)
                        {
                            continue;
                        }

                        var host = familyInstance.Host;
                        if (host is null)
                        {
                            continue;
                        }

                        // A host shared by several requested panels or mullions is added once for
                        // each of them, so the list can hold duplicate ids.
                        toIsolate.Add(host.Id);
                    }
                }
            }

            using (var t = new Autodesk.Revit.DB.Transaction(revitDoc, "Isolate Elements"))
            {
                t.Start();
                if (activeView.IsTemporaryHideIsolateActive())
                {
                    var temporaryViewMode = Autodesk.Revit.DB.TemporaryViewMode.TemporaryHideIsolate;
                    activeView.DisableTemporaryViewMode(temporaryViewMode);
                }

                // A failure here is thrown on: the transaction is rolled back when disposed
                // uncommitted, and the task reports the failure.
                activeView.IsolateElementsTemporary(toIsolate);
                t.Commit();
            }

            // The returned ids follow the request order, with each added host placed directly
            // after its panel or mullion, and they include those hosts.
            return toIsolate.Select(x => x.IntegerValue);
        }));

        return result;
    }
}
