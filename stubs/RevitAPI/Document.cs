// Stand-in for Revit's Document: reads a model file (JSON, the shape README.md gives) into memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB;

public class Document
{
    private readonly Dictionary<ElementId, Element> elements = [];
    private readonly Units units;
    private readonly ElementId activeViewId;

    internal Document(string pathName)
    {
        PathName = pathName;
        var model = JObject.Parse(File.ReadAllText(pathName));
        units = new Units(((JObject?)model["units"] ?? []).Properties()
            .ToDictionary(p => new ForgeTypeId(p.Name), p => new FormatOptions(new ForgeTypeId((string)p.Value!))));
        Settings = new Settings(new Categories((model["categories"] ?? new JArray()).Select(c =>
            new Category((string)c["name"]!, new ElementId((int)c["id"]!), (bool?)c["allowsBoundParameters"] ?? false))));
        ProjectInformation = new ProjectInfo { document = this, data = (JObject?)model["projectInformation"] ?? [] };
        foreach (JObject data in model["elements"] ?? new JArray())
        {
            Element element = (string?)data["class"] switch
            {
                "ElementType" => new ElementType(),
                "Material" => new Material(),
                "FamilyInstance" => new FamilyInstance(),
                "View" => new View(),
                _ => new Element(),
            };
            element.document = this;
            element.data = data;
            elements.Add(element.Id, element);
        }

        activeViewId = new ElementId((int?)model["activeViewId"] ?? -1);
    }

    public string PathName { get; }
    /// <summary>
    /// Always true here. Revit gives false once the document is closed.
    /// </summary>
    public bool IsValidObject => true;
    public View? ActiveView => GetElement(activeViewId) as View;
    public Settings Settings { get; }
    public ProjectInfo ProjectInformation { get; }

    internal IEnumerable<Element> Elements => elements.Values;
    internal bool InTransaction { get; set; }

    public Units GetUnits() => units;

    public Element? GetElement(ElementId id) => elements.GetValueOrDefault(id);

    internal void CheckModifiable()
    {
        if (!InTransaction)
        {
            throw new InvalidOperationException("Modification of the document is forbidden outside of a transaction.");
        }
    }
}
