using System.Threading.Tasks;

namespace PriteTor.RTBI.Revit.Models;

public interface IGetElementsTask
{
    /// <summary>
    /// A failure, such as no active document, comes back in the result.
    /// </summary>
    Task<ITaskResult> GetElements();
}
