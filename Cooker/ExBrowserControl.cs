/*
 * Wraps a WebView2 browser in a WPF control with a toolbar (back, forward, reload, home, address
 * bar, and script, navigation and direction toggles) and a drop panel that runs .cook scripts
 * through RiceManager or .js files inside the current page. InitBrowser awaits the WebView2 core.
 * The completion callback then wires the browser events, exposes host objects to page script, maps
 * a virtual host folder and navigates to StartURL. The first completed navigation applies the main
 * or sub settings from AppStatus and, for the main control, starts the system and start-up scripts
 * on background tasks. Two controls linked through Pair can forward navigations to each other when
 * Direction is false, and every toolbar button uses the same press-flag pattern across mouse down,
 * up and leave.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

using System.Windows.Interop;
using System.IO;

using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

using Rice;

namespace Cooker
{
    /// <summary>
    /// ExBrowserControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ExBrowserControl : UserControl
    {
        /// <summary>
        /// ページロード用
        /// </summary>
        public bool NavigationCompleted;
        /// <summary>
        /// Set to true just before the first Navigate in the initialization callback and cleared by
        /// the first NavigationCompleted. The AppStatus settings and the main control's start-up
        /// scripts are therefore applied once, not on every page load.
        /// </summary>
        private bool FirstLoad;

        /// <summary>
        /// Must be assigned before InitBrowser's initialization completes, because the callback
        /// passes it straight to CoreWebView2.Navigate as the first page.
        /// </summary>
        public string StartURL;

        /// <summary>
        /// イベント用
        /// </summary>
        public LoadCompletedEventManager LoadCompletedEventManager = null;
        /// <summary>
        /// Like LoadCompletedEventManager, these managers are built in the constructor around this
        /// control, and the Unloaded handler calls DetachAll on them.
        /// </summary>
        public LoadStartEventManager LoadStartEventManager = null;
        public NoticeEventManager NoticeEventManager = null;


        /// <summary>
        /// 設定
        /// </summary>
        public ExBrowserControl Pair = null;
        /// <summary>
        /// When true, every new-window request loads its target in this browser. When false, only
        /// user-initiated requests do. In both cases no separate window is opened, because the
        /// handler always marks the request handled.
        /// </summary>
        public bool EnablePopup = false;
        /// <summary>
        /// Read by the WebResourceRequested handler on each image request. Changing it affects
        /// later requests without re-registering the filter.
        /// </summary>
        public bool LoadImages = true;

        #region プロパティ
        /// <summary>
        /// Backing field for Direction. True means navigations stay in this browser. False means
        /// NavigationStarting hands each navigation to Pair and cancels it here.
        /// </summary>
        private bool _direction = true;

        /// <summary>
        /// Null until the WebView2 core finishes initializing. It is then registered as the
        /// "external" host object and used as the sender when StartNotice raises its event.
        /// </summary>
        public External ObjForScripting = null;
        /// <summary>
        /// Created lazily by GetRbrowser, so every script started from this control receives the
        /// same wrapper instance.
        /// </summary>
        private Rbrowser Rbrowser = null;
        /// <summary>
        /// Created lazily by GetRjsexecutor on first request and reused afterwards.
        /// </summary>
        private Rjsexecutor Rjsexecutor = null;
        /// <summary>
        /// Path of the last script run from this control. Alt+E reruns it, and
        /// MainFirstLoadBehavior sets it to the start-up script so that script can be rerun too.
        /// </summary>
        private string LastExecutionFileName = null;
        private string DroppedFileName = null;
        /// <summary>
        /// Interpreter for the .cook script currently attached to this control. ScriptExecutor
        /// replaces it and QuitRiceManager clears it after calling an end hook. Calls written as
        /// RiceManager.GetMessage elsewhere still reach the type's static member, because C#
        /// resolves a field named after its own type either way.
        /// </summary>
        private RiceManager RiceManager = null;
        private bool _enableNavigation = true;
        private bool _canExecute = true;
        /// <summary>
        /// Chooses between the Main_* and Sub_* settings on first load, the glyph shown when
        /// Direction is false, and the title suffix in RunScript. Only the main control runs
        /// MainFirstLoadBehavior.
        /// </summary>
        public bool IsMain = false;
        #endregion


        #region マウス操作判別用
        /// <summary>
        /// Each flag records that the left button went down on that toolbar button and the pointer
        /// has not left it since. MouseLeftButtonUp acts only when its flag is set, so a press that
        /// starts elsewhere and is released over the button does nothing.
        /// </summary>
        private bool BackFlg = false;
        private bool ForwardFlg = false;
        private bool ReloadFlg = false;
        private bool HomeFlg = false;
        private bool AddressFlg = false;
        private bool ScriptFlg = false;
        private bool NavigationFlg = false;
        private bool DirectionFlg = false;
        private bool MouseLeftFlg = false;
        #endregion


        // コンストラクタ
        public ExBrowserControl()
        {
            // Has to run first, because the following lines use DropColumn and the other named
            // elements that InitializeComponent creates.
            this.InitializeComponent();

            // スクリプトパネル幅
            this.DropColumn.Width = new GridLength(AppStatus.DropPanelWidth);


            // イベント定義
            {
                // The managers are created here in the constructor, before InitBrowser can trigger
                // any navigation, so subscribers can attach before the first page loads.
                this.LoadCompletedEventManager = new LoadCompletedEventManager(this);
                this.LoadStartEventManager = new LoadStartEventManager(this);
                this.NoticeEventManager = new NoticeEventManager(this);
            }


            // 解除
            this.Unloaded += ExBrowserControl_Unloaded;
        }


        /// <summary>
        /// Setting false also sets Pair.Direction to true, so after any false assignment the
        /// partner navigates itself rather than forwarding back to this control. Setting false
        /// therefore requires Pair to be assigned.
        /// </summary>
        public bool Direction
        {
            get { return _direction; }
            set
            {
                _direction = value;

                if(_direction)
                {
                    // Three icon strings distinguish the states: self-navigation, forwarding from
                    // the main control, and forwarding from the sub control.
                    this.NavigationDirection.Text = "\uF0AE";
                }
                else
                {
                    if(this.IsMain)
                    {
                        this.NavigationDirection.Text = "\uF0AF";
                    }
                    else
                    {
                        this.NavigationDirection.Text = "\uF0B0";
                    }

                    this.Pair.Direction = true;
                }
            }
        }


        /// <summary>
        /// When false, NavigationStarting cancels every navigation, whether it comes from links,
        /// the URL box or the home button. The setter swaps the on/off indicators and enables or
        /// dims the toolbar group through EnableAddressBar or DisableAddressBar.
        /// </summary>
        public bool EnableNavigation
        {
            get { return _enableNavigation; }

            set
            {
                _enableNavigation = value;

                if (_enableNavigation)
                {
                    this.NavigationOn.Opacity = 1;
                    this.NavigationOff.Opacity = 0;

                    this.EnableAddressBar();
                }
                else
                {
                    this.NavigationOn.Opacity = 0;
                    this.NavigationOff.Opacity = 1;

                    this.DisableAddressBar();
                }
            }
        }


        /// <summary>
        /// When false, the drop panel column collapses to width 0, and Alt+R and Alt+E show a
        /// warning instead of running anything. When true, the width is restored from
        /// AppStatus.DropPanelWidth.
        /// </summary>
        public bool CanExecute
        {
            get { return _canExecute; }

            set
            {
                this._canExecute = value;

                if (this._canExecute)
                {
                    this.DropColumnDefinition.Width = new GridLength(AppStatus.DropPanelWidth);

                    this.ScriptOn.Opacity = 1;
                    this.ScriptOff.Opacity = 0;
                }
                else
                {
                    this.DropColumnDefinition.Width = new GridLength(0);

                    this.ScriptOn.Opacity = 0;
                    this.ScriptOff.Opacity = 1;
                }
            }
        }


        /// <summary>
        /// Visibility is derived from the row height rather than stored. GridLength.Auto has Value
        /// 1.0, so after setting true the getter returns true. new GridLength(0) has Value 0, so
        /// after setting false it returns false.
        /// </summary>
        public bool AddressBar
        {
            get
            {
                if (this.FirstRow.Height.Value > 0.0) { return true; }
                else { return false; }
            }

            set
            {
                if (value)
                {
                    // The text is refreshed from the current source whenever the bar is shown, so
                    // any unsubmitted edit made earlier is replaced by the page's address.
                    this.UrlTextBox.Text = this.Browser.Source.AbsoluteUri;

                    this.FirstRow.Height = GridLength.Auto;

                    this.AddressOn.Opacity = 1;
                    this.AddressOff.Opacity = 0;
                }
                else
                {
                    this.FirstRow.Height = new GridLength(0);

                    this.AddressOn.Opacity = 0;
                    this.AddressOff.Opacity = 1;
                }
            }
        }


        /// <summary>
        /// Blocks the caller in a polling loop that pauses with Utility.Delay(1) between checks of
        /// NavigationCompleted, which only Browser_NavigationCompleted sets. The flag is not
        /// cleared here, so a caller resets NavigationCompleted to false before starting the
        /// navigation it wants to wait for.
        /// </summary>
        public void WaitNavigationCompleted()
        {
            DateTime start = DateTime.Now;            

            while (true)
            {
                Utility.Delay(1);

                if (this.NavigationCompleted) { break; }

                // Once AppStatus.LoadTimeOut milliseconds have passed, Stop is called on each
                // later pass. The loop itself exits only when the flag becomes true.
                if ((DateTime.Now - start).TotalMilliseconds > AppStatus.LoadTimeOut)
                {
                    this.Browser.Stop();
                }
            }


            return;
        }


        #region 通知イベント
        /// <summary>
        /// Raised by StartNotice. Subscribers receive ObjForScripting, not this control, as the
        /// sender.
        /// </summary>
        public event NoticeEventHandler NoticeEventDelegate;

        /// <summary>
        /// Does nothing when there are no subscribers. Otherwise it wraps data in NoticeEventArgs
        /// and raises the event synchronously on the calling thread.
        /// </summary>
        public void StartNotice(string data)
        {
            if (NoticeEventDelegate != null)
            {
                NoticeEventArgs e = new NoticeEventArgs(data);
                this.NoticeEventDelegate(this.ObjForScripting, e);
            }
        }
        #endregion


        #region スクリプト実行
        // スクリプト実行
        public void RunScript()
        {
            // 実行位置
            string s = "";

            // The suffix goes into the dialog title so the user can see which pane, main or sub,
            // will run the chosen script.
            if (this.IsMain) { s = " - Main"; }
            else { s = " - Sub"; }


            // スクリプトを選択してもらう
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                InitialDirectory = AppStatus.Last_Script_Directory,
                Filter = RiceManager.GetMessage("Cooker_Syscommands01"),
                FilterIndex = 1,
                Title = RiceManager.GetMessage("Cooker_Syscommands02") + s,
                RestoreDirectory = true,
                CheckFileExists = true,
                CheckPathExists = true,
                Multiselect = false
            };

            // ファイルが選択された
            if (openFileDialog.ShowDialog() == true)
            {
                // The extension is compared after ToLower, so a file ending in ".COOK" goes to
                // ScriptExecutor and one ending in ".Js" goes to JavaScriptExecutor. Any other
                // extension is silently ignored.
                FileInfo fileInfo = new FileInfo(openFileDialog.FileName);
                if (fileInfo.Extension.ToLower() == ".cook")
                {
                    // 選択されたファイルを実行する
                    this.ScriptExecutor(openFileDialog.FileName);
                }
                else if (fileInfo.Extension.ToLower() == ".js")
                {
                    // 選択されたファイルを実行する
                    this.JavaScriptExecutor(openFileDialog.FileName);
                }
            }
        }
        #endregion


        #region COOKスクリプト用実行メソッド
        /// <summary>
        /// Does nothing for a null or empty path. Otherwise it ends the previous script
        /// synchronously on the calling thread, using the same hook order as QuitRiceManager. It
        /// then loads and starts the new script on a thread-pool task, so a long start() does not
        /// block the UI.
        /// </summary>
        public void ScriptExecutor(string filename)
        {

            if (!string.IsNullOrEmpty(filename))
            {
                // 前のスクリプトインスタンスが残っていたら終了する
                if (this.RiceManager != null)
                {
                    // end(browser) is preferred and receives the shared Rbrowser. end() is the
                    // fallback. If neither is open, the old interpreter is simply dropped.
                    if (this.RiceManager.IsOpenMethodOfMain("end(browser)"))
                    {
                        Queue<Rtype> tmp = new Queue<Rtype>();
                        tmp.Enqueue(this.GetRbrowser());
                        Utility.CallMethod(this.RiceManager, "end(browser)", tmp);
                    }
                    else if (this.RiceManager.IsOpenMethodOfMain("end()"))
                    {
                        Utility.CallMethod(this.RiceManager, "end()", null);
                    }
                    this.RiceManager = null;
                }


                FileInfo fileInfo = new FileInfo(filename);
                // Remembered so the next RunScript dialog opens in this script's folder.
                AppStatus.Last_Script_Directory = fileInfo.DirectoryName;


                // The task is not awaited. Exceptions inside it are caught and shown as a warning
                // from the task itself, so the caller returns as soon as the task is queued.
                Task task = Task.Run(() =>
                {
                    List<string> error = null;

                    try
                    {
                        // Either way LastExecutionFileName ends up equal to filename, which lets
                        // Alt+E rerun this script.
                        if (this.LastExecutionFileName != filename)
                        {
                            this.LastExecutionFileName = filename;
                        }

                        // Stored in both the field and a local. The field makes the interpreter
                        // reachable by later end hooks and QuitRiceManager. The local keeps this
                        // task working on its own instance even if the field is replaced
                        // meanwhile.
                        var riceManager = this.RiceManager = new RiceManager(filename);


                        // start(browser) receives the shared Rbrowser. Otherwise start() is
                        // invoked without first checking that it exists, unlike the system-script
                        // path, which checks both.
                        if (riceManager.IsOpenMethodOfMain("start(browser)"))
                        {
                            Queue<Rtype> args = new Queue<Rtype>();
                            args.Enqueue(this.GetRbrowser());
                            riceManager.Invoke("start(browser)", args);
                        }
                        else
                        {
                            riceManager.Invoke("start()", new Queue<Rtype>());
                        }
                    }
                    catch (Exception e)
                    {
                        error = Utility.MakeErrorMessage(e);
                    }
                    finally
                    {
                        if (error != null)
                        {
                            MessageManager messageManager = new MessageManager(error, MessageBoxButton.OK);
                            messageManager.ShowModal(true, MessageBoxImage.Warning, "");
                        }
                    }
                });
            }
        }
        #endregion


        #region JavaScript用実行メソッド
        /// <summary>
        /// Runs synchronously on the caller. It reads the file as UTF-8, lets Utility.ComplementJS
        /// rewrite the text in place, then hands it to the current page. Because the returned task
        /// is not awaited, only failures raised before or during the ExecuteScriptAsync call reach
        /// the catch.
        /// </summary>
        public void JavaScriptExecutor(string filename)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                FileInfo fileInfo = new FileInfo(filename);
                AppStatus.Last_Script_Directory = fileInfo.DirectoryName;


                List<string> error = null;

                try
                {
                    if (this.LastExecutionFileName != filename)
                    {
                        this.LastExecutionFileName = filename;
                    }


                    // The file is decoded as UTF-8 explicitly, independent of the system code
                    // page.
                    StreamReader streamReader = new StreamReader(filename, Encoding.UTF8);
                    string s = streamReader.ReadToEnd();
                    streamReader.Dispose();


                    // JavaScriptの補完
                    Utility.ComplementJS(ref s);


                    // The script runs in whatever document is loaded at that moment, and the next
                    // navigation discards its effects on the page.
                    this.Browser.ExecuteScriptAsync(s);
                }
                catch (Exception e)
                {
                    error = Utility.MakeErrorMessage(e);
                }
                finally
                {
                    if (error != null)
                    {
                        MessageManager messageManager = new MessageManager(error, MessageBoxButton.OK);
                        messageManager.ShowModal(true, MessageBoxImage.Warning, "");
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// Must be called after StartURL is set. Being async void, it returns to the caller at the
        /// first await, and the rest of the setup happens in the completion callback.
        /// </summary>
        public async void InitBrowser()
        {
            // Subscribed before EnsureCoreWebView2Async so the completion event cannot be missed.
            // All windows share the environment held in AppStatus.WebView2Environment.
            this.Browser.CoreWebView2InitializationCompleted += Browser_CoreWebView2InitializationCompleted;

            await this.Browser.EnsureCoreWebView2Async(AppStatus.WebView2Environment);
        }

        /// <summary>
        /// Releases every handler registered through the three managers when the control leaves the
        /// visual tree.
        /// </summary>
        private void ExBrowserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            this.LoadCompletedEventManager.DetachAll();
            this.LoadStartEventManager.DetachAll();
            this.NoticeEventManager.DetachAll();
        }


        #region CoreWebView2初期化コールバック
        /// <summary>
        /// Unsubscribes itself first, so a later initialization does not wire the browser handlers
        /// a second time.
        /// </summary>
        private void Browser_CoreWebView2InitializationCompleted(object sender, EventArgs e)
        {
            this.Browser.CoreWebView2InitializationCompleted -= Browser_CoreWebView2InitializationCompleted;

            // ブラウザイベントハンドラ追加
            this.Browser.NavigationCompleted += Browser_NavigationCompleted;
            // These CoreWebView2 events can only be subscribed once CoreWebView2 exists, which is
            // why they are wired here and not in the constructor.
            this.Browser.CoreWebView2.NewWindowRequested += Browser_NewWindowRequested;
            this.Browser.NavigationStarting += Browser_NavigationStarting;
            this.Browser.CoreWebView2.DocumentTitleChanged += Browser_DocumentTitleChanged;
            this.Browser.SourceChanged += Browser_SourceChanged;


            // externalオブジェクトをJavaScriptに登録
            this.ObjForScripting = new External(this);
            // Page script reaches these objects under the names "external" and "storage" through
            // WebView2's hostObjects bridge.
            this.Browser.CoreWebView2.AddHostObjectToScript("external", this.ObjForScripting);
            this.Browser.CoreWebView2.AddHostObjectToScript("storage", new Storage());


            // htmlsフォルダのマッピング
            this.Browser.CoreWebView2.SetVirtualHostNameToFolderMapping("htmls.cooker", AppStatus.HtmlsPath, CoreWebView2HostResourceAccessKind.Allow);

            // 画像の読み込み拒否用ハンドラ
            this.Browser.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Image);
            // The filter limits the handler to image requests, so the LoadImages check runs only
            // for images, never for documents or scripts.
            this.Browser.CoreWebView2.WebResourceRequested += Browser_CoreWebView2_WebResourceRequested;

            // URLを開く
            this.FirstLoad = true;
            // FirstLoad is set before Navigate, so the NavigationCompleted handler of this same
            // navigation applies the first-load settings.
            this.Browser.CoreWebView2.Navigate(this.StartURL);
        }
        #endregion


        #region ブラウザイベント
        private void Browser_CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            if(!LoadImages)
            {
                // While LoadImages is false, each image request's URI is replaced with an empty
                // string instead of the address the page asked for.
                e.Request.Uri = "";
            }
        }


        private void Browser_DocumentTitleChanged(object sender, object e)
        {
            // Keeps the title strip in step with the page's document title.
            this.TitleTextBlock.Text = this.Browser.CoreWebView2.DocumentTitle;
        }


        private void Browser_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            // Keeps the URL box showing the current address after each source change, including
            // history moves and redirects.
            this.UrlTextBox.Text = this.Browser.Source.AbsoluteUri;
        }


        /// <summary>
        /// Runs after every completed navigation regardless of its outcome. It injects the alias
        /// library wrapped in an immediately invoked function so its local names stay out of the
        /// page's global scope, then sets the wait flag, applies first-load settings once, and
        /// clears stale toolbar highlights.
        /// </summary>
        private void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // スクリプトライブラリ
            this.Browser.ExecuteScriptAsync("(function(){" + Cooker.Resources.jsc_alias + "}());");


            // ページ遷移完了フラグセット
            this.NavigationCompleted = true;


            // 最初のページ読み込み時の設定
            if (this.FirstLoad)
            {
                // Cleared before the settings are applied so every later page load skips this
                // block.
                this.FirstLoad = false;

                if (this.IsMain)
                {
                    // Direction is applied last. Assigning it false also changes Pair, so the
                    // other settings are already in place first. The main control then starts its
                    // scripts.
                    this.AddressBar = AppStatus.Main_AddressBar;
                    this.CanExecute = AppStatus.Main_ScriptTile;
                    this.EnableNavigation = AppStatus.Main_Navigation;
                    this.Direction = AppStatus.Main_Direction;


                    this.MainFirstLoadBehavior();
                }
                else
                {
                    this.AddressBar = AppStatus.Sub_AddressBar;
                    this.CanExecute = AppStatus.Sub_ScriptTile;
                    this.EnableNavigation = AppStatus.Sub_Navigation;
                    this.Direction = AppStatus.Sub_Direction;
                }
            }

            // 戻りボタンのリセット
            if (!this.Browser.CanGoBack)
            {
                // A highlight added by MouseEnter can remain after the history changes under the
                // pointer, so it is reset once going back is no longer possible. The comparison
                // checks brush identity, which works because the same AppStatus brush instances
                // are assigned everywhere.
                if (this.BorderBack.Background == AppStatus.LightColor)
                {
                    this.BorderBack.Background = AppStatus.BaseColor;
                    this.GridBackTextBlock.Foreground = AppStatus.DarkColor;
                }
            }

            // 進むボタンのリセット
            if (!this.Browser.CanGoForward)
            {
                if (this.BorderForward.Background == AppStatus.LightColor)
                {
                    this.BorderForward.Background = AppStatus.BaseColor;
                    this.GridForwardTextBlock.Foreground = AppStatus.DarkColor;
                }
            }
        }


        // 最初のページ読み込み時のメインブラウザの挙動
        private void MainFirstLoadBehavior()
        {
            // Starts two independent, unawaited thread-pool tasks that may run concurrently. The
            // first loads system.cook from the executable's folder into
            // AppStatus.SystemRiceManager, which the Alt+F1 to Alt+F12 shortcuts use. The second,
            // only when AppStatus.Execute_Start_Script is set, runs AppStatus.Start_Script as this
            // control's script.
            Task task1 = Task.Run(() =>
            {
                // If no system.cook exists beside the executable, this task does nothing and
                // SystemRiceManager keeps its previous value.
                FileInfo rulesFile = new FileInfo(AppStatus.ExeDirectoryPath + "\\system.cook");
                if(rulesFile.Exists)
                {
                    List<string> error = null;

                    try
                    {
                        AppStatus.SystemRiceManager = Utility.MakeRiceManager(rulesFile.FullName);
                        // start(browser) is preferred and start() is the fallback. If neither is
                        // open, the script is still loaded, so its function-key methods remain
                        // callable.
                        if (AppStatus.SystemRiceManager.IsOpenMethodOfMain("start(browser)"))
                        {
                            Queue<Rtype> args = new Queue<Rtype>();
                            args.Enqueue(this.GetRbrowser());
                            AppStatus.SystemRiceManager.Invoke("start(browser)", args);
                        }
                        else if (AppStatus.SystemRiceManager.IsOpenMethodOfMain("start()"))
                        {
                            AppStatus.SystemRiceManager.Invoke("start()", new Queue<Rtype>());
                        }
                    }
                    catch (Exception e)
                    {
                        error = Utility.MakeErrorMessage(e);
                    }
                    finally
                    {
                        if (error != null)
                        {
                            MessageManager messageManager = new MessageManager(error, MessageBoxButton.OK);
                            messageManager.ShowModal(true, MessageBoxImage.Warning, "");
                        }
                    }
                }
            });



            if (AppStatus.Execute_Start_Script)
            {
                Task task2 = Task.Run(() =>
                {
                    List<string> error = null;

                    try
                    {
                        // Recorded before loading, so Alt+E can rerun the start-up script later.
                        this.LastExecutionFileName = AppStatus.Start_Script;
                        this.RiceManager = new RiceManager(this.LastExecutionFileName);


                        if (this.RiceManager.IsOpenMethodOfMain("start(browser)"))
                        {
                            Queue<Rtype> args = new Queue<Rtype>();
                            args.Enqueue(this.GetRbrowser());
                            this.RiceManager.Invoke("start(browser)", args);
                        }
                        else
                        {
                            this.RiceManager.Invoke("start()", new Queue<Rtype>());
                        }
                    }
                    catch (Exception e)
                    {
                        error = Utility.MakeErrorMessage(e);
                    }
                    finally
                    {
                        if(error != null)
                        {
                            MessageManager messageManager = new MessageManager(error, MessageBoxButton.OK);
                            messageManager.ShowModal(true, MessageBoxImage.Warning, "");
                        }
                    }
                });
            }
        }


        /// <summary>
        /// Checks run in order. If navigation is disabled, everything is cancelled. Otherwise, if
        /// Direction is false, the URI is sent to Pair's browser and cancelled here. For example, a
        /// link clicked in a sub pane with Direction false opens in its partner instead.
        /// </summary>
        private void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!this.EnableNavigation)
            {
                // 遷移キャンセル
                e.Cancel = true;
                return;
            }


            if (!this.Direction)
            {
                Pair.Browser.CoreWebView2.Navigate(e.Uri);
                e.Cancel = true;
                return;
            }
        }


        /// <summary>
        /// Never opens a separate window, because Handled is always set. The requested URI is
        /// loaded in this browser when popups are enabled or the user initiated the request;
        /// otherwise it is dropped.
        /// </summary>
        private void Browser_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (EnablePopup)
            {
                this.Browser.CoreWebView2.Navigate(e.Uri);
            }
            else
            {
                if (e.IsUserInitiated)
                {
                    this.Browser.CoreWebView2.Navigate(e.Uri);
                }
            }

            e.Handled = true;
        }
        #endregion




        #region ユーザーコントロールの動作
        /// <summary>
        /// Handles Alt shortcuts: W closes the main window, R runs a chosen script, B opens the
        /// current address externally, E reruns the last script, A, S, N and D flip the toolbar
        /// toggles, F1 to F12 call system-script methods, and Home navigates home. Handled keys
        /// stop there; other keys continue to the browser.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so the
            // actual key is taken from there.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            ModifierKeys keyModifiers = Keyboard.Modifiers;

            if ((keyModifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                if (key == Key.W)
                {
                    // Alt + W
                    App.MainWindow.Close();

                    e.Handled = true;
                }
                else if (key == Key.R)
                {
                    // Alt + R
                    if (this.CanExecute)
                    {
                        this.RunScript();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(RiceManager.GetMessage("Cooker_MainWindow02"), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }

                    e.Handled = true;
                }
                else if (key == Key.B)
                {
                    // Alt + B
                    System.Diagnostics.Process.Start(this.Browser.Source.AbsoluteUri);

                    e.Handled = true;
                }
                else if (key == Key.E)
                {
                    // Alt + E
                    if (this.CanExecute)
                    {
                        // 前回実行したスクリプトの確認
                        if (string.IsNullOrEmpty(this.LastExecutionFileName))
                        {
                            System.Windows.MessageBox.Show(RiceManager.GetMessage("Cooker_MainWindow01"), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        }
                        else
                        {
                            // The rerun follows the same existence check and extension dispatch as
                            // RunScript, using the stored path.
                            FileInfo fileInfo = new FileInfo(this.LastExecutionFileName);

                            if (!fileInfo.Exists)
                            {
                                System.Windows.MessageBox.Show(RiceManager.GetMessage("Cooker_MainWindow01"), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            }
                            else
                            {
                                if (fileInfo.Extension.ToLower() == ".cook")
                                {
                                    // 選択されたファイルを実行する
                                    this.ScriptExecutor(this.LastExecutionFileName);
                                }
                                else if (fileInfo.Extension.ToLower() == ".js")
                                {
                                    // 選択されたファイルを実行する
                                    this.JavaScriptExecutor(this.LastExecutionFileName);
                                }
                            }
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(RiceManager.GetMessage("Cooker_MainWindow02"), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }

                    e.Handled = true;
                }
                else if (key == Key.A)
                {
                    // Alt + A
                    this.AddressBar = !this.AddressBar;

                    e.Handled = true;
                }
                else if (key == Key.S)
                {
                    // Alt + S
                    this.CanExecute = !this.CanExecute;

                    e.Handled = true;
                }
                else if (key == Key.N)
                {
                    // Alt + N
                    this.EnableNavigation = !this.EnableNavigation;

                    e.Handled = true;
                }
                else if (key == Key.D)
                {
                    // Alt + D
                    this.Direction = !this.Direction;

                    e.Handled = true;
                }
                else if ((int)Key.F1 <= (int)key && (int)key <= (int)Key.F12)
                {
                    // F1～F12 システムスクリプト
                    string nm = key.ToString() + "()";
                    // The method name comes from the key name, so Alt+F5 looks for "F5()". If no
                    // system script is loaded or the method is absent, the method returns without
                    // setting Handled, and the keystroke keeps routing.
                    if (AppStatus.SystemRiceManager != null && AppStatus.SystemRiceManager.IsOpenMethodOfMain(nm))
                    {
                        Utility.CallMethod(AppStatus.SystemRiceManager, nm, null);
                    }
                    else
                    {
                        return;
                    }

                    e.Handled = true;
                }
                else if(key == Key.Home)
                {
                    // ホーム
                    this.Browser.CoreWebView2.Navigate(AppStatus.HomeUrl);

                    e.Handled = true;
                }
            }
        }


        #region 戻るボタンの動作
        /// <summary>
        /// Highlights only when going back is possible, so an unavailable button gives no hover
        /// feedback.
        /// </summary>
        private void BorderBack_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.Browser.CanGoBack)
            {
                this.BorderBack.Background = AppStatus.LightColor;
                this.GridBackTextBlock.Foreground = AppStatus.BaseColor;
            }

            e.Handled = true;
        }


        private void BorderBack_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving restores the normal colours and cancels a pending press, so releasing the
            // button outside it does nothing.
            this.BorderBack.Background = AppStatus.BaseColor;
            this.GridBackTextBlock.Foreground = AppStatus.DarkColor;

            this.BackFlg = false;

            e.Handled = true;
        }


        private void BorderBack_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press is registered only when there is history to go back to. Otherwise the
            // matching mouse-up finds no flag and does nothing.
            if (this.Browser.CanGoBack)
            {
                this.BorderBack.Padding = AppStatus.GridDownPadding;

                this.BackFlg = true;
            }

            e.Handled = true;
        }


        private void BorderBack_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Acts only for a press that began on this button without leaving it. The padding set
            // on mouse down is restored here.
            if (this.BackFlg)
            {
                this.Browser.GoBack();

                this.BorderBack.Padding = AppStatus.GridDefaultPadding;
            }

            e.Handled = true;
        }
        #endregion


        #region 進むボタンの動作
        private void BorderForward_MouseEnter(object sender, MouseEventArgs e)
        {
            // Highlights only when there is forward history, mirroring the back button.
            if (this.Browser.CanGoForward)
            {
                this.BorderForward.Background = AppStatus.LightColor;
                this.GridForwardTextBlock.Foreground = AppStatus.BaseColor;
            }

            e.Handled = true;
        }


        private void BorderForward_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving resets the colours and cancels any pending press.
            this.BorderForward.Background = AppStatus.BaseColor;
            this.GridForwardTextBlock.Foreground = AppStatus.DarkColor;

            this.ForwardFlg = false;

            e.Handled = true;
        }


        private void BorderForward_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press is registered only when going forward is possible.
            if (this.Browser.CanGoForward)
            {
                this.BorderForward.Padding = AppStatus.GridDownPadding;

                this.ForwardFlg = true;
            }

            e.Handled = true;
        }


        private void BorderForward_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Navigates forward only when the press started here and the pointer has stayed over
            // the button.
            if (this.ForwardFlg)
            {
                this.Browser.GoForward();

                this.BorderForward.Padding = AppStatus.GridDefaultPadding;
            }

            e.Handled = true;
        }
        #endregion


        #region リロードボタンの動作
        private void BorderReload_MouseEnter(object sender, MouseEventArgs e)
        {
            // Reload is always available, so the highlight is unconditional.
            this.BorderReload.Background = AppStatus.LightColor;
            this.GridReloadTextBlock.Foreground = AppStatus.BaseColor;

            e.Handled = true;
        }


        private void BorderReload_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving resets the colours and cancels any pending press.
            this.BorderReload.Background = AppStatus.BaseColor;
            this.GridReloadTextBlock.Foreground = AppStatus.DarkColor;

            this.ReloadFlg = false;

            e.Handled = true;
        }


        private void BorderReload_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Unlike back and forward, a press is always registered, because reloading needs no
            // history.
            this.BorderReload.Padding = AppStatus.GridDownPadding;

            this.ReloadFlg = true;

            e.Handled = true;
        }


        private void BorderReload_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Reloads only when the press began here and the pointer stayed over the button.
            if (this.ReloadFlg)
            {
                this.Browser.Reload();

                this.BorderReload.Padding = AppStatus.GridDefaultPadding;
            }

            e.Handled = true;
        }
        #endregion


        #region ホームボタンの動作
        private void BorderHome_MouseEnter(object sender, MouseEventArgs e)
        {
            // Home is always available, so the highlight is unconditional.
            this.BorderHome.Background = AppStatus.LightColor;
            this.GridHomeTextBlock.Foreground = AppStatus.BaseColor;

            e.Handled = true;
        }


        private void BorderHome_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving resets the colours and cancels any pending press.
            this.BorderHome.Background = AppStatus.BaseColor;
            this.GridHomeTextBlock.Foreground = AppStatus.DarkColor;

            this.HomeFlg = false;

            e.Handled = true;
        }


        private void BorderHome_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Shows the pressed padding and records the press for the mouse-up handler.
            this.BorderHome.Padding = AppStatus.GridDownPadding;

            this.HomeFlg = true;

            e.Handled = true;
        }


        private void BorderHome_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.HomeFlg)
            {
                // This navigation still passes through NavigationStarting, so it is cancelled
                // while navigation is disabled and forwarded to Pair while Direction is false.
                this.Browser.CoreWebView2.Navigate(AppStatus.HomeUrl);

                this.BorderHome.Padding = AppStatus.GridDefaultPadding;
            }

            e.Handled = true;
        }
        #endregion


        #region アドレスボタンの動作
        private void BorderAddress_MouseEnter(object sender, MouseEventArgs e)
        {
            // This toggle group highlights only the background and, when the pointer leaves,
            // restores DarkColor rather than BaseColor.
            this.BorderAddress.Background = AppStatus.LightColor;

            e.Handled = true;
        }


        private void BorderAddress_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving cancels a pending press, so releasing the button outside it does not toggle
            // the address bar.
            this.BorderAddress.Background = AppStatus.DarkColor;

            this.AddressFlg = false;

            e.Handled = true;
        }


        private void BorderAddress_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Shows the pressed padding and records the press for the mouse-up handler.
            this.BorderAddress.Padding = AppStatus.GridDownPadding;

            this.AddressFlg = true;

            e.Handled = true;
        }


        private void BorderAddress_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.AddressFlg)
            {
                this.BorderAddress.Padding = AppStatus.GridDefaultPadding;

                // Flipping AddressBar shows or hides the URL row. Showing it also refreshes the
                // URL text.
                this.AddressBar = !this.AddressBar;
            }

            e.Handled = true;
        }
        #endregion


        #region スクリプトボタンの動作
        private void BorderScript_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover highlight for the script toggle.
            this.BorderScript.Background = AppStatus.LightColor;

            e.Handled = true;
        }


        private void BorderScript_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving restores the base colour and cancels a pending press.
            this.BorderScript.Background = AppStatus.DarkColor;

            this.ScriptFlg = false;

            e.Handled = true;
        }


        private void BorderScript_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Shows the pressed padding and records the press for the mouse-up handler.
            this.BorderScript.Padding = AppStatus.GridDownPadding;

            this.ScriptFlg = true;

            e.Handled = true;
        }


        private void BorderScript_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.ScriptFlg)
            {
                this.BorderScript.Padding = AppStatus.GridDefaultPadding;

                // Flipping CanExecute also collapses or restores the drop panel column.
                this.CanExecute = !this.CanExecute;
            }

            e.Handled = true;
        }
        #endregion


        #region ナビゲーションボタンの動作
        private void BorderNavigation_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover highlight for the navigation toggle.
            this.BorderNavigation.Background = AppStatus.LightColor;

            e.Handled = true;
        }


        private void BorderNavigation_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving restores the base colour and cancels a pending press.
            this.BorderNavigation.Background = AppStatus.DarkColor;

            this.NavigationFlg = false;

            e.Handled = true;
        }


        private void BorderNavigation_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Shows the pressed padding and records the press for the mouse-up handler.
            this.BorderNavigation.Padding = AppStatus.GridDownPadding;

            this.NavigationFlg = true;

            e.Handled = true;
        }


        private void BorderNavigation_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.NavigationFlg)
            {
                this.BorderNavigation.Padding = AppStatus.GridDefaultPadding;

                // Flipping EnableNavigation also enables or dims the back, forward, reload, home
                // and URL controls.
                this.EnableNavigation = !this.EnableNavigation;
            }

            e.Handled = true;
        }
        #endregion


        #region ナビゲーション方向ボタンの動作
        private void BorderDirection_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover highlight for the direction toggle.
            this.BorderDirection.Background = AppStatus.LightColor;

            e.Handled = true;
        }


        private void BorderDirection_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving restores the base colour and cancels a pending press.
            this.BorderDirection.Background = AppStatus.DarkColor;

            this.DirectionFlg = false;

            e.Handled = true;
        }


        private void BorderDirection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Shows the pressed padding and records the press for the mouse-up handler.
            this.BorderDirection.Padding = AppStatus.GridDownPadding;

            this.DirectionFlg = true;

            e.Handled = true;
        }


        private void BorderDirection_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.DirectionFlg)
            {
                this.BorderDirection.Padding = AppStatus.GridDefaultPadding;

                // Flipping Direction to false also sets Pair.Direction to true through the
                // property setter.
                this.Direction = !this.Direction;
            }

            e.Handled = true;
        }
        #endregion


        #region URLバーの動作
        /// <summary>
        /// On Enter, the text must parse as an absolute Uri. Relative text such as a bare host name
        /// makes the constructor throw, and the box reverts to the current address. An address
        /// equal to the current one is not loaded again.
        /// </summary>
        private void UrlTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                try
                {
                    // アドレスが正しいか
                    Uri uri = new Uri(this.UrlTextBox.Text);

                    // 同じアドレスなら無視
                    if (uri.AbsoluteUri != this.Browser.Source.AbsoluteUri)
                    {
                        // This navigation still passes through NavigationStarting, so it may be
                        // cancelled or forwarded to Pair.
                        this.Browser.CoreWebView2.Navigate(uri.AbsoluteUri);
                    }
                }
                catch
                {
                    // 元に戻す
                    this.UrlTextBox.Text = this.Browser.Source.AbsoluteUri;
                }


                e.Handled = true;
            }
        }


        /// <summary>
        /// The border widens by 1 while the padding shrinks by 1, so the outer size stays the same.
        /// Horizontally 2+7 equals 1+8, top 2+4 equals 1+5, and bottom 2+5 equals 1+6.
        /// </summary>
        private void UrlTextBox_GotKeyboardFocus(object sender, RoutedEventArgs e)
        {
            this.BorderUrl.BorderBrush = AppStatus.DarkColor;
            this.BorderUrl.BorderThickness = new Thickness(2, 2, 2, 2);
            this.BorderUrl.Padding = new Thickness(7, 4, 7, 5);
        }


        private void UrlTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Restores the unfocused 1-pixel border with padding that keeps the same overall size.
            this.BorderUrl.BorderThickness = new Thickness(1, 1, 1, 1);
            this.BorderUrl.Padding = new Thickness(8, 5, 8, 6);
        }


        private void UrlTextBox_MouseEnter(object sender, MouseEventArgs e)
        {
            // A left border thickness of 2 means the box has keyboard focus, so the hover colour
            // is applied only while it is unfocused.
            if(this.BorderUrl.BorderThickness.Left != 2) { this.BorderUrl.BorderBrush = AppStatus.LightColor; }

            e.Handled = true;
        }


        private void UrlTextBox_MouseLeave(object sender, MouseEventArgs e)
        {
            // DarkColor is also the focused border colour, so leaving never spoils the focused
            // look.
            this.BorderUrl.BorderBrush = AppStatus.DarkColor;

            e.Handled = true;
        }        
        #endregion


        #region ドロップ領域の動作
        private void GridDrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records a press on the drop panel. Releasing over the panel then opens the script
            // dialog.
            this.MouseLeftFlg = true;

            e.Handled = true;
        }


        private void GridDrop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Runs the dialog only for a press that started on the panel. The flag is cleared
            // afterwards, so one click opens one dialog.
            if(this.MouseLeftFlg)
            {
                this.RunScript();

                this.MouseLeftFlg = false;
            }

            e.Handled = true;
        }


        private void GridDrop_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the panel cancels a pending click.
            this.MouseLeftFlg = false;

            e.Handled = true;
        }


        /// <summary>
        /// Accepts only a single dropped path that is not a directory and ends in .cook or .js,
        /// compared case-insensitively. The main window is activated first, because the drop may
        /// come from another application, and then the file runs like a dialog choice.
        /// </summary>
        private void GridDrop_Drop(object sender, DragEventArgs e)
        {
            var o = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (o != null && o.Length == 1 && !Directory.Exists(o[0]))
            {
                FileInfo fileInfo = new FileInfo(o[0]);
                if (fileInfo.Extension.ToLower() == ".cook")
                {
                    Utility.WindowActivate(App.MainWindow);

                    this.DroppedFileName = fileInfo.FullName;
                    ScriptExecutor(this.DroppedFileName);
                }
                else if (fileInfo.Extension.ToLower() == ".js")
                {
                    Utility.WindowActivate(App.MainWindow);

                    this.DroppedFileName = fileInfo.FullName;
                    this.JavaScriptExecutor(this.DroppedFileName);
                }
            }

            e.Handled = true;
        }


        /// <summary>
        /// Applies the same test as the drop handler, so the cursor shows Move only for drops that
        /// would actually run, and None for everything else, including multiple files and folders.
        /// </summary>
        private void GridDrop_DragEnter(object sender, DragEventArgs e)
        {
            var o = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (o != null && o.Length == 1 && !Directory.Exists(o[0]))
            {
                FileInfo fileInfo = new FileInfo(o[0]);
                if (fileInfo.Extension.ToLower() == ".cook" || fileInfo.Extension.ToLower() == ".js")
                {
                    e.Effects = DragDropEffects.Move;
                    e.Handled = true;
                    return;
                }
            }

            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
        #endregion
        #endregion


        // Rbrowserオブジェクトを返す
        public Rbrowser GetRbrowser()
        {
            // Created on first request and cached, so every script of this control shares one
            // wrapper bound to this control.
            if (this.Rbrowser == null)
            {
                this.Rbrowser = new Rbrowser(this);
            }

            return this.Rbrowser;
        }


        // Rjsexecutorオブジェクトを返す
        public Rjsexecutor GetRjsexecutor()
        {
            if (this.Rjsexecutor == null)
            {
                this.Rjsexecutor = new Rjsexecutor(this);
            }

            return this.Rjsexecutor;
        }


        // WebView2オブジェクトを返す
        public Microsoft.Web.WebView2.Wpf.WebView2 Browser
        {
            // Exposes the XAML-declared WebView2 element to the rest of the class and to callers
            // outside it.
            get { return this.ExWebView2; }
        }


        // ドロップ領域のカラムオブジェクトを返す
        public ColumnDefinition DropColumnDefinition
        {
            // Exposes the drop panel's column so its width can be changed. CanExecute sets it
            // through this property.
            get { return this.DropColumn; }
        }


        /// <summary>
        /// Calls end(browser) with the shared Rbrowser, or falls back to end(), then drops the
        /// interpreter. With the field set to null, further calls do nothing until another script
        /// starts.
        /// </summary>
        public void QuitRiceManager()
        {
            if (this.RiceManager != null)
            {
                if (this.RiceManager.IsOpenMethodOfMain("end(browser)"))
                {
                    Queue<Rtype> tmp = new Queue<Rtype>();
                    tmp.Enqueue(this.GetRbrowser());
                    Utility.CallMethod(this.RiceManager, "end(browser)", tmp);
                }
                else if (this.RiceManager.IsOpenMethodOfMain("end()"))
                {
                    Utility.CallMethod(this.RiceManager, "end()", null);
                }
                this.RiceManager = null;
            }
        }


        // ブラウザケース
        private void EnableAddressBar()
        {
            // Only the browsing controls are toggled here. The address, script, navigation and
            // direction toggles stay usable, so navigation can always be switched back on.
            this.GridBack.IsEnabled = true;
            this.GridForward.IsEnabled = true;
            this.GridReload.IsEnabled = true;
            this.GridHome.IsEnabled = true;
            this.GridUrl.IsEnabled = true;

            this.GridBack.Opacity = 1;
            this.GridForward.Opacity = 1;
            this.GridReload.Opacity = 1;
            this.GridHome.Opacity = 1;
            this.GridUrl.Opacity = 1;
        }
        private void DisableAddressBar()
        {
            this.GridBack.IsEnabled = false;
            this.GridForward.IsEnabled = false;
            this.GridReload.IsEnabled = false;
            this.GridHome.IsEnabled = false;
            this.GridUrl.IsEnabled = false;

            // Disabled controls are dimmed to 30 percent opacity rather than hidden, so the
            // toolbar layout does not shift.
            this.GridBack.Opacity = 0.3;
            this.GridForward.Opacity = 0.3;
            this.GridReload.Opacity = 0.3;
            this.GridHome.Opacity = 0.3;
            this.GridUrl.Opacity = 0.3;
        }
    }
}
