using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using PriteTor.RTBI.Revit.Addin.Models;
using PriteTor.RTBI.Revit.Enums;
using PriteTor.RTBI.Revit.Models;

namespace PriteTor.RTBI.Revit.Addin.Implementations;

/// <summary>
/// Exports elements, their types, materials and material usages as flat dictionaries for a
/// single-table consumer. Every Revit call runs inside the executor callback.
/// </summary>
public class GetElementsTaskSingleTable : IGetElementsTask
{
    private class GetElementsTaskSingleTableResponseModel
    {
        public DocumentInfo DocumentInfo { get; set; } = new DocumentInfo();
        /// <summary>
        /// Each row maps "Id", "CategoryName", "TypeId", "DocumentName", "Parameter.*" and
        /// "Property.*" keys to values.
        /// </summary>
        public List<Dictionary<string, object?>> Elements { get; } = [];
        public List<Dictionary<string, object?>> ElementTypes { get; } = [];
        public List<Material> Materials { get; } = [];
        public List<ObjectMaterialUsage> ObjectMaterialUsages { get; } = [];
    }


    private const string ID_KEY = "Id";
    private const string CATEGORY_NAME_KEY = "CategoryName";
    private const string TYPE_ID_NAME_KEY = "TypeId";
    private const string ELEMENT_DOCUMENT_NAME_KEY = "DocumentName";
    private const string PARAMETER_PREFIX = "Parameter.";
    private const string PROPERTY_PREFIX = "Property.";
    private readonly TaskExecutor executor;
    private readonly IGlobalStore globalStore;

    public GetElementsTaskSingleTable(TaskExecutor executor, IGlobalStore globalStore)
    {
        this.executor = executor;
        this.globalStore = globalStore;
    }

    public async Task<ITaskResult> GetElements()
    {
        var result = await executor.Execute(new Func<Autodesk.Revit.UI.UIApplication, object?>((app) =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc is null) throw new Exception("No Active Document.");
            if (!doc.IsValidObject) throw new Exception("No Active Document.");

            var responseModel = new GetElementsTaskSingleTableResponseModel();
            var elementDictionaryByElementId = new Dictionary<ElementId, Dictionary<string, object?>>();
            var materialsById = new Dictionary<string, Material>();
            var encounteredPropertyNames = new HashSet<string>();
            var encounteredMaterialPropertyNames = new HashSet<string>();
            // Elements with unique types will only be stored if there is at least one occurence in the export collection.
            var elementTypesById = new Dictionary<ElementId, ElementType>();

            ForgeTypeId areaUnitID = doc.GetUnits().GetFormatOptions(SpecTypeId.Area).GetUnitTypeId();
            var areaUnitName = LabelUtils.GetLabelForUnit(areaUnitID);
            // This is the factor from internal units to the project's display area unit. For
            // example, with square metres it is about 0.0929, so 100 sq ft becomes about 9.29.
            var areaUnitFactor = UnitUtils.ConvertFromInternalUnits(1.0, areaUnitID);
            ForgeTypeId volumeUnitId = doc.GetUnits().GetFormatOptions(SpecTypeId.Volume).GetUnitTypeId();
            var volumeUnitName = LabelUtils.GetLabelForUnit(volumeUnitId);
            var volumeUnitFactor = UnitUtils.ConvertFromInternalUnits(1.0, volumeUnitId);

            ElementExportCollectionType elementExportCollectionType = globalStore.GetElementExportCollectionType();
            var elementsToExport = GetElementsToExport(doc, elementExportCollectionType);

            foreach (Element element in elementsToExport)
            {
                ElementId typeId = element.GetTypeId();
                // An invalid type id yields no ElementType from GetElement, so elements without a
                // type add nothing here.
                if (!elementTypesById.ContainsKey(typeId))
                {
                    if (doc.GetElement(typeId) is ElementType elementType)
                    {
                        elementTypesById.Add(typeId, elementType);
                    }
                }

                StoreElementInCollection(element, elementDictionaryByElementId, encounteredPropertyNames);

                // Retrieve the material IDs assigned to the elements.
                // Paint material are a coating on top of an existing: for example a paint over wood, brick or metal.
                ICollection<ElementId> materialIds = element.GetMaterialIds(false);
                // The paint query is run separately because painted faces report area under
                // usePaintMaterial = true, and those usages are recorded apart from the ordinary
                // materials.
                ICollection<ElementId> paintMaterialIds = element.GetMaterialIds(true);

                DistillElementMaterials(element,
                    element.Id.ToString(),
                    materialIds,
                    false,
                    materialsById,
                    responseModel.ObjectMaterialUsages,
                    areaUnitFactor,
                    areaUnitName,
                    volumeUnitFactor,
                    volumeUnitName,
                    encounteredMaterialPropertyNames);

                DistillElementMaterials(element,
                    element.Id.ToString(),
                    paintMaterialIds,
                    true,
                    materialsById,
                    responseModel.ObjectMaterialUsages,
                    areaUnitFactor,
                    areaUnitName,
                    volumeUnitFactor,
                    volumeUnitName,
                    encounteredMaterialPropertyNames);
            }


            var elements = elementDictionaryByElementId.Values.ToList();
            // Only the first row receives every encountered key, with null for keys it lacks. A
            // table reader that infers columns from the first record then sees all columns, while
            // later rows stay sparse.
            if (elements.Count > 0)
            {
                Dictionary<string, object?> first = elements[0];
                foreach (var propertyName in encounteredPropertyNames)
                {
                    if (!first.ContainsKey(propertyName))
                    {
                        first.Add(propertyName, null);
                    }
                }
            }

            responseModel.Elements.AddRange(elements);

            // The dictionary and the name set are reused for types, so both are cleared first and
            // element columns do not leak into the type table.
            elementDictionaryByElementId.Clear();
            encounteredPropertyNames.Clear();
            foreach (var elementType in elementTypesById.Values)
            {
                StoreElementInCollection(elementType, elementDictionaryByElementId, encounteredPropertyNames);
            }

            elements = elementDictionaryByElementId.Values.ToList();
            if (elements.Count > 0)
            {
                Dictionary<string, object?> first = elements[0];
                foreach (var propertyName in encounteredPropertyNames)
                {
                    if (!first.ContainsKey(propertyName))
                    {
                        first.Add(propertyName, null);
                    }
                }
            }

            responseModel.ElementTypes.AddRange(elementDictionaryByElementId.Values);

            var materials = materialsById.Values.ToList();
            // This pads the first material in the same way. Properties is JSON extension data, so
            // the added keys become top-level fields.
            if (materials.Count > 0)
            {
                Material first = materials[0];
                foreach (var propertyName in encounteredMaterialPropertyNames)
                {
                    if (!first.Properties.ContainsKey(propertyName))
                    {
                        first.Properties.Add(propertyName, null);
                    }
                }
            }

            responseModel.Materials.AddRange(materials);

            responseModel.DocumentInfo = new DocumentInfo()
            {
                Path = doc.PathName,
                Address = doc.ProjectInformation.Address,
                Author = doc.ProjectInformation.Author,
                BuildingName = doc.ProjectInformation.BuildingName,
                ClientName = doc.ProjectInformation.ClientName,
                IssueDate = doc.ProjectInformation.IssueDate,
                Name = doc.ProjectInformation.Name,
                Number = doc.ProjectInformation.Number,
                OrganizationDescription = doc.ProjectInformation.OrganizationDescription,
                OrganizationName = doc.ProjectInformation.OrganizationName,
                Status = doc.ProjectInformation.Status,
            };

            return responseModel;
        }));

        return result;
    }

    private List<Element> GetElementsToExport(Document document,
        ElementExportCollectionType elementExportCollectionType)
    {
        FilteredElementCollector collector;
        switch (elementExportCollectionType)
        {
            case ElementExportCollectionType.CurrentView:
                var viewId = document.ActiveView.Id;
                var isViewValid = FilteredElementCollector.IsViewValidForElementIteration(document, viewId);
                if (!isViewValid)
                {
                    throw new InvalidOperationException(
                        "View is not valid for element iteration.");
                }

                // The view collector is not restricted to view-independent elements, so
                // view-specific items such as annotations in that view are included.
                collector = new FilteredElementCollector(document, viewId).WhereElementIsNotElementType();
                break;
            case ElementExportCollectionType.WholeModel:
                collector = new FilteredElementCollector(document)
                    .WhereElementIsNotElementType()
                    .WhereElementIsViewIndependent();
                break;
            // Any value other than CurrentView or WholeModel uses the category ids stored in
            // settings. An empty set throws instead of exporting nothing.
            default: //includes Settings
                HashSet<long> includedCategoryIds = globalStore.GetDefaultExportedCategoryIds();
                if (includedCategoryIds.Count <= 0)
                {
                    throw new Exception("No categories are exposed, please select at least one category to expose.");
                }

                List<ElementId> categoryElementIds = includedCategoryIds
                    .Select(id => new ElementId((int)id)).ToList();
                var categoryFilter = new ElementMulticategoryFilter(categoryElementIds);

                collector = new FilteredElementCollector(document)
                    .WhereElementIsNotElementType()
                    .WherePasses(categoryFilter);
                break;
        }

        var elementsToExport = collector.ToList();

        return elementsToExport;
    }

    /// <summary>
    /// Stores an element in a dictionary of objects.
    /// </summary>
    ///
    /// <remarks>
    /// Stores an element in a dictionary of objects and add new keys in the encountered properties for each element parameters and properties encountered.
    /// </remarks>
    ///
    /// <param name="element">DB.Element to be stored.</param>
    /// <param name="objectDictionaryByObjectId">Dictionary containing the different objects to export.</param>
    /// <param name="encounteredPropertyNames">Hashset containing the property names of the different objects to export.</param>
    private void StoreElementInCollection(Element element,
        Dictionary<ElementId, Dictionary<string, object?>> objectDictionaryByObjectId,
        HashSet<string> encounteredPropertyNames)
    {
        Document document = element.Document;
        var documentName = GetDocumentName(document);

        ElementId elementId = element.Id;

        Dictionary<string, object?> baseElementObjectDictionary;
        // If the same id is stored again, the existing row is reused and more parameters are
        // appended to it.
        if (!objectDictionaryByObjectId.ContainsKey(elementId))
        {
            baseElementObjectDictionary = new Dictionary<string, object?>();
            baseElementObjectDictionary.Add(ELEMENT_DOCUMENT_NAME_KEY, documentName);
            baseElementObjectDictionary.Add(ID_KEY, elementId.ToString());
            baseElementObjectDictionary.Add(CATEGORY_NAME_KEY, element.Category?.Name);
            // TypeId is written as the integer value, while Id uses ElementId.ToString().
            baseElementObjectDictionary.Add(TYPE_ID_NAME_KEY, element.GetTypeId()?.IntegerValue.ToString());

            objectDictionaryByObjectId.Add(elementId, baseElementObjectDictionary);
        }
        else
        {
            baseElementObjectDictionary = objectDictionaryByObjectId[elementId];
        }

        AddElementParametersToObjectDictionary(element, baseElementObjectDictionary, encounteredPropertyNames);
    }

    /// <summary>
    /// Adds parameters and properties of an element to a dictionary of objects.
    /// </summary>
    ///
    /// <remarks>
    /// Adds parameters and properties from an element to a dictionary of objects to export and adds the new keys in the hashset of encountered property name.
    /// </remarks>
    ///
    /// <param name="element">DB.Element to be stored.</param>
    /// <param name="objectDictionary">Dictionary containing the element data to export.</param>
    /// <param name="encounteredPropertyNames">Hashset containing the property names of the different objects to export.</param>
    private void AddElementParametersToObjectDictionary(Element element,
        Dictionary<string, object?> objectDictionary,
        HashSet<string> encounteredPropertyNames)
    {
        Document doc = element.Document;

        // Add parameter values to object dictionary
        foreach (Parameter parameter in element.Parameters)
        {
            // Parameters without a definition have no name, so they cannot be keyed and are
            // skipped.
            if (parameter.Definition is null)
            {
                continue;
            }

            object? value = null;
            object? convertedValue = null;
            string? units = null;

            // Handle each parameter storage type
            switch (parameter.StorageType)
            {
                case StorageType.Double:
                    value = parameter.AsDouble();
                    ForgeTypeId dataType = parameter.Definition.GetDataType();
                    if (dataType.IsValidObject)
                    {
                        // Some data types have no format options in the document units. In that
                        // case the failure is swallowed, and only the raw internal value is kept,
                        // with no units key.
                        try
                        {
                            ForgeTypeId paramUnitId = doc.GetUnits().GetFormatOptions(dataType).GetUnitTypeId();
                            units = LabelUtils.GetLabelForUnit(paramUnitId);
                            convertedValue = UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), paramUnitId);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }

                    break;
                case StorageType.Integer:
                    value = parameter.AsInteger();
                    break;
                case StorageType.String:
                    value = parameter.AsString();
                    break;
                case StorageType.ElementId:
                    ElementId id = parameter.AsElementId();
                    Element el = doc.GetElement(id);
                    // An id reference is exported as the referenced element's name, or "" when it
                    // does not resolve (including an invalid id). It is never exported as the raw
                    // id.
                    value = el is null ? "" : el.Name;
                    break;
                case StorageType.None:
                default:
                    break;
            }

            // Parameters may share a name. The first keeps the plain key, and later ones get ".2",
            // ".3" and so on. For example, three "Mark" parameters become "Parameter.Mark",
            // "Parameter.Mark.2" and "Parameter.Mark.3".
            var parameterIndex = 2;
            var parameterKey = PARAMETER_PREFIX + parameter.Definition.Name;
            while (objectDictionary.ContainsKey(parameterKey))
            {
                parameterKey = $"{PARAMETER_PREFIX}{parameter.Definition.Name}.{parameterIndex}";
                parameterIndex++;
            }

            objectDictionary.Add(parameterKey, value);
            if (!encounteredPropertyNames.Contains(parameterKey)) encounteredPropertyNames.Add(parameterKey);
            // Add parameter name and value to custom dictionary
            if (convertedValue is not null) // only do this for numeric parameter
            {
                // The converted value is stored under the key with the unit label appended. For
                // example, "Parameter.Length" plus "Millimeters" gives
                // "Parameter.Length.Millimeters".
                parameterKey = parameterKey + "." + units;
                if (!encounteredPropertyNames.Contains(parameterKey)) encounteredPropertyNames.Add(parameterKey);
                if (!objectDictionary.ContainsKey(parameterKey))
                {
                    objectDictionary.Add(parameterKey, convertedValue);
                }
            }
        }

        // Indexer properties are excluded because GetValue on them would need index arguments.
        var properties = element.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0);
        foreach (var property in properties)
        {
            var propertyKey = PROPERTY_PREFIX + property.Name;
            // Reflection may list the same property name more than once, for example through
            // hiding in a derived class. Only the first value is kept.
            if (objectDictionary.ContainsKey(propertyKey))
            {
                continue;
            }

            object? value = null;
            try
            {
                value = property.GetValue(element);
            }
            catch
            {
                // Getters that throw for this element are skipped entirely, so the key is not even
                // registered as a column.
                continue;
            }

            if (!encounteredPropertyNames.Contains(propertyKey)) encounteredPropertyNames.Add(propertyKey);
            if (value is null)
            {
                objectDictionary.Add(propertyKey, null);
            }
            else
            {
                Type valueType = value.GetType();
                // Value types go in as they are. Reference values are reduced to an id string or
                // ToString(), so the serializer never walks Revit object graphs.
                if (valueType.IsValueType)
                {
                    objectDictionary.Add(propertyKey, value);
                }
                else
                {
                    if (value is ElementId elementId)
                    {
                        objectDictionary.Add(propertyKey, elementId.IntegerValue.ToString());
                        continue;
                    }

                    if (value is Element el)
                    {
                        objectDictionary.Add(propertyKey, el.Id.IntegerValue.ToString());
                        continue;
                    }

                    objectDictionary.Add(propertyKey, value.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Calculates material takeoffs computation results.
    /// </summary>
    ///
    /// <remarks>
    /// Calculates material takeoffs computation results considering the element material ids (exclude material) or the element paint materials ids. This computation is based on the project unit formatting option.
    /// </remarks>
    ///
    /// <param name="element">DB.Element to be stored.</param>
    /// <param name="elementId">String value representing the element DB.Element.Id.</param>
    /// <param name="materialIds">DB.ElementId collection representing the unique material Id assigned to an element.</param>
    /// <param name="usePaintMaterial">Boolean value to indicate whether or not to use the paint materials ids for material takeoffs calculation; otherwise use the exclude materials ids for material takeoffs calculation.</param>
    /// <param name="encounteredMaterialsById">Dictionary containing the unique materials encountered during the material takeoffs calculations.</param>
    /// <param name="objectMaterialUsages">List containing the object-material derivative relationship containing the Material takeoffs calculation.</param>
    /// <param name="areaUnitFactor">Double value to be used to convert DB.Area values to the project units formatting options.</param>
    /// <param name="areaUnitName">String value to be used to set the units of a converted value from DB.Area units to the project units formatting options.</param>
    /// <param name="volumeUnitFactor">Double value to be used to convert DB.Volume values to the project units formatting options.</param>
    /// <param name="volumeUnitName">String value to be used to set the units of a converted value from DB.Volume to the project's units formatting options.</param>
    /// <param name="encounteredMaterialPropertyNames">Hashset containing the property names of the different objects to export.</param>
    private void DistillElementMaterials(Element element,
        string elementId,
        IEnumerable<ElementId> materialIds,
        bool usePaintMaterial,
        Dictionary<string, Material> encounteredMaterialsById,
        List<ObjectMaterialUsage> objectMaterialUsages,
        double areaUnitFactor,
        string? areaUnitName,
        double volumeUnitFactor,
        string? volumeUnitName,
        HashSet<string> encounteredMaterialPropertyNames)
    {
        // Materials are deduplicated by document name plus material name. Two materials with the
        // same name in one document collapse into one entry with the first one's ElementId, but
        // each usage is still recorded.
        foreach (ElementId materialId in materialIds)
        {
            var material =
                element.Document.GetElement(materialId) as Autodesk.Revit.DB.Material;
            if (material is null || !material.IsValidObject) continue;
            var documentName = GetDocumentName(material.Document);
            var id = documentName + "." + material.Name;
            if (!encounteredMaterialsById.ContainsKey(id))
            {
                var materialModel = new Material
                {
                    Name = material.Name,
                    ElementId = materialId.ToString(),
                    DocumentName = documentName,
                    Id = id,
                };
                AddElementParametersToObjectDictionary(material, materialModel.Properties,
                    encounteredMaterialPropertyNames);
                encounteredMaterialsById.Add(id, materialModel);
            }

            // Volume has no paint variant, so paint usages carry whatever volume the API returns
            // for that material.
            double areaSqft = element.GetMaterialArea(materialId, usePaintMaterial);
            double volumeCft = element.GetMaterialVolume(materialId);
            ObjectMaterialUsage objectMaterialUsage = new ObjectMaterialUsage()
            {
                MaterialId = id,
                ObjectId = elementId,
                AreaSqft = areaSqft,
                AreaCalculated = areaSqft * areaUnitFactor,
                AreaCalculatedUnit = areaUnitName,
                VolumeCft = volumeCft,
                VolumeCalculated = volumeCft * volumeUnitFactor,
                VolumeCalculatedUnit = volumeUnitName,
            };
            objectMaterialUsages.Add(objectMaterialUsage);
        }
    }

    private string GetDocumentName(Document document)
    {
        // A document that has never been saved has an empty PathName, so the name becomes "".
        var documentName = System.IO.Path.GetFileNameWithoutExtension(document.PathName);
        return documentName;
    }

    private class DocumentInfo
    {
        public string? Path { get; set; }
        public string? OrganizationDescription { get; set; }
        public string? OrganizationName { get; set; }
        public string? BuildingName { get; set; }
        public string? Author { get; set; }
        public string? Number { get; set; }
        public string? Name { get; set; }
        public string? Address { get; set; }
        public string? ClientName { get; set; }
        public string? Status { get; set; }
        public string? IssueDate { get; set; }
    }

    private class Material
    {
        public string? Name { get; set; }
        public string? ElementId { get; set; }
        public string? DocumentName { get; set; }
        public string? Id { get; set; }

        [Newtonsoft.Json.JsonExtensionData] public Dictionary<string, object?> Properties { get; set; } = new();
    }

    private class ObjectMaterialUsage
    {
        /// <summary>
        /// The unique Id string representing the material associated to the element.
        /// </summary>
        public string? MaterialId { get; set; }

        /// <summary>
        /// The unique Id string of the element.
        /// </summary>
        public string? ObjectId { get; set; }

        /// <summary>
        /// The calculated area in squared feet.
        /// </summary>
        public double AreaSqft { get; set; }

        /// <summary>
        /// The calculated area converted to the project unit formatting options.
        /// </summary>
        public double AreaCalculated { get; set; }

        /// <summary>
        /// The area units associated to the AreaCalculated property based on the project unit formatting options.
        /// </summary>
        public string? AreaCalculatedUnit { get; set; }

        /// <summary>
        /// The calculated volume in cubic feet.
        /// </summary>
        public double VolumeCft { get; set; }

        /// <summary>
        /// The calculated volume converted to the project unit formatting options.
        /// </summary>
        public double VolumeCalculated { get; set; }

        /// <summary>
        /// The volume units associated to the VolumeCalculated property based on the project unit formatting options.
        /// </summary>
        public string? VolumeCalculatedUnit { get; set; }
    }
}
