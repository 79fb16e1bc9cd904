using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using PriteTor.RTBI.Revit.Addin;
using PriteTor.RTBI.Revit.Addin.Implementations;

namespace RTBI.Tests;

public class StartTests
{
    [Fact]
    public void TheStartedAddinAnswersThePagesMessages()
    {
        // The add-in keeps its settings under the user's application-data folder: a temporary one here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var uiApplication = new UIApplication();
        // Must be open before the messages are handled, or each task answers "No Active Document."
        uiApplication.OpenAndActivateDocument(Path.Combine(AppContext.BaseDirectory, "model.json"));
        var app = new App();
        app.OnStartup(new UIControlledApplication());

        string[] messages =
        [
            """{"type":"getOpenDocumentCategories"}""",
            """{"type":"setElementExportCollectionType","payload":"Settings"}""",
            """{"type":"setDefaultExportedCategoryIds","payload":[-2000011]}""",
            """{"type":"getSettings"}""",
            """{"type":"getElements"}""",
            """{"type":"highlightElements","payload":[1,999]}""",
            """{"type":"setElementExportCollectionType","payload":"Nowhere"}""",
            """{"type":"noSuchAction"}""",
            "null",
        ];
        // Kept so the finally block restores the console even if Execute throws.
        var (consoleIn, consoleOut, output) = (Console.In, Console.Out, new StringWriter());
        Console.SetIn(new StringReader(string.Join("\n", messages)));
        Console.SetOut(output);
        try
        {
            var message = "";
            Assert.Equal(Result.Succeeded, new ShowMainDialogCommand().Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet()));
        }
        finally
        {
            Console.SetIn(consoleIn);
            Console.SetOut(consoleOut);
        }

        app.OnShutdown(new UIControlledApplication());

        // Each answer is a line "fromRevit.updatePartialState(<json>)". The slice drops the prefix
        // and the closing ')'.
        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.StartsWith("fromRevit.updatePartialState("))
            .Select(line => JObject.Parse(line["fromRevit.updatePartialState(".Length..^1])).ToArray();
        // Nine messages, seven answers: noSuchAction and "null" raise nothing.
        Assert.Equal(7, lines.Length);
        Assert.Equal(["Curtain Panels", "Doors", "Walls"],
            ((JObject)lines[0]["openDocumentCategories"]!["Result"]!).Properties().Select(p => p.Name));
        Assert.Equal("Settings", (string?)lines[1]["elementExportCollectionType"]);
        // lines[2], the answer to setDefaultExportedCategoryIds, is not checked. getSettings
        // answers fourth.
        Assert.Equal("""{"elementExportCollectionType":"Settings","defaultExportedCategoryIds":[-2000011]}""",
            lines[3].ToString(Newtonsoft.Json.Formatting.None));
        // Settings mode with only Walls (-2000011) exports walls 1 and 3.
        Assert.Equal(["1", "3"], lines[4]["elements"]!["Result"]!["Elements"]!.Select(row => (string)row["Id"]!));
        // 999 doesn't exist and is dropped.
        Assert.Equal([1], lines[5]["highlightedElements"]!["Result"]!.Values<int>());
        Assert.Equal("Requested value 'Nowhere' was not found.", (string?)lines[6]["error"]);
    }

    [Fact]
    public void MachineIdIsTheOneWmicReports()
    {
        // Puts the stubs folder first on PATH so the provider finds its command there.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        string expected;
        try
        {
            expected = File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim();
        }
        catch (Exception)
        {
            // Used when product_uuid can't be read.
            expected = File.ReadAllText("/etc/machine-id").Trim();
        }

        Assert.Equal(expected, new DefaultMuidProvider().GetMuid());

        var path = Environment.GetEnvironmentVariable("PATH");
        // An empty folder as PATH, so no command is found and the provider gives its fixed answer.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
        try
        {
            Assert.Equal("something-went-wrong", new DefaultMuidProvider().GetMuid());
        }
        finally
        {
            // Restored because the environment is shared by the whole test process.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
