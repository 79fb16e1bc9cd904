// Stand-in for the WebView2 browser dialog library: a renderer is not rebuilt here, so standard
// input and output stand for the page. Each input line is one message from the page's JavaScript;
// each state sent to the page is written as the JavaScript call the real dialog runs in it.
using System;
using System.Drawing;
using System.IO;
using Informaxyz.Common.IpcBrowser.Webview2.Shared;
using Newtonsoft.Json;

namespace Informaxyz.Common.IpcBrowser.Webview2.Controller;

public class ExternalBrowserDialog
{
    private readonly BrowserConfiguration configuration;
    private readonly Action<string> onMessage;

    public ExternalBrowserDialog(BrowserConfiguration configuration, Action<string> onMessage, Action<Size> onResized)
    {
        this.configuration = configuration;
        this.onMessage = onMessage;
    }

    public bool IsRunning { get; private set; }

    /// <summary>Loads the page, then hands on the page's messages until the window closes.</summary>
    public void Show()
    {
        if (!File.Exists(configuration.Url))
        {
            throw new FileNotFoundException($"The page could not be loaded: {configuration.Url}", configuration.Url);
        }

        Console.Out.WriteLine($"{configuration.Title}: {configuration.Url}");
        IsRunning = true;
        string? message;
        while (IsRunning && (message = Console.In.ReadLine()) is not null)
        {
            try
            {
                onMessage(message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }

        IsRunning = false;
    }

    public void SendAction(object state) => Console.Out.WriteLine(
        $"{configuration.Net2JsObjectName}.{configuration.Net2JsObjectOptionalExecuteFunctionName}({JsonConvert.SerializeObject(state)})");

    public void Close() => IsRunning = false;
}
