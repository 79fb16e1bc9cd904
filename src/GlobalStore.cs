using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PriteTor.RTBI.Revit.Enums;
using PriteTor.RTBI.Revit.Models;

namespace PriteTor.RTBI.Revit.Addin.Implementations;

/// <summary>
/// Keeps the add-in's settings in a JSON file, read when the store is created and written by each
/// setter, so they outlast a restart.
/// </summary>
public class GlobalStore : IGlobalStore
{
    /// <summary>
    /// Shape of settings.json; the property names are its keys.
    /// </summary>
    private class Settings
    {
        public ElementExportCollectionType ElementExportCollectionType { get; set; }
        public HashSet<long> DefaultExportedCategoryIds { get; set; } = [];
    }

    private readonly string settingsDirectoryPath;
    private readonly string settingsFilePath;
    /// <summary>
    /// Defaults: the enum's first value and no categories. They stay when the file is absent or
    /// holds JSON null.
    /// </summary>
    private readonly Settings settings = new();

    public GlobalStore(string settingsDirectoryPath)
    {
        this.settingsDirectoryPath = settingsDirectoryPath;
        settingsFilePath = Path.Combine(settingsDirectoryPath, "settings.json");
        if (File.Exists(settingsFilePath))
        {
            // A malformed file makes the constructor throw.
            settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(settingsFilePath)) ?? settings;
        }
    }

    public ElementExportCollectionType GetElementExportCollectionType() => settings.ElementExportCollectionType;

    public void SetElementExportCollectionType(ElementExportCollectionType elementExportCollectionType)
    {
        settings.ElementExportCollectionType = elementExportCollectionType;
        Save();
    }

    /// <summary>
    /// Returns the live set. Changing it changes the store without saving.
    /// </summary>
    public HashSet<long> GetDefaultExportedCategoryIds() => settings.DefaultExportedCategoryIds;

    public void SetDefaultExportedCategoryIds(HashSet<long> categoryIds)
    {
        settings.DefaultExportedCategoryIds = categoryIds;
        Save();
    }

    /// <summary>
    /// Creates the temp folder on each call if it is missing, then returns its full path.
    /// </summary>
    public string GetAppTempDirectoryPath() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RTBI")).FullName;

    private void Save()
    {
        // The folder may not exist before the first save.
        Directory.CreateDirectory(settingsDirectoryPath);
        File.WriteAllText(settingsFilePath, JsonConvert.SerializeObject(settings));
    }
}
