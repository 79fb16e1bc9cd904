using System.Threading.Tasks;

namespace PriteTor.RTBI.Revit.Models;

public interface IGetOpenDocumentCategoriesTask
{
    /// <summary>
    /// The result maps category names to ids, sorted by name.
    /// </summary>
    Task<ITaskResult> GetOpenDocumentCategories();
}
