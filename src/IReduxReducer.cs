using System;
using System.Collections.Generic;

namespace PriteTor.RTBI.Revit.Models;

/// <summary>
/// Acts on the page's actions and reports the part of the state that each one changed.
/// </summary>
public interface IReduxReducer
{
    event EventHandler<Dictionary<string, object?>> OnStateChanged;
    void Reduce(Dictionary<string, object>? action);
}
