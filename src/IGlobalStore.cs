using System.Collections.Generic;
using PriteTor.RTBI.Revit.Enums;

namespace PriteTor.RTBI.Revit.Models;

/// <summary>
/// The add-in's settings: what the export collects, and where the add-in keeps its temporary files.
/// </summary>
public interface IGlobalStore
{
    ElementExportCollectionType GetElementExportCollectionType();
    void SetElementExportCollectionType(ElementExportCollectionType elementExportCollectionType);
    HashSet<long> GetDefaultExportedCategoryIds();
    void SetDefaultExportedCategoryIds(HashSet<long> categoryIds);
    string GetAppTempDirectoryPath();
}
