/*
 * Lists the active document's categories that allow bound parameters as a map from category name
 * to integer id. The lookup runs inside the task executor's Revit callback, and the task returns
 * that callback's result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriteTor.RTBI.Revit.Addin.Models;
using PriteTor.RTBI.Revit.Models;

namespace PriteTor.RTBI.Revit.Addin.Implementations;

internal class GetOpenDocumentCategoriesTask : IGetOpenDocumentCategoriesTask
{
    private readonly TaskExecutor executor;

    public GetOpenDocumentCategoriesTask(TaskExecutor executor)
    {
        this.executor = executor;
    }

    public async Task<ITaskResult> GetOpenDocumentCategories()
    {
        var result = await executor.Execute(new Func<Autodesk.Revit.UI.UIApplication, object?>((app) =>
        {
            Autodesk.Revit.DB.Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null) throw new Exception("No Active Document.");
            if (!doc.IsValidObject) throw new Exception("No Active Document.");

            Autodesk.Revit.DB.Categories categories = doc.Settings.Categories;

            // SortedList keeps entries ordered by category name. Its Add throws on a duplicate
            // key, so two qualifying categories with the same name would make the whole task fail.
            var returnDictionary = new SortedList<string, long>();
            foreach (Autodesk.Revit.DB.Category category in categories)
            {
                if (category.AllowsBoundParameters)
                {
                    returnDictionary.Add(category.Name, category.Id.IntegerValue);
                }
            }

            return returnDictionary;
        }));

        return result;
    }
}
