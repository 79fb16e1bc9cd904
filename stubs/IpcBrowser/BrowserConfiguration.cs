// Stand-in for the WebView2 browser dialog library's configuration (see ExternalBrowserDialog.cs).
namespace Informaxyz.Common.IpcBrowser.Webview2.Shared;

public enum WindowMode
{
    FourByThree
}

public class BrowserConfiguration
{
    public string? CachePath { get; set; }
    public int DialogHeight { get; set; }
    public int DialogWidth { get; set; }
    public string? IconPath { get; set; }
    public string? Url { get; set; }
    public string? LoaderImagePath { get; set; }
    public bool IsDebug { get; set; }
    public string? Title { get; set; }
    public WindowMode WindowMode { get; set; }
    public string? Js2NetObjectName { get; set; }
    public string? Js2NetObjectOptionalExecuteFunctionName { get; set; }
    public string? Net2JsObjectName { get; set; }
    public string? Net2JsObjectOptionalExecuteFunctionName { get; set; }
}
