/*
 * Hosts the top-level window. The constructor restores size, position and maximized state from
 * AppStatus and loads BrowserPage into its frame. On close it writes the geometry back to
 * AppStatus for App_Exit to save, detaches its event managers, stops both browsers' script
 * managers and calls the system script's end method.
 */
using System;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using Rice;

namespace Cooker
{
    public partial class MainWindow : Window
    {
        public BrowserPage BrowserPage = null;
        public ExBrowserControl MainExBrowser = null;
        public ExBrowserControl SubExBrowser = null;
        public ActivatedEventManager ActivatedEventManager = new ActivatedEventManager();
        public DeactivatedEventManager DeactivatedEventManager = new DeactivatedEventManager();
        public ClosingEventManager ClosingEventManager = new ClosingEventManager();

        public MainWindow()
        {
            InitializeComponent();
            this.Top = AppStatus.Top;
            this.Left = AppStatus.Left;
            this.Width = AppStatus.Width;
            this.Height = AppStatus.Height;
            if (AppStatus.Max == true)
            {
                this.WindowState = WindowState.Maximized;
            }

            // BrowserPage is loaded into the frame by relative URI.
            Uri uri = new Uri("/BrowserPage.xaml", UriKind.Relative);
            this.rootFrame.Source = uri;
            this.Closed += new EventHandler(Window_Closed);
        }

        void Window_Closed(object sender, EventArgs e)
        {
            // The maximized flag is taken first because the lines below reset the window to Normal
            // and read its geometry in that state.
            if (this.WindowState == WindowState.Maximized)
            {
                AppStatus.Max = true;
            }
            else
            {
                AppStatus.Max = false;
            }

            this.WindowState = WindowState.Normal;
            // The casts truncate, so a Left of 100.7 is stored as 100.
            AppStatus.Top = (int)this.Top;
            AppStatus.Left = (int)this.Left;
            AppStatus.Width = (int)this.Width;
            AppStatus.Height = (int)this.Height;

            this.ActivatedEventManager.DetachAll();
            this.DeactivatedEventManager.DetachAll();
            this.ClosingEventManager.DetachAll();
            // Both browsers' script managers are stopped before the system script's end handler
            // runs.
            MainExBrowser.QuitRiceManager();
            SubExBrowser.QuitRiceManager();

            if (AppStatus.SystemRiceManager != null)
            {
                // end(browser), which receives the main browser, is preferred over end().
                // SystemRiceManager is cleared afterwards.
                if (AppStatus.SystemRiceManager.IsOpenMethodOfMain("end(browser)"))
                {
                    Queue<Rtype> queue = new Queue<Rtype>();
                    queue.Enqueue(MainExBrowser.GetRbrowser());
                    Utility.CallMethod(AppStatus.SystemRiceManager, "end(browser)", queue);
                }
                else if (AppStatus.SystemRiceManager.IsOpenMethodOfMain("end()"))
                {
                    Utility.CallMethod(AppStatus.SystemRiceManager, "end()", null);
                }

                AppStatus.SystemRiceManager = null;
            }
        }
    }
}
