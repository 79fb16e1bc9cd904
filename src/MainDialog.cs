/*
 * Manages one WebView2-based browser dialog that hosts the add-in's HTML UI and connects it to a
 * redux-style reducer. Messages from the page are parsed as JSON dictionaries and passed to the
 * reducer. Reducer state changes are sent back to the page, but only while the dialog is running.
 * The dialog is created on the first Show and reused on later calls.
 */
using Autodesk.Revit.UI;
using PriteTor.RTBI.Revit.Models;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PriteTor.RTBI.Revit.Addin.Implementations
{
    using Informaxyz.Common.IpcBrowser.Webview2.Controller;
    using Informaxyz.Common.IpcBrowser.Webview2.Shared;
    using Newtonsoft.Json;
    using System.Drawing;
    using System.IO;
    using System.Reflection;

    class MainDialog : IMainWindow
    {
        private readonly IGlobalStore globalStore;
        private readonly IReduxReducer reduxReducer;

        /// <summary>
        /// The dialog counts as visible only when it exists and is running. Show and Close check
        /// this, so a repeated call does nothing.
        /// </summary>
        public bool IsVisible { get => browserDialog != null && browserDialog.IsRunning; }
        ExternalBrowserDialog? browserDialog = null;

        public MainDialog(IGlobalStore globalStore, IReduxReducer reduxReducer)
        {
            this.globalStore = globalStore;
            this.reduxReducer = reduxReducer;

            // Because the handler returns early when no dialog is running, state changes raised
            // before the first Show, or after the dialog closes, are not sent.
            reduxReducer.OnStateChanged += HandleReduxReducerStateChanged;
        }

        public void Close()
        {
            if (!IsVisible) return;
            browserDialog!.Close();
        }

        public void Show()
        {
            if (IsVisible) return;
            // A dialog that already exists but has stopped running is shown again rather than
            // rebuilt, so it keeps its original configuration and callbacks.
            if (browserDialog != null)
            {
                browserDialog.Show();
            }
            else
            {
                // UI assets are resolved from a Resources folder beside the executing assembly.
                // The icon, the loader image and UI/index.html must be deployed there.
                var resourcesPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources");

                var browserConfiguration = new BrowserConfiguration()
                {
                    CachePath = globalStore.GetAppTempDirectoryPath(),
                    DialogHeight = 500,
                    DialogWidth = 500,
                    IconPath = Path.Combine(resourcesPath, "rtbi.ico"),
                    Url = Path.Combine(resourcesPath, "UI", "index.html"),
                    LoaderImagePath = Path.Combine(resourcesPath, "loader.gif"),
                    IsDebug = false,
                    Title = "RTBI, by Northwind Labs",
                    WindowMode = WindowMode.FourByThree,
                    Js2NetObjectName = "revit",
                    Js2NetObjectOptionalExecuteFunctionName = "execute",
                    Net2JsObjectName = "fromRevit",
                    Net2JsObjectOptionalExecuteFunctionName = "updatePartialState",
                    
                };
                browserDialog = new ExternalBrowserDialog(browserConfiguration, HandleMessageReceived, HandleBrowserResized);
                browserDialog.Show();
            }

           
        }


        private void HandleMessageReceived(string message)
        {
            // Each message must be a JSON object. Newtonsoft throws on text that isn't valid JSON,
            // and a literal null passes a null dictionary on to Reduce.
            var dictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(message);
            reduxReducer.Reduce(dictionary);
        }

        private void HandleBrowserResized(Size size)
        {

            
        }

        private void HandleReduxReducerStateChanged(object? sender, Dictionary<string, object?> e)
        {
            if (browserDialog == null || !browserDialog.IsRunning) return;

            browserDialog.SendAction(e);
        }

    }
}
