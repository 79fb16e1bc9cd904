using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PriteTor.RTBI.Revit.Enums;
using PriteTor.RTBI.Revit.Models;

namespace PriteTor.RTBI.Revit.Addin.Implementations;

/// <summary>
/// Does what the page's actions ({"type": ..., "payload": ...}) ask and raises the part of the
/// state that each one changed. An action it can't act on raises {"error": message}.
/// </summary>
public class ReduxReducer : IReduxReducer
{
    private readonly IGlobalStore globalStore;
    private readonly IGetElementsTask getElementsTask;
    private readonly IGetOpenDocumentCategoriesTask getOpenDocumentCategoriesTask;
    private readonly IHighlightElementsTask highlightElementsTask;
    private readonly IIsolateElementsTask isolateElementsTask;
    private readonly IMuidProvider muidProvider;

    public event EventHandler<Dictionary<string, object?>>? OnStateChanged;

    public ReduxReducer(IGlobalStore globalStore,
        IGetElementsTask getElementsTask,
        IGetOpenDocumentCategoriesTask getOpenDocumentCategoriesTask,
        IHighlightElementsTask highlightElementsTask,
        IIsolateElementsTask isolateElementsTask,
        IMuidProvider muidProvider)
    {
        this.globalStore = globalStore;
        this.getElementsTask = getElementsTask;
        this.getOpenDocumentCategoriesTask = getOpenDocumentCategoriesTask;
        this.highlightElementsTask = highlightElementsTask;
        this.isolateElementsTask = isolateElementsTask;
        this.muidProvider = muidProvider;
    }

    /// <summary>
    /// Callers can't await this. The answer arrives only through OnStateChanged, possibly after
    /// Reduce has returned.
    /// </summary>
    public async void Reduce(Dictionary<string, object>? action)
    {
        // A null action, as the page's "null" message would give, raises nothing.
        if (action is null) return;
        // An action without a payload gets null here. Payload turns that into an error for the
        // actions that need one.
        var payload = action.GetValueOrDefault("payload");
        Dictionary<string, object?> state;
        try
        {
            // A missing type is null and falls to default.
            switch (action.GetValueOrDefault("type"))
            {
                case "getOpenDocumentCategories":
                    state = new() { ["openDocumentCategories"] = await getOpenDocumentCategoriesTask.GetOpenDocumentCategories() };
                    break;
                case "getElements":
                    state = new() { ["elements"] = await getElementsTask.GetElements() };
                    break;
                case "highlightElements":
                    state = new() { ["highlightedElements"] = await highlightElementsTask.HighlightElements(Payload<List<int>>(payload)) };
                    break;
                case "isolateElements":
                    state = new() { ["isolatedElements"] = await isolateElementsTask.IsolateElements(Payload<List<int>>(payload)) };
                    break;
                case "getSettings":
                    state = new()
                    {
                        ["elementExportCollectionType"] = globalStore.GetElementExportCollectionType().ToString(),
                        ["defaultExportedCategoryIds"] = globalStore.GetDefaultExportedCategoryIds(),
                    };
                    break;
                case "setElementExportCollectionType":
                    // Enum.Parse is case-sensitive. An unknown name throws, and its message, e.g.
                    // "Requested value 'Nowhere' was not found.", is raised as the error.
                    globalStore.SetElementExportCollectionType(Enum.Parse<ElementExportCollectionType>(Payload<string>(payload)));
                    // Read back from the store, so the page sees what was saved.
                    state = new() { ["elementExportCollectionType"] = globalStore.GetElementExportCollectionType().ToString() };
                    break;
                case "setDefaultExportedCategoryIds":
                    globalStore.SetDefaultExportedCategoryIds(Payload<HashSet<long>>(payload));
                    state = new() { ["defaultExportedCategoryIds"] = globalStore.GetDefaultExportedCategoryIds() };
                    break;
                case "getMuid":
                    state = new() { ["muid"] = muidProvider.GetMuid() };
                    break;
                // Unknown types raise nothing, not even an error.
                default:
                    return;
            }
        }
        catch (Exception e)
        {
            // Only the message is raised, under "error" rather than the action's own key.
            state = new() { ["error"] = e.Message };
        }

        OnStateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// The JToken round trip converts whatever the page's JSON became (JArray, longs) into T, e.g.
    /// [1,999] into a List&lt;int&gt;. An absent payload, or one converting to null, throws.
    /// </summary>
    private static T Payload<T>(object? payload) =>
        (payload is null ? default : JToken.FromObject(payload).ToObject<T>()) ??
        throw new ArgumentException("The action has no payload.");
}
