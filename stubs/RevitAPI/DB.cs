// Stand-in for the Revit API (Autodesk.Revit.DB): Revit can't be had here, so this plain
// replacement holds only the members the add-in calls, working on an in-memory model that
// Document reads from a model file (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB;

public record ElementId(int IntegerValue)
{
    public static ElementId InvalidElementId { get; } = new(-1);

    public override string ToString() => IntegerValue.ToString();
}

/// <summary>An element of the model, read from its entry in the model file.</summary>
public class Element
{
    internal Document document = null!;
    internal JObject data = null!;

    public ElementId Id => Ids("id").FirstOrDefault(ElementId.InvalidElementId);
    public string Name => Text("name") ?? "";
    public Document Document => document;
    /// <summary>
    /// Always true here. Revit gives false once the element is deleted.
    /// </summary>
    public bool IsValidObject => true;
    public IList<Parameter> Parameters => (data["parameters"] ?? new JArray()).Select(p => new Parameter((JObject)p)).ToList();

    /// <summary>
    /// A category missing from the model's list is named after its enum member, or its number, not
    /// with Revit's display name.
    /// </summary>
    public Category? Category => Ids("categoryId").Select(id =>
        document.Settings.Categories.FirstOrDefault(c => c.Id == id) ??
        new Category(((BuiltInCategory)id.IntegerValue).ToString(), id, false)).FirstOrDefault();

    internal ElementId OwnerViewId => Ids("ownerViewId").FirstOrDefault(ElementId.InvalidElementId);

    public ElementId GetTypeId() => Ids("typeId").FirstOrDefault(ElementId.InvalidElementId);

    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
        Materials(returnPaintMaterials).Select(m => new ElementId((int)m["id"]!)).Distinct().ToList();

    public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) =>
        Materials(usePaintMaterial).Where(m => (int)m["id"]! == materialId.IntegerValue).Sum(m => (double?)m["area"] ?? 0);

    public double GetMaterialVolume(ElementId materialId) =>
        Materials(false).Where(m => (int)m["id"]! == materialId.IntegerValue).Sum(m => (double?)m["volume"] ?? 0);

    internal string? Text(string key) => (string?)data[key];

    /// <summary>The ids under a key: one for a number, each of an array's, none when absent.</summary>
    internal IEnumerable<ElementId> Ids(string key) =>
        (data[key] is JArray array ? array.Values<int>() : data[key] is null ? [] : [(int)data[key]!]).Select(id => new ElementId(id));

    private IEnumerable<JToken> Materials(bool paint) =>
        (data["materials"] ?? new JArray()).Where(m => ((bool?)m["paint"] ?? false) == paint);
}

public class ElementType : Element;

public class Material : Element;

public class FamilyInstance : Element
{
    public Element? Host => Ids("hostId").Select(document.GetElement).FirstOrDefault();
}

public class View : Element
{
    private HashSet<ElementId>? isolated;

    internal bool IsTemplate => (bool?)data["isTemplate"] ?? false;

    /// <summary>What the view shows: its visible elements, less those a temporary isolation hides.</summary>
    internal IEnumerable<ElementId> ShownElementIds => Ids("visibleElementIds").Where(id => isolated?.Contains(id) ?? true);

    public bool IsTemporaryHideIsolateActive() => isolated is not null;

    /// <summary>
    /// The mode argument is ignored and any isolation is cleared.
    /// </summary>
    public void DisableTemporaryViewMode(TemporaryViewMode mode)
    {
        document.CheckModifiable();
        isolated = null;
    }

    /// <summary>Isolates among what the view shows, so an active isolation narrows further.</summary>
    public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
    {
        document.CheckModifiable();
        if (!((bool?)data["canUseTemporaryVisibilityModes"] ?? true))
            throw new InvalidOperationException("The view does not support temporary visibility modes.");
        isolated = elementIds.Where(id => isolated?.Contains(id) ?? true).ToHashSet();
    }
}

public class ProjectInfo : Element
{
    public string? Number => Text("number");
    public string? Author => Text("author");
    public string? Address => Text("address");
    public string? BuildingName => Text("buildingName");
    public string? ClientName => Text("clientName");
    public string? IssueDate => Text("issueDate");
    public string? OrganizationName => Text("organizationName");
    public string? OrganizationDescription => Text("organizationDescription");
    public string? Status => Text("status");
}

public class Category(string name, ElementId id, bool allowsBoundParameters)
{
    public string Name => name;
    public ElementId Id => id;
    public bool AllowsBoundParameters => allowsBoundParameters;
}

public class Categories(IEnumerable<Category> categories) : List<Category>(categories);

public class Settings(Categories categories)
{
    public Categories Categories => categories;
}

public enum StorageType
{
    None,
    Integer,
    Double,
    String,
    ElementId
}

public class Definition(string name, ForgeTypeId dataType)
{
    public string Name => name;

    public ForgeTypeId GetDataType() => dataType;
}

public class Parameter(JObject data)
{
    public Definition? Definition => data["name"] is null
        ? null
        : new Definition((string)data["name"]!, new ForgeTypeId((string?)data["dataType"] ?? ""));

    public StorageType StorageType => Enum.Parse<StorageType>((string?)data["storageType"] ?? "None");
    public double AsDouble() => (double)data["value"]!;
    public int AsInteger() => (int)data["value"]!;
    public string? AsString() => (string?)data["value"];
    public ElementId AsElementId() => new((int)data["value"]!);
}

public record ForgeTypeId(string TypeId)
{
    public bool IsValidObject => true;
}

public static class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("length");
    public static ForgeTypeId Area { get; } = new("area");
    public static ForgeTypeId Volume { get; } = new("volume");
}

public class FormatOptions(ForgeTypeId unitTypeId)
{
    public ForgeTypeId GetUnitTypeId() => unitTypeId;
}

public class Units(Dictionary<ForgeTypeId, FormatOptions> formatOptions)
{
    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
        formatOptions.TryGetValue(specTypeId, out var options)
            ? options
            : throw new ArgumentException($"The units hold no format options for {specTypeId.TypeId}.");
}

public static class UnitUtils
{
    // Each unit's factor from Revit's internal units (feet, square feet, cubic feet) and its label.
    private static readonly Dictionary<string, (double Factor, string Label)> units = new()
    {
        ["feet"] = (1, "Feet"),
        ["meters"] = (0.3048, "Meters"),
        ["millimeters"] = (304.8, "Millimeters"),
        ["squareFeet"] = (1, "Square feet"),
        ["squareMeters"] = (0.09290304, "Square meters"),
        ["cubicFeet"] = (1, "Cubic feet"),
        ["cubicMeters"] = (0.028316846592, "Cubic meters"),
    };

    /// <summary>
    /// Only the seven table units convert here; any other throws, where Revit converts every unit.
    /// </summary>
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Unit(unitTypeId).Factor;

    internal static (double Factor, string Label) Unit(ForgeTypeId unitTypeId) =>
        units.TryGetValue(unitTypeId.TypeId, out var unit) ? unit : throw new ArgumentException($"Unknown unit {unitTypeId.TypeId}.");
}

public static class LabelUtils
{
    public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitUtils.Unit(unitTypeId).Label;
}

public class ElementMulticategoryFilter(ICollection<ElementId> categoryIds)
{
    internal bool Passes(Element element) => element.Category is { } category && categoryIds.Contains(category.Id);
}

public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> elements;

    public FilteredElementCollector(Document document)
    {
        elements = document.Elements;
    }

    public FilteredElementCollector(Document document, ElementId viewId)
    {
        if (!IsViewValidForElementIteration(document, viewId))
        {
            throw new ArgumentException("The view is not valid for element iteration.");
        }

        var shown = ((View)document.GetElement(viewId)!).ShownElementIds.ToHashSet();
        elements = document.Elements.Where(e => shown.Contains(e.Id));
    }

    public static bool IsViewValidForElementIteration(Document document, ElementId viewId) =>
        document.GetElement(viewId) is View { IsTemplate: false };

    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

    public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => e.OwnerViewId == ElementId.InvalidElementId);

    public FilteredElementCollector WherePasses(ElementMulticategoryFilter filter) => Where(filter.Passes);

    public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private FilteredElementCollector Where(Func<Element, bool> predicate)
    {
        elements = elements.Where(predicate);
        return this;
    }
}

public enum BuiltInCategory
{
    OST_CurtainWallPanels = -2000170,
    OST_CurtainWallMullions = -2000171
}

public enum TemporaryViewMode
{
    TemporaryHideIsolate
}

public class Transaction : IDisposable
{
    private readonly Document document;

    public Transaction(Document document, string name)
    {
        this.document = document;
    }

    public void Start() => document.InTransaction = true;

    public void Commit() => document.InTransaction = false;

    /// <summary>
    /// Disposing without Commit only clears the flag here; Revit rolls the changes back.
    /// </summary>
    public void Dispose() => document.InTransaction = false;
}
