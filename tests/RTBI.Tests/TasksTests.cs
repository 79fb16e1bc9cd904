/*
 * Tests the add-in's task classes (category listing, single-table element export, highlighting and
 * isolation) against a document loaded from model.json in the test output folder. Each test gets a
 * new UIApplication, TaskExecutor and GlobalStore, and the store keeps its settings in a temporary
 * directory of its own. Test parallelization is off for the whole assembly, so tests run one at a
 * time. A test must call Open before running a task: without an active document, every task fails
 * with "No Active Document." The Export helper writes the collection type into the store before
 * building the export task, because the task reads it from there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using PriteTor.RTBI.Revit.Addin.Implementations;
using PriteTor.RTBI.Revit.Addin.Models;
using PriteTor.RTBI.Revit.Enums;
using PriteTor.RTBI.Revit.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RTBI.Tests;

public class TasksTests
{
    private readonly UIApplication app = new();
    private readonly TaskExecutor executor = new();
    /// <summary>
    /// A new temporary directory per test instance keeps one test's saved settings out of
    /// another's.
    /// </summary>
    private readonly string settingsPath = Directory.CreateTempSubdirectory().FullName;
    private readonly GlobalStore store;

    public TasksTests()
    {
        // The store persists settings under settingsPath; the Settings test reopens the same path
        // to check that they were saved.
        store = new GlobalStore(settingsPath);
    }

    /// <summary>
    /// Resolved from AppContext.BaseDirectory, so model.json must be copied to the build output.
    /// The opened document becomes the active one that every task reads.
    /// </summary>
    private UIDocument Open() => app.OpenAndActivateDocument(Path.Combine(AppContext.BaseDirectory, "model.json"));

    private async Task<JObject> Export(ElementExportCollectionType type)
    {
        store.SetElementExportCollectionType(type);
        var result = await new GetElementsTaskSingleTable(executor, store).GetElements();
        // Passing result.Error as the message puts the task's own error in the test failure
        // output.
        Assert.True(result.Success, result.Error);
        // Serializes the result into a JObject keyed by table name, such as "Elements" or
        // "Materials".
        return JObject.FromObject(result.Result!);
    }

    /// <summary>
    /// Keeps row order, so assertions on the returned array check export order as well as
    /// membership.
    /// </summary>
    private static string[] Ids(JObject export, string table) => export[table]!.Select(row => (string)row["Id"]!).ToArray();

    [Fact]
    public async Task CategoriesAllowingBoundParametersAreListedByName()
    {
        Open();
        var result = await new GetOpenDocumentCategoriesTask(executor).GetOpenDocumentCategories();
        var categories = Assert.IsType<SortedList<string, long>>(result.Result);
        // SortedList orders its keys by name, and the values follow in that same order, giving
        // each category's id.
        Assert.Equal(["Curtain Panels", "Doors", "Walls"], categories.Keys);
        Assert.Equal([-2000170L, -2000023L, -2000011L], categories.Values);
    }

    [Fact]
    public async Task CurrentViewExportFlattensElementsTypesAndMaterials()
    {
        Open();
        var export = await Export(ElementExportCollectionType.CurrentView);

        Assert.Equal(["1", "2", "3"], Ids(export, "Elements"));
        var wall = (JObject)export["Elements"]![0]!;
        // The key exists with a JSON null value, which is different from the key being absent.
        Assert.Equal(JTokenType.Null, wall["Property.Host"]!.Type);
        // The indexer returns null for a missing key, so element 2 has no Mark column at all.
        Assert.Null(export["Elements"]![1]!["Parameter.Mark"]);
        Assert.Equal("model", (string?)wall["DocumentName"]);
        Assert.Equal("Walls", (string?)wall["CategoryName"]);
        Assert.Equal("10", (string?)wall["TypeId"]);
        Assert.Equal("W1", (string?)wall["Parameter.Mark"]);
        // A second parameter with the same name gets a ".2" suffix instead of overwriting the
        // first.
        Assert.Equal("W1-b", (string?)wall["Parameter.Mark.2"]);
        Assert.Equal(32.8, (double)wall["Parameter.Length"]!);
        // 32.8 ft × 304.8 mm/ft = 9997.44 mm, checked to 6 decimal places.
        Assert.Equal(9997.44, (double)wall["Parameter.Length.Millimeters"]!, 6);
        Assert.Equal(5.0, (double)wall["Parameter.Cost"]!);
        // Cost has no unit-converted companion columns.
        Assert.DoesNotContain(wall.Properties(), p => p.Name.StartsWith("Parameter.Cost."));
        Assert.Equal("Concrete", (string?)wall["Parameter.Structural Material"]);

        Assert.Equal(["10"], Ids(export, "ElementTypes"));
        var material = Assert.Single(export["Materials"]!);
        // The material Id joins the document name and the material name with a dot, while
        // ElementId holds the numeric id.
        Assert.Equal("model.Concrete", (string?)material["Id"]);
        Assert.Equal("20", (string?)material["ElementId"]);
        Assert.Equal("Concrete", (string?)material["Property.Name"]);

        var usages = export["ObjectMaterialUsages"]!.ToArray();
        Assert.Equal([100.0, 12.0], usages.Select(u => (double)u["AreaSqft"]!));
        Assert.All(usages, u => Assert.Equal("model.Concrete", (string?)u["MaterialId"]));
        // 100 sq ft × 0.09290304 m²/sq ft = 9.290304 m².
        Assert.Equal(9.290304, (double)usages[0]["AreaCalculated"]!, 9);
        Assert.Equal("Square meters", (string?)usages[0]["AreaCalculatedUnit"]);
        // The expected volume is 6.5 cubic feet converted at 0.028316846592 m³ per cubic foot.
        Assert.Equal(6.5 * 0.028316846592, (double)usages[0]["VolumeCalculated"]!, 9);
        Assert.Equal("Cubic meters", (string?)usages[0]["VolumeCalculatedUnit"]);

        Assert.Equal("Clinic", (string?)export["DocumentInfo"]!["Name"]);
        Assert.Equal("P-17", (string?)export["DocumentInfo"]!["Number"]);
        Assert.EndsWith("model.json", (string?)export["DocumentInfo"]!["Path"]);
    }

    [Fact]
    public async Task WholeModelExportLeavesOutTypesAndViewOwnedElements()
    {
        Open();
        var export = await Export(ElementExportCollectionType.WholeModel);
        // Element 3 is missing from the whole-model export, while 100 (the view used by the
        // isolate test) and 20 (the material) are included.
        Assert.Equal(["100", "101", "20", "1", "2", "5"], Ids(export, "Elements"));
        Assert.Equal(["10", "11"], Ids(export, "ElementTypes"));
    }

    [Fact]
    public async Task SettingsExportTakesTheStoredCategories()
    {
        Open();
        store.SetElementExportCollectionType(ElementExportCollectionType.Settings);
        var failed = await new GetElementsTaskSingleTable(executor, store).GetElements();
        Assert.False(failed.Success);
        // The Settings mode fails until at least one category id has been stored.
        Assert.Equal("No categories are exposed, please select at least one category to expose.", failed.Error);

        // -2000023 is the Doors category, according to the category test above.
        store.SetDefaultExportedCategoryIds([-2000023]);
        var export = await Export(ElementExportCollectionType.Settings);
        Assert.Equal(["5"], Ids(export, "Elements"));
        // An empty Level parameter is exported as an empty string, not as null.
        Assert.Equal("", (string?)export["Elements"]![0]!["Parameter.Level"]);
        Assert.Equal(["11"], Ids(export, "ElementTypes"));
        Assert.Empty(export["Materials"]!);

        // A fresh store on the same path proves that both settings were written to disk.
        var reread = new GlobalStore(settingsPath);
        Assert.Equal(ElementExportCollectionType.Settings, reread.GetElementExportCollectionType());
        Assert.Equal([-2000023L], reread.GetDefaultExportedCategoryIds());
    }

    [Fact]
    public async Task HighlightSelectsTheIdsThatExist()
    {
        var document = Open();
        var result = await new HighlightElementsTask(executor).HighlightElements([1, 999]);
        // Id 999 does not exist, so it is dropped, and only id 1 is returned and selected.
        Assert.Equal([1], (IEnumerable<int>)result.Result!);
        Assert.Equal([new ElementId(1)], document.Selection.GetElementIds());
    }

    [Fact]
    public async Task IsolateAddsCurtainPanelHostsAndReplacesEarlierIsolation()
    {
        var document = Open();
        var task = new IsolateElementsTask(executor);
        // Lists the elements visible in view 100, in collector order.
        IEnumerable<int> Shown() => new FilteredElementCollector(document.Document, new ElementId(100)).Select(e => e.Id.IntegerValue);

        var result = await task.IsolateElements([2, 999]);
        // The host wall 1 is appended after curtain panel 2, and the missing id 999 is dropped.
        Assert.Equal([2, 1], (IEnumerable<int>)result.Result!);
        Assert.Equal([1, 2], Shown());

        result = await task.IsolateElements([3]);
        Assert.Equal([3], (IEnumerable<int>)result.Result!);
        // The second call replaces the first isolation, so only element 3 stays visible.
        Assert.Equal([3], Shown());

        var model = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "model.json")));
        // Makes a copy of the model whose first element reports no temporary visibility support,
        // then opens it as the active document.
        model["elements"]![0]!["canUseTemporaryVisibilityModes"] = false;
        var schedule = Path.Combine(settingsPath, "schedule.json");
        File.WriteAllText(schedule, model.ToString());
        app.OpenAndActivateDocument(schedule);
        result = await task.IsolateElements([1]);
        Assert.False(result.Success);
        Assert.Equal("The view does not support temporary visibility modes.", result.Error);
    }

    [Fact]
    public async Task EveryTaskFailsWithoutAnOpenDocument()
    {
        // No document is opened here, and the UIApplication is new, so nothing is active.
        ITaskResult[] results =
        [
            await new GetOpenDocumentCategoriesTask(executor).GetOpenDocumentCategories(),
            await new GetElementsTaskSingleTable(executor, store).GetElements(),
            await new HighlightElementsTask(executor).HighlightElements([1]),
            await new IsolateElementsTask(executor).IsolateElements([1]),
        ];
        // Comparing a tuple checks Success and Error together in one assertion.
        Assert.All(results, r => Assert.Equal((false, "No Active Document."), (r.Success, r.Error)));
    }
}
