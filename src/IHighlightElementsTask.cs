using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriteTor.RTBI.Revit.Models;

public interface IHighlightElementsTask
{
    /// <summary>
    /// Ids that don't exist are left out of the result.
    /// </summary>
    Task<ITaskResult> HighlightElements(ICollection<int> intElementIds);
}
