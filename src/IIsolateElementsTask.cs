using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriteTor.RTBI.Revit.Models;

public interface IIsolateElementsTask
{
    /// <summary>
    /// Adds curtain panels' hosts and replaces any earlier isolation.
    /// </summary>
    Task<ITaskResult> IsolateElements(ICollection<int> intElementIds);
}
