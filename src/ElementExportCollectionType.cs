namespace PriteTor.RTBI.Revit.Enums;

/// <summary>
/// Which elements the export collects: those of the active view, the whole model, or those of
/// the categories stored in settings.
/// </summary>
public enum ElementExportCollectionType
{
    CurrentView,
    WholeModel,
    Settings
}
