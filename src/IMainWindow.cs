namespace PriteTor.RTBI.Revit.Models;

/// <summary>
/// App calls Close at shutdown; the command calls Show.
/// </summary>
public interface IMainWindow
{
    bool IsVisible { get; }
    void Show();
    void Close();
}
