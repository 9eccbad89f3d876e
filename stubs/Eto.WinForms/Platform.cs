// Stand-in for Eto.WinForms (Eto.Platform.Windows): the WinForms platform and its web view handlers, only the members TalvoLia's launcher calls.
using System;
using System.IO;
using System.Reflection;
using Eto.Forms;
using Eto.WinForms.Forms.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SWF = System.Windows.Forms;

namespace Eto.WinForms
{
    public class Platform : Eto.Platform
    {
        bool _UseWebView2;

        // web views use Edge WebView2 instead of the Internet Explorer control
        public void UseWebView2()
        {
            _UseWebView2 = true;
        }

        protected override Widget.IHandler CreateHandler(Type widgetType)
        {
            if (widgetType == typeof(WebView))
            {
                return _UseWebView2 ? (Widget.IHandler)new WebView2Handler() : new WebViewHandler();
            }
            // Only WebView gets a handler in this stub, and every other widget type gets null. The
            // real WinForms platform supplies handlers for all Eto controls.
            return null;
        }
    }
}

namespace Eto.WinForms.Forms.Controls
{
    public enum WebView2InstallMode { Manual, Automatic, Fallback, Fixed }

    public static class WebView2Loader
    {
        public static WebView2InstallMode InstallMode = WebView2InstallMode.Manual;
    }

    public class WebView2Handler : WebView.IHandler
    {
        bool _ContextMenu = true;

        public WebView2Handler()
        {
            string _Name = (Assembly.GetEntryAssembly() ?? typeof(WebView2Handler).Assembly).GetName().Name;
            Control.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _Name, "WebView2") };
            Control.CoreWebView2InitializationCompleted += (_s, _e) =>
            {
                if (_e.IsSuccess)
                {
                    Control.CoreWebView2.Settings.AreDefaultContextMenusEnabled = _ContextMenu;
                }
            };
        }

        public WebView2 Control { get; } = new WebView2();

        SWF.Control WebView.IHandler.Control { get { return Control; } }

        public Uri Url
        {
            get { return Control.Source; }
            set { Control.Source = value; }
        }

        public bool BrowserContextMenuEnabled
        {
            get { return _ContextMenu; }
            set
            {
                _ContextMenu = value;
                if (Control.CoreWebView2 != null)
                {
                    Control.CoreWebView2.Settings.AreDefaultContextMenusEnabled = value;
                }
            }
        }
    }

    public class WebViewHandler : WebView.IHandler
    {
        public SWF.WebBrowser Control { get; } = new SWF.WebBrowser();

        SWF.Control WebView.IHandler.Control { get { return Control; } }

        public Uri Url
        {
            get { return Control.Url; }
            set { Control.Url = value; }
        }

        public bool BrowserContextMenuEnabled
        {
            get { return Control.IsWebBrowserContextMenuEnabled; }
            set { Control.IsWebBrowserContextMenuEnabled = value; }
        }
    }
}
