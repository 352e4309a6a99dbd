/*
 * Connects host events to a script method: the main window's Activated, Deactivated and Closing
 * events, WebView2 navigation start and completion, and notices from a browser control or the
 * application. Each binder subscribes in StartHandler and unsubscribes in StopHandler, with the
 * enabled flag preventing a second subscription or removal. On each event it builds a dictionary
 * of Rtype values, always holding Sender and Switch, and passes it as the only argument to
 * HandlerSignature on HandleClass through a new RiceManager. Async dispatch runs on a thread-pool
 * task, while sync dispatch blocks on the main window dispatcher so values written back, such as
 * Cancel, can be read afterwards. A failed call sets Error and ErrorMessages, and may stop the
 * binder and show a warning dialog.
 */
using Rice;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;

namespace Cooker {
    /// <summary>
    /// Subclasses supply StartHandler and StopHandler, and choose HandlerBehaviorAsync or
    /// HandlerBehaviorSync for each event.
    /// </summary>
    public abstract class BaseBinder {

        /// <summary>
        /// Last task started by HandlerBehaviorAsync; while it is still running, further async
        /// events are dropped rather than queued.
        /// </summary>
        protected Task currentTask;

        public abstract void StartHandler();
        public abstract void StopHandler();

        protected VirtualMachine virtualMachine = null;
        public Rclass HandleClass = null;
        /// <summary>
        /// Set only when the class has an open method with this signature; otherwise the
        /// constructor throws and no binder exists.
        /// </summary>
        public string HandlerSignature = null;
        /// <summary>
        /// Flipped only by the subclasses' StartHandler and StopHandler, so repeated Start or Stop
        /// calls are no-ops.
        /// </summary>
        protected bool enabled = false;
        public bool Error = false;
        /// <summary>
        /// Holds messages from the most recent failed invocation only; a later successful call
        /// clears it.
        /// </summary>
        public List<string> ErrorMessages = new List<string>();
        public bool StopWithException = true;
        public bool ShowException = true;
        /// <summary>
        /// When true, the next event unsubscribes the binder and resets this flag, but that event
        /// is still passed to the script.
        /// </summary>
        public bool OneShot = false;
        private Rswitch singletonswitch = null;

        /// <summary>
        /// Derived constructors run ArgumentTypeCheck after this, so a binder needs both an
        /// existing open method and a signature ending in the expected argument type.
        /// </summary>
        protected BaseBinder(VirtualMachine vm, Rclass handleClass, string handlerSignature) {
            virtualMachine = vm;
            HandleClass = handleClass;
            if (HandleClass.ExistOpenMethod(handlerSignature)) HandlerSignature = handlerSignature;
            else throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_BaseBinder01"), "Cooker_BaseBinder01");
        }

        /// <summary>
        /// Created lazily and then reused, so every event from this binder passes the same Rswitch
        /// instance.
        /// </summary>
        public Rswitch Switch {
            get {
                if (singletonswitch is null) {
                    singletonswitch = new Rswitch(this);
                }
                return singletonswitch;
            }
        }

        public bool IsEnabled {
            get {
                return enabled;
            }
        }

        /// <summary>
        /// Fire-and-forget: returns at once, and an event arriving while the previous call is
        /// unfinished is silently skipped. For example, if two Activated events come before the
        /// first script call ends, only the first runs.
        /// </summary>
        protected void HandlerBehaviorAsync(Rtype eventArg) {
            Queue<Rtype> argqueue = new Queue<Rtype>();
            argqueue.Enqueue(eventArg);

            List<string> errorMessages = new List<string>();
            if (!(currentTask is null)) {
                if (!currentTask.IsCompleted) {
                    return;
                }
            }
            // Error, ErrorMessages and any StopHandler call are handled on the pool thread, not on
            // the UI thread.
            currentTask = Task.Run(() =>
            {
                List<string> temperrorMessages = null;
                try {
                    RiceManager rm = new RiceManager(virtualMachine);
                    rm.Invoke(HandleClass, HandlerSignature, argqueue);
                }
                catch (Exception ex) {
                    temperrorMessages = Utility.MakeErrorMessage(ex);
                }
                finally {
                    // Collects messages only from a thrown exception; a call that returns normally
                    // leaves errorMessages empty and takes the success branch.
                    if (!(temperrorMessages is null)) errorMessages.AddRange(temperrorMessages);
                }

                if (errorMessages.Count > 0) {
                    // Stops before filling ErrorMessages, so later events stop arriving even if
                    // the dialog below is never shown.
                    if (StopWithException) StopHandler();
                    ErrorMessages.Clear();
                    ErrorMessages.AddRange(errorMessages);
                    Error = true;
                    if (ShowException) {
                        if (StopWithException) {
                            // A blank line separates the error text from the extra notice that the
                            // handler has been stopped.
                            ErrorMessages.Add("");
                            ErrorMessages.Add(RiceManager.GetMessage("Cooker_BaseBinder02"));
                        }
                        // ShowModal(true, ...) runs inside this task, so the next async event is
                        // still skipped until the dialog is closed.
                        MessageManager mm = new MessageManager(ErrorMessages, MessageBoxButton.OK);
                        mm.ShowModal(true, MessageBoxImage.Warning);
                    }
                }
                else {
                    ErrorMessages.Clear();
                    Error = false;
                }
            });
        }

        /// <summary>
        /// Runs the script on the main window's thread and returns only when it finishes, so
        /// callers can read back changes to the argument.
        /// </summary>
        protected void HandlerBehaviorSync(Rtype eventArg) {
            Queue<Rtype> argqueue = new Queue<Rtype>();
            argqueue.Enqueue(eventArg);

            List<string> errorMessages = new List<string>();

            // Dispatcher.Invoke runs the lambda directly when already on the UI thread, and
            // otherwise blocks the caller until it has run there.
            App.MainWindow.Dispatcher.Invoke(() =>
            {
                List<string> temperrorMessages = null;
                try {
                    RiceManager rm = new RiceManager(virtualMachine);
                    rm.Invoke(HandleClass, HandlerSignature, argqueue);
                }
                catch (Exception ex) {
                    temperrorMessages = Utility.MakeErrorMessage(ex);
                }
                finally {
                    if (!(temperrorMessages is null)) errorMessages.AddRange(temperrorMessages);
                }

                if (errorMessages.Count > 0) {
                    if (StopWithException) StopHandler();
                    ErrorMessages.Clear();
                    ErrorMessages.AddRange(errorMessages);
                    Error = true;
                    if (ShowException) {
                        if (StopWithException) {
                            ErrorMessages.Add("");
                            ErrorMessages.Add(RiceManager.GetMessage("Cooker_BaseBinder02"));
                        }
                        MessageManager mm = new MessageManager(ErrorMessages, MessageBoxButton.OK);
                        mm.ShowModal(true, MessageBoxImage.Warning);
                    }
                }
                else {
                    ErrorMessages.Clear();
                    Error = false;
                }

            });
        }

        /// <summary>
        /// Requires the signature to end in "(" + typename + ")". For example, with typename
        /// "dictionary", "OnEvent(dictionary)" passes and "OnEvent(string)" throws. The typename is
        /// used as a regex pattern, not as escaped text.
        /// </summary>
        protected void ArgumentTypeCheck(string signature, string typename) {
            Regex r = new Regex("\\(" + typename + "\\)$", RegexOptions.Compiled);
            if (!r.IsMatch(signature)) {
                throw virtualMachine.GetRtypeException(RiceManager.GetMessage("Cooker_BaseBinder03"), "Cooker_BaseBinder03");
            }
        }
    }

    /// <summary>
    /// Runs the script each time the main window becomes the active window, passing the window
    /// singleton as Sender.
    /// </summary>
    public class ActivatedBinder : BaseBinder {

        public ActivatedBinder(VirtualMachine vm, Rclass handleClass, string signature) : base(vm, handleClass, signature) {
            ArgumentTypeCheck(signature, "dictionary");
        }

        public override void StartHandler() {
            if (!enabled) {
                // Subscribing through the dispatcher lets StartHandler be called from any thread,
                // including from within the async task.
                App.MainWindow.Dispatcher.Invoke(() =>
                {
                    App.MainWindow.Activated += EventHandler;
                });
                enabled = true;
            }
        }

        private void EventHandler(object sender, EventArgs e) {

            if (OneShot) {
                StopHandler();
                OneShot = false;
            }

            // A new dictionary is built per event; only Sender and Switch are supplied for window
            // activation.
            Dictionary<string, Rtype> dic = new Dictionary<string, Rtype> {
                {"Sender",Rwindow.GetSingleton()},
                {"Switch",Switch}
            };

            HandlerBehaviorAsync(new Rdictionary(dic));
        }

        public override void StopHandler() {
            if (enabled) {
                App.MainWindow.Dispatcher.Invoke(() =>
                {
                    App.MainWindow.Activated -= EventHandler;
                });
                enabled = false;
            }
        }
    }

    /// <summary>
    /// Same pattern as ActivatedBinder, but attached to the main window's Deactivated event.
    /// </summary>
    public class DeactivatedBinder : BaseBinder {

        public DeactivatedBinder(VirtualMachine vm, Rclass handleClass, string signature) : base(vm, handleClass, signature) {
            ArgumentTypeCheck(signature, "dictionary");
        }

        public override void StartHandler() {
            if (!enabled) {
                App.MainWindow.Dispatcher.Invoke(() =>
                {
                    App.MainWindow.Deactivated += EventHandler;
                });
                enabled = true;
            }
        }

        private void EventHandler(object sender, EventArgs ea) {

            if (OneShot) {
                StopHandler();
                OneShot = false;
            }

            Dictionary<string, Rtype> dic = new Dictionary<string, Rtype> {
                {"Sender",Rwindow.GetSingleton()},
                {"Switch",Switch}
            };
            HandlerBehaviorAsync(new Rdictionary(dic));
        }

        public override void StopHandler() {
            if (enabled) {
                App.MainWindow.Dispatcher.Invoke(() =>
                {
                    App.MainWindow.Deactivated -= EventHandler;
                });
                enabled = false;
            }
        }
    }

    /// <summary>
    /// Uses sync dispatch so the script can decide whether the main window is allowed to close.
    /// </summary>
    public class ClosingBinder : BaseBinder {

        public ClosingBinder(VirtualMachine vm, Rclass handleClass, string signature) : base(vm, handleClass, signature) {
            ArgumentTypeCheck(signature, "dictionary");
        }

        public override void StartHandler() {
            if (!enabled) {
                App.MainWindow.Dispatcher.Invoke(() =>
                {
                    App.MainWindow.Closing += EventHandler;
                });
                enabled = true;
            }
        }

        private void EventHandler(object sender, System.ComponentModel.CancelEventArgs ea) {

            if (OneShot) {
                StopHandler();
                OneShot = false;
            }

            // Cancel starts with the value WPF passed in, which another Closing handler may
            // already have set.
            Dictionary<string, Rtype> dic = new Dictionary<string, Rtype> {
                {"Sender",Rwindow.GetSingleton()},
                {"Switch",Switch},
                {"Cancel",new Rbool(ea.Cancel)}
            };
            HandlerBehaviorSync(new Rdictionary(dic));
            // Reads Cancel back from this local dictionary after the script returns; a change made
            // by the script takes effect only if Rdictionary keeps this same dictionary instance.
            ea.Cancel = (Rbool)dic["Cancel"];
        }

        public override void StopHandler() {
            if (enabled) {
                App.MainWindow.Dispatcher.Invoke(() =>
                {
                    App.MainWindow.Closing -= EventHandler;
                });
                enabled = false;
            }
        }
    }

    /// <summary>
    /// Runs the script before each WebView2 navigation starts and lets it cancel that navigation.
    /// </summary>
    public class LoadStartBinder : BaseBinder {
        private readonly ExBrowserControl ExBrowserControl;
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 Browser;

        public LoadStartBinder(ExBrowserControl ebc, VirtualMachine vm, Rclass handleClass, string signature) : base(vm, handleClass, signature) {
            ArgumentTypeCheck(signature, "dictionary");
            ExBrowserControl = ebc;
            Browser = ExBrowserControl.Browser;
        }

        public override void StartHandler() {
            if (!enabled) {
                // Subscribes directly rather than through the dispatcher, so StartHandler and
                // StopHandler must be called where the WebView2 control can be accessed.
                Browser.NavigationStarting += Browser_NavigationStarting;
                enabled = true;
            }
        }

        private void Browser_NavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e) {

            if (OneShot) {
                StopHandler();
                OneShot = false;
            }

            // Redirect and user-gesture flags and the target URL come from the navigation
            // arguments; Cancel is written back after the call.
            Dictionary<string, Rtype> dic = new Dictionary<string, Rtype> {
                {"Sender",ExBrowserControl.GetRbrowser()},
                {"Switch",Switch},
                {"IsRedirect",new Rbool(e.IsRedirected)},
                {"IsUserGesture",new Rbool(e.IsUserInitiated)},
                {"Url",new Rstring(e.Uri)},
                {"Cancel", new Rbool(e.Cancel)}
            };
            HandlerBehaviorSync(new Rdictionary(dic));
            e.Cancel = (Rbool)dic["Cancel"];
        }

        public override void StopHandler() {
            if (enabled) {
                Browser.NavigationStarting -= Browser_NavigationStarting;
                enabled = false;
            }
        }
    }

    /// <summary>
    /// Runs the script asynchronously after a navigation completes, whether or not it succeeded.
    /// </summary>
    public class LoadCompletedBinder : BaseBinder {
        private readonly ExBrowserControl ExBrowserControl;
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 Browser;

        public LoadCompletedBinder(ExBrowserControl ebc, VirtualMachine vm, Rclass handleClass, string signature) : base(vm, handleClass, signature) {
            ArgumentTypeCheck(signature, "dictionary");
            ExBrowserControl = ebc;
            Browser = ExBrowserControl.Browser;
        }

        public override void StartHandler() {
            if (!enabled) {
                Browser.NavigationCompleted += Browser_NavigationCompleted;
                enabled = true;
            }
        }

        private void Browser_NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e) {

            if (OneShot) {
                StopHandler();
                OneShot = false;
            }

            // WebErrorStatus is passed as the enum's name, converted by ToString, rather than as a
            // number.
            Dictionary<string, Rtype> dic = new Dictionary<string, Rtype> {
                {"Sender",ExBrowserControl.GetRbrowser()},
                {"Switch",Switch},
                {"IsSuccess",new Rbool(e.IsSuccess)},
                {"WebErrorStatus",new Rstring(e.WebErrorStatus.ToString())}
            };

            HandlerBehaviorAsync(new Rdictionary(dic));
        }

        public override void StopHandler() {
            if (enabled) {
                Browser.NavigationCompleted -= Browser_NavigationCompleted;
                enabled = false;
            }
        }
    }

    /// <summary>
    /// Forwards notices raised by the browser control's NoticeEventDelegate, passing the notice's
    /// Data string.
    /// </summary>
    public class NoticeBinder : BaseBinder {
        private readonly ExBrowserControl ExBrowserControl;

        public NoticeBinder(ExBrowserControl ebc, VirtualMachine vm, Rclass handleClass, string signature) : base(vm, handleClass, signature) {
            ArgumentTypeCheck(signature, "dictionary");
            ExBrowserControl = ebc;
        }

        public override void StartHandler() {
            if (!enabled) {
                ExBrowserControl.NoticeEventDelegate += EventHandler;
                enabled = true;
            }
        }

        private void EventHandler(object sender, NoticeEventArgs nea) {

            if (OneShot) {
                StopHandler();
                OneShot = false;
            }

            // Sender here is the control's JS executor object, not the browser object used by the
            // navigation binders.
            Dictionary<string, Rtype> dic = new Dictionary<string, Rtype> {
                {"Sender",ExBrowserControl.GetRjsexecutor()},
                {"Switch",Switch},
                {"Data",new Rstring(nea.Data)}
            };
            HandlerBehaviorAsync(new Rdictionary(dic));
        }

        public override void StopHandler() {
            if (enabled) {
                ExBrowserControl.NoticeEventDelegate -= EventHandler;
                enabled = false;
            }
        }
    }

    /// <summary>
    /// Forwards application-wide notices from App.NoticeEventDelegate, with the application
    /// singleton as Sender.
    /// </summary>
    public class AppNoticeBinder : BaseBinder {

        public AppNoticeBinder(VirtualMachine vm, Rclass handleClass, string signature) : base(vm, handleClass, signature) {
            ArgumentTypeCheck(signature, "dictionary");
        }

        public override void StartHandler() {
            if (!enabled) {
                App.NoticeEventDelegate += EventHandler;
                enabled = true;
            }
        }

        /// <summary>
        /// Takes only the notice arguments, with no sender, to match App.NoticeEventDelegate.
        /// </summary>
        private void EventHandler(NoticeEventArgs nea) {

            if (OneShot) {
                StopHandler();
                OneShot = false;
            }

            Dictionary<string, Rtype> dic = new Dictionary<string, Rtype> {
                {"Sender",Rapplication.GetSingleton()},
                {"Switch",Switch},
                {"Data",new Rstring(nea.Data)}
            };
            HandlerBehaviorAsync(new Rdictionary(dic));
        }

        public override void StopHandler() {
            if (enabled) {
                App.NoticeEventDelegate -= EventHandler;
                enabled = false;
            }
        }
    }
}
