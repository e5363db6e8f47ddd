/*
 * Starts the Windows Forms application with an empty ApplicationContext, then asynchronously
 * builds the shared WebView2 environment and the first browser window. That window becomes the
 * main form, so closing it ends the message loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace FeatherBrowser
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Installed before StartAsync runs so that its awaits resume on the UI thread;
            // Application.Run has not started yet at this point.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            // A context without a main form keeps the message loop alive until StartAsync assigns
            // one.
            var context = new ApplicationContext();
            StartAsync(context);
            Application.Run(context);
        }

        private static async void StartAsync(ApplicationContext context)
        {
            var main = await CreateMainWindowAsync(new BrowserStorage());
            context.MainForm = main;
            main.Show();
        }

        /// <summary>
        /// One environment, ad blocker and extension host are shared by every window, private ones
        /// included. The "--disable-gpu" argument is passed only when hardware acceleration is off.
        /// </summary>
        public static async Task<BrowserForm> CreateMainWindowAsync(BrowserStorage storage)
        {
            var options = new CoreWebView2EnvironmentOptions(storage.Settings.HardwareAcceleration ? null : "--disable-gpu")
            {
                AreBrowserExtensionsEnabled = true
            };
            var env = await CoreWebView2Environment.CreateAsync(null, storage.ProfileDir, options);
            var adBlocker = new AdBlocker(storage.Settings.AdBlockEnabled, storage.Settings.CustomBlockRules, storage.Settings.AdBlockWhitelist);
            var extHost = new ExtensionHost(storage);
            // Declared as null first so the lambda can refer to itself, which lets a private
            // window open further private windows.
            Action openIncognito = null;
            openIncognito = () => new BrowserForm(storage, env, adBlocker, extHost, true, openIncognito).Show();
            return new BrowserForm(storage, env, adBlocker, extHost, false, openIncognito);
        }
    }
}
