/*
 * Starts the Windows launcher and picks between an embedded WebView2 view and browser mode. When
 * the WebView2 runtime is not registered, "-b" is added to the arguments, so the same flag scan
 * that handles user input also turns on browser mode. Outside browser mode, WebView2 and styles
 * named "EnableShortcuts" are registered on the platform before the application and main form are
 * created.
 */
using System;
using Launcher;
using Eto;
using Eto.Forms;
using Eto.Drawing;
using Eto.WinForms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Eto.WinForms.Forms.Controls;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Launcher.Win
{
    class MainClass
    {
        static bool CheckWebView2Runtime()
        {
            // On a 64-bit OS the WOW6432Node key is read instead of the native path.
            bool is64bits = Environment.Is64BitOperatingSystem;
            string regWowPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            string regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            var data = Registry.GetValue(is64bits ? regWowPath : regPath, "pv", null);
            // Registry.GetValue yields null here both when the key is missing and when "pv" is
            // absent, so only a non-empty string counts as installed.
            return (data as string) != null && !string.IsNullOrEmpty(data as string);
        }

        [STAThread]
        public static void Main(string[] args)
        {

            var platform = new Eto.WinForms.Platform();

            if (!CheckWebView2Runtime())
            {
                if (args != null)
                {
                    // This check is exact and case-sensitive, but the scan below trims and
                    // lowercases, so "--Browser" still gets "-b" appended.
                    if (!new List<string>(args).Contains("-b") && !new List<string>(args).Contains("--browser"))
                    {
                        args = new List<string>(args) { "-b" }.ToArray();
                    }
                }
            }

            bool useBrowserMode = false;

            // The null-conditional makes a null array count as no arguments.
            if (args?.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    var ag = args[i].Trim().ToLower();
                    if (new List<string>() { "-b", "--browser" }.Contains(ag))
                    {
                        useBrowserMode = true;
                        break;
                    }
                }
            }

            if (useBrowserMode == false)
            {
                platform.UseWebView2();

                WebView2Loader.InstallMode = WebView2InstallMode.Fixed;
                Style.Add<WebView2Handler>("EnableShortcuts", handler =>
                {
                    var target = handler.Control;
                    // CoreWebView2 only exists after initialization, so its settings must be
                    // changed in this event.
                    target.CoreWebView2InitializationCompleted += (sender, e) =>
                    {
                        var s = (WebView2)sender;
                        s.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    };
                });
                Style.Add(
                    "EnableShortcuts",
                    delegate (WebViewHandler webview)
                    {
                        webview.Control.WebBrowserShortcutsEnabled = true;
                    }
                );
            }
            var application = new Eto.Forms.Application(platform);
            // The form receives the arguments, including any appended "-b".
            application.Run(new frmMain(args));

        }
    }
}
