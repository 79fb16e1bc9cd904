namespace PriteTor.RTBI.Revit.Models;

/// <summary>
/// Supplies an identifier of the machine the add-in runs on.
/// </summary>
public interface IMuidProvider
{
    string GetMuid();
}
