/*
 * Starts the program from a custom Main and saves its settings at exit. Main records paths and
 * versions in AppStatus and stops if no WebView2 runtime is found. It then takes a named semaphore
 * keyed to the user and executable path, reads an optional .cook start script from the command
 * line, and opens the SQLite settings database. It loads the saved settings into AppStatus,
 * registers script built-ins and extension classes, and prepares folders and the shared WebView2
 * environment before running MainWindow. App_Exit writes the same keys back and releases the
 * semaphore, so the key names used by GetState and SetState must match.
 */
using System;
using System.Windows;
using System.IO;
using System.Data.SQLite;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Rice;

namespace Cooker
{
    public partial class App : Application
    {
        /// <summary>
        /// Set in Main just before Run; App_Exit reads both browser controls and the page's grid
        /// columns through it.
        /// </summary>
        public static MainWindow MainWindow = null;
        /// <summary>
        /// Kept for the whole run so the named semaphore, and the instance check built on it, stays
        /// alive until App_Exit releases it.
        /// </summary>
        static Semaphore Semap = null;
        /// <summary>
        /// Its listeners are detached in App_Exit, after the database has been closed.
        /// </summary>
        public static AppNoticeEventManager AppNoticeEventManager = new AppNoticeEventManager();

        /// <summary>
        /// WPF windows need a single-threaded apartment, and a custom Main has to request it
        /// itself.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // args[0] is the executable path, so a single user argument gives a length of 2.
            string[] args = Environment.GetCommandLineArgs();
            string self = args[0];
            string path = Path.GetFullPath(self);

            AppStatus.ExeDirectoryPath = Path.GetDirectoryName(path);
            // The tick count at startup names this run; App_Exit deletes the folder DummiesPath
            // followed by this number.
            AppStatus.Nonce = DateTime.Now.Ticks;

            Assembly assembly = Assembly.GetExecutingAssembly();
            AppStatus.APP_NAME = assembly.GetName().Name;
            AppStatus.APP_VERSION = assembly.GetName().Version.ToString();
            // The script engine assembly is loaded by name only to read its version.
            assembly = Assembly.Load("Rice");
            AppStatus.RICE_VERSION = assembly.GetName().Version.ToString();

            string version = null;
            try
            {
                // Any exception from the runtime probe is treated the same as a missing runtime.
                version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch
            {
                version = null;
            }

            // Without a runtime the user is told, the download page is opened, and Main returns
            // before the database or any window exists.
            if (version == null)
            {
                MessageBox.Show(Cooker.Properties.Resources.EdgeRuntime, "", MessageBoxButton.OK, MessageBoxImage.Error);
                Process.Start(Cooker.Properties.Resources.EdgeUrl);
                if (Application.Current != null)
                {
                    Application.Current.Shutdown();
                }
                return;
            }

            bool exists;
            // The out value is the constructor's createdNew flag, so exists is true only when no
            // other process already holds a semaphore of this name. A backslash in a kernel object
            // name marks a namespace, so the path's backslashes are replaced to keep the whole
            // path inside one name.
            Semap = new Semaphore(0, int.MaxValue, AppStatus.APP_NAME + ":" + Environment.UserName + ":" + path.Replace("\\", "?"), out exists);
            if(exists == true)
            {
                // Only a run that created the semaphore clears every subdirectory of the dummies
                // folder; a run started while another holds it leaves them alone.
                DirectoryInfo directory_info = new DirectoryInfo(AppStatus.DummiesPath);
                if(directory_info.Exists == true)
                {
                    foreach(DirectoryInfo dir_info in directory_info.GetDirectories())
                    {
                        dir_info.Delete(true);
                    }
                }
            }

            // Both message sources are loaded before the GetMessage calls below.
            RiceManager.SetFromResource(Cooker.Properties.Resources.ResourceManager);
            RiceManager.SetFromFile(AppStatus.ExeDirectoryPath + "\\message.txt");

            // Exactly one argument is taken as a start script. It must exist and its extension
            // must be .cook, compared case-sensitively; otherwise a warning is shown and startup
            // continues without it. More than one argument only shows a warning.
            if (args.Length == 2)
            {
                string start_script = args[1];
                try
                {
                    string full_path = Path.GetFullPath(start_script);
                    FileInfo file_info = new FileInfo(full_path);
                    if (file_info.Exists == true)
                    {
                        if (file_info.Extension == ".cook")
                        {
                            AppStatus.Start_Script = file_info.FullName;
                            AppStatus.Execute_Start_Script = true;
                        }
                        else
                        {
                            throw new Exception(RiceManager.GetMessage("Cooker_App02"));
                        }
                    }
                    else
                    {
                        throw new Exception(RiceManager.GetMessage("Cooker_App03"));
                    }
                }
                catch(Exception exp)
                {
                    MessageBox.Show(exp.Message, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else if (args.Length > 2)
            {
                MessageBox.Show(RiceManager.GetMessage("Cooker_App01"), "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The connection must be open and the table present before the first GetState call.
            DatabaseOpen();
            MakeApplicationSettingTable();

            // GetState returns an empty string for a missing key, so on a first run every check
            // below is skipped and AppStatus keeps its defaults. These doubles were written with
            // ToString in App_Exit and are parsed here, both in the current culture.
            string value = GetState("window.top");
            if (string.IsNullOrEmpty(value) == false)
            {
                AppStatus.Top = double.Parse(value);
            }

            value = GetState("window.left");
            if (string.IsNullOrEmpty(value) == false)
            {
                AppStatus.Left = double.Parse(value);
            }

            value = GetState("window.width");
            if (string.IsNullOrEmpty(value) == false)
            {
                AppStatus.Width = double.Parse(value);
            }

            value = GetState("window.height");
            if (string.IsNullOrEmpty(value) == false)
            {
                AppStatus.Height = double.Parse(value);
            }

            value = GetState("window.state");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "max")
                {
                    AppStatus.Max = true;
                }
            }

            // A saved script directory that no longer exists falls back to the executable's
            // directory, as does a missing value.
            value = GetState("script.path");
            if (string.IsNullOrEmpty(value) == false)
            {
                DirectoryInfo directory_info = new DirectoryInfo(value);
                if (directory_info.Exists == true)
                {
                    AppStatus.Last_Script_Directory = directory_info.FullName;
                }
                else
                {
                    AppStatus.Last_Script_Directory = AppStatus.ExeDirectoryPath;
                }
            }
            else
            {
                AppStatus.Last_Script_Directory = AppStatus.ExeDirectoryPath;
            }

            // cleanup.cache holds an int; the value 1 asks for the cache wipe further down in
            // Main.
            value = GetState("cleanup.cache");
            if (string.IsNullOrEmpty(value) == false)
            {
                AppStatus.CleanUpCache = int.Parse(value);
            }

            // An empty or missing value is stored as string.Empty, so later code never sees null
            // here.
            value = GetState("additional.arguments");
            if (string.IsNullOrEmpty(value) == true)
            {
                AppStatus.AdditionalBrowserArguments = string.Empty;
            }
            else
            {
                AppStatus.AdditionalBrowserArguments = value;
            }

            // Flags are stored as "1" or "0". Any other non-empty text reads as false, and an
            // empty value keeps the default.
            value = GetState("main.addressbar");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "1")
                {
                    AppStatus.Main_AddressBar = true;
                }
                else
                {
                    AppStatus.Main_AddressBar = false;
                }
            }

            value = GetState("main.scripttile");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "1")
                {
                    AppStatus.Main_ScriptTile = true;
                }
                else
                {
                    AppStatus.Main_ScriptTile = false;
                }
            }

            value = GetState("main.navigation");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "1")
                {
                    AppStatus.Main_Navigation = true;
                }
                else
                {
                    AppStatus.Main_Navigation = false;
                }
            }

            value = GetState("main.directionj");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "1")
                {
                    AppStatus.Main_Direction = true;
                }
                else
                {
                    AppStatus.Main_Direction = false;
                }
            }

            // Type and value are saved as a pair from a grid column. With "Star" or "Pixel" the
            // value is parsed, so Pixel with 320 gives a 320-pixel column. Any other saved type,
            // such as Auto, becomes one star, and a missing type keeps the default.
            value = GetState("main.gridunittype");
            string value_val = GetState("main.gridunitvalue");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "Star")
                {
                    double pixel_val = Double.Parse(value_val);
                    AppStatus.Main_GridLength = new GridLength(pixel_val, GridUnitType.Star);
                }
                else if (value == "Pixel")
                {
                    double pixel_val = Double.Parse(value_val);
                    AppStatus.Main_GridLength = new GridLength(pixel_val, GridUnitType.Pixel);
                }
                else
                {
                    AppStatus.Main_GridLength = new GridLength(1.0, GridUnitType.Star);
                }
            }

            value = GetState("sub.addressbar");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "1")
                {
                    AppStatus.Sub_AddressBar = true;
                }
                else
                {
                    AppStatus.Sub_AddressBar = false;
                }
            }

            value = GetState("sub.scripttile");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "1")
                {
                    AppStatus.Sub_ScriptTile = true;
                }
                else
                {
                    AppStatus.Sub_ScriptTile = false;
                }
            }

            value = GetState("sub.navigation");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "1")
                {
                    AppStatus.Sub_Navigation = true;
                }
                else
                {
                    AppStatus.Sub_Navigation = false;
                }
            }

            value = GetState("sub.directionj");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "1")
                {
                    AppStatus.Sub_Direction = true;
                }
                else
                {
                    AppStatus.Sub_Direction = false;
                }
            }

            // The same pair, saved from the right-hand column, fills Sub_GridLength.
            value = GetState("sub.gridunittype");
            value_val = GetState("sub.gridunitvalue");
            if (string.IsNullOrEmpty(value) == false)
            {
                if (value == "Star")
                {
                    double pixel_val = Double.Parse(value_val);
                    AppStatus.Sub_GridLength = new GridLength(pixel_val, GridUnitType.Star);
                }
                else if (value == "Pixel")
                {
                    double pixel_val = Double.Parse(value_val);
                    AppStatus.Sub_GridLength = new GridLength(pixel_val, GridUnitType.Pixel);
                }
                else
                {
                    AppStatus.Sub_GridLength = new GridLength(1.0, GridUnitType.Star);
                }
            }

            // Each script built-in name is paired with the getter that creates its object. These
            // are registered before RegisterClasses and before the window exists.
            RiceManager.AddBuiltIn("browser", Rbrowser.InstanceGetter);
            RiceManager.AddBuiltIn("application", Rapplication.InstanceGetter);
            RiceManager.AddBuiltIn("switch", Rswitch.InstanceGetter);
            RiceManager.AddBuiltIn("message", Rmessage.InstanceGetter);
            RiceManager.AddBuiltIn("window", Rwindow.InstanceGetter);
            RiceManager.AddBuiltIn("jsexecutor", Rjsexecutor.InstanceGetter);
            RiceManager.AddBuiltIn("bitmap", Rbitmap.InstanceGetter);
            RiceManager.AddBuiltIn("sleep", Rsleep.InstanceGetter);
            RiceManager.AddBuiltIn("timer", Rtimer.InstanceGetter);
            RiceManager.AddBuiltIn("clipboard", Rclipboard.InstanceGetter);
            RiceManager.AddBuiltIn("connection", Rconnection.InstanceGetter);
            RiceManager.AddBuiltIn("command", Rcommand.InstanceGetter);
            RiceManager.AddBuiltIn("dbreader", Rdbreader.InstanceGetter);
            RiceManager.AddBuiltIn("transaction", Rtransaction.InstanceGetter);
            RiceManager.AddBuiltIn("cookiemanager", Rcookiemanager.InstanceGetter);
            RiceManager.AddBuiltIn("cookie", Rcookie.InstanceGetter);
            RiceManager.AddBuiltIn("fileselector", Rfileselector.InstanceGetter);

            try
            {
                // Any failure while loading classes from the dlls folder shows an error and ends
                // Main, so no window is opened.
                RiceManager.RegisterClasses(AppStatus.DllsPath);
            }
            catch
            {
                MessageBox.Show(RiceManager.GetMessage("Cooker_App04"), "", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
                       
            // The cache is wiped only by the run that created the semaphore. When another process
            // already holds it, the cache is left as is and a warning is shown.
            if (AppStatus.CleanUpCache == 1)
            {
                if(exists == true)
                {
                    DirectoryInfo dir_info = new DirectoryInfo(AppStatus.CachePath);
                    if(dir_info.Exists == true)
                    {
                        dir_info.Delete(true);
                    }
                }
                else
                {
                    MessageBox.Show(RiceManager.GetMessage("Cooker_App05"), "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Both folders are created if absent, before the browser environment and the window
            // are made.
            DirectoryInfo storage = new DirectoryInfo(AppStatus.JavaScriptStoragePath);
            if (storage.Exists == false)
            {
                storage.Create();
            }

            DirectoryInfo htmls = new DirectoryInfo(AppStatus.HtmlsPath);
            if (htmls.Exists == false)
            {
                htmls.Create();
            }

            // The environment is built once here, before the window, and shared through AppStatus.
            CreateWebView2Environment(AppStatus.CachePath, AppStatus.AdditionalBrowserArguments);

            App app = new App();
            app.InitializeComponent();
            // Exit fires after the window has closed, so App_Exit sees the values that
            // Window_Closed stored in AppStatus.
            app.Exit += App_Exit;

            MainWindow = new MainWindow();
            app.Run(MainWindow);
        }

        /// <summary>
        /// Saves window and browser state at shutdown. MakeApplicationSettingTable is called again
        /// so the table is certain to exist for the writes. The database is closed only after the
        /// last SetState, because each of them uses AppStatus.Connection.
        /// </summary>
        private static void App_Exit(object sender, ExitEventArgs e)
        {
            MakeApplicationSettingTable();
            SetState("window.top", AppStatus.Top.ToString());
            SetState("window.left", AppStatus.Left.ToString());
            SetState("window.width", AppStatus.Width.ToString());
            SetState("window.height", AppStatus.Height.ToString());

            // Max was set by Window_Closed from the window state at close.
            if (AppStatus.Max == true)
            {
                SetState("window.state", "max");
            }
            else
            {
                SetState("window.state", "mid");
            }

            SetState("script.path", AppStatus.Last_Script_Directory);
            SetState("cleanup.cache", AppStatus.CleanUpCache.ToString());
            SetState("additional.arguments", AppStatus.AdditionalBrowserArguments);

            // These toggles are read from the live browser controls, not from AppStatus, so
            // changes made while running are kept.
            if (MainWindow.MainExBrowser.AddressBar == true)
            {
                SetState("main.addressbar", "1");
            }
            else
            {
                SetState("main.addressbar", "0");
            }

            if (MainWindow.MainExBrowser.CanExecute == true)
            {
                SetState("main.scripttile", "1");
            }
            else
            {
                SetState("main.scripttile", "0");
            }

            if (MainWindow.MainExBrowser.EnableNavigation == true)
            {
                SetState("main.navigation", "1");
            }
            else
            {
                SetState("main.navigation", "0");
            }

            if (MainWindow.MainExBrowser.Direction == true)
            {
                SetState("main.directionj", "1");
            }
            else
            {
                SetState("main.directionj", "0");
            }

            // GridUnitType.ToString gives Auto, Pixel or Star, and Main maps these back when
            // loading.
            SetState("main.gridunittype", MainWindow.BrowserPage.ColumnLeft.Width.GridUnitType.ToString());
            SetState("main.gridunitvalue", MainWindow.BrowserPage.ColumnLeft.Width.Value.ToString());

            if (MainWindow.SubExBrowser.AddressBar == true)
            {
                SetState("sub.addressbar", "1");
            }
            else
            {
                SetState("sub.addressbar", "0");
            }

            if (MainWindow.SubExBrowser.CanExecute == true)
            {
                SetState("sub.scripttile", "1");
            }
            else
            {
                SetState("sub.scripttile", "0");
            }

            if (MainWindow.SubExBrowser.EnableNavigation == true)
            {
                SetState("sub.navigation", "1");
            }
            else
            {
                SetState("sub.navigation", "0");
            }

            if (MainWindow.SubExBrowser.Direction == true)
            {
                SetState("sub.directionj", "1");
            }
            else
            {
                SetState("sub.directionj", "0");
            }

            SetState("sub.gridunittype", MainWindow.BrowserPage.ColumnRight.Width.GridUnitType.ToString());
            SetState("sub.gridunitvalue", MainWindow.BrowserPage.ColumnRight.Width.Value.ToString());

            DatabaseClose();
            AppNoticeEventManager.DetachAll();

            // Only this run's dummy folder is removed, the one named by the startup Nonce.
            DirectoryInfo directory_info = new DirectoryInfo(AppStatus.DummiesPath + AppStatus.Nonce.ToString());
            if (directory_info.Exists == true)
            {
                directory_info.Delete(true);
            }

            // Raises the count of the named semaphore that has been held since startup.
            Semap.Release();
        }

        /// <summary>
        /// Opens the one shared connection, and only if none is open yet. SQLite does not create
        /// missing folders, so the database file's parent directory is created first.
        /// </summary>
        private static void DatabaseOpen()
        {
            if (AppStatus.Connection == null)
            {
                FileInfo fileinfo = new FileInfo(AppStatus.DatabaseFilePath);
                DirectoryInfo directoryinfo = fileinfo.Directory;
                if (directoryinfo.Exists == false)
                {
                    directoryinfo.Create();
                }

                AppStatus.Connection = new SQLiteConnection(AppStatus.DefaultConnectionString);
                AppStatus.Connection.Open();
            }
        }

        /// <summary>
        /// Setting Connection back to null lets DatabaseOpen open it again later.
        /// </summary>
        private static void DatabaseClose()
        {
            if (AppStatus.Connection != null)
            {
                AppStatus.Connection.Close();
                AppStatus.Connection = null;
            }
        }

        /// <summary>
        /// Can be called any number of times, because create table if not exists leaves an existing
        /// table and its rows untouched. name is the primary key, so each setting has one row.
        /// </summary>
        private static void MakeApplicationSettingTable()
        {
            SQLiteCommand command = new SQLiteCommand();
            command.Connection = AppStatus.Connection;

            command.CommandText =
                "create table if not exists application_setting (" +
                "name text primary key, " +
                "value text" +
                ");";
            command.ExecuteNonQuery();
            command.Dispose();
        }

        /// <summary>
        /// Returns the stored text for name, or an empty string when there is no row or the value
        /// is NULL; callers treat empty as not set.
        /// </summary>
        private static string GetState(string name)
        {
            SQLiteCommand command = new SQLiteCommand("select value from application_setting where name = @name;", AppStatus.Connection);
            command.Parameters.AddWithValue("@name", name);

            object result = command.ExecuteScalar();
            string value = "";
            if (result != null && !(result is DBNull))
            {
                value = (string)result;
            }

            command.Dispose();
            return value;
        }

        /// <summary>
        /// Works as an upsert: a new name inserts a row, and a duplicate name overwrites its value.
        /// The insert is positional, so it relies on the column order name, then value.
        /// </summary>
        private static void SetState(string name, string val)
        {
            SQLiteCommand command = new SQLiteCommand("insert into application_setting values (@name, @value) on conflict(name) do update set value = @value;", AppStatus.Connection);
            command.Parameters.AddWithValue("@name", name);
            command.Parameters.AddWithValue("@value", val);
            command.ExecuteNonQuery();
            command.Dispose();
        }

        public static event AppNoticeEventHandler NoticeEventDelegate;

        /// <summary>
        /// Raises NoticeEventDelegate with the text wrapped in NoticeEventArgs; when there are no
        /// subscribers nothing happens.
        /// </summary>
        public static void SendNotice(string data)
        {
            if (NoticeEventDelegate != null)
            {
                NoticeEventArgs e = new NoticeEventArgs(data);
                NoticeEventDelegate(e);
            }
        }

        /// <summary>
        /// A null browser folder selects the installed runtime, and cachepath becomes the user data
        /// folder; extra arguments are set only when non-empty. Reading Result blocks Main until
        /// the environment exists, which is before any window is created.
        /// </summary>
        private static void CreateWebView2Environment(string cachepath, string AdditionalBrowserArguments)
        {
            CoreWebView2EnvironmentOptions op = new CoreWebView2EnvironmentOptions();
            if (!string.IsNullOrEmpty(AdditionalBrowserArguments))
            {
                op.AdditionalBrowserArguments = AdditionalBrowserArguments;
            }

            var task = CoreWebView2Environment.CreateAsync(null, cachepath, op);
            AppStatus.WebView2Environment = task.Result;
        }
    }
}
