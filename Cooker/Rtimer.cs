/*
 * Runs a script class's handler method from a repeating or one-shot System.Timers.Timer. The
 * fitter or setters supply the handler class, a handler signature that must end in "(dictionary)"
 * and an interval of at least 1. Start or OneShot then subscribes Timer_Tick, and each tick runs
 * the handler on a Task, passing a dictionary whose "Timer" entry is this object. Handler
 * exceptions become messages in a lock-guarded list that ErrorMessages reads; the timer can also
 * stop and show them in a box. Release disposes the timer and puts the settings back to their
 * initial values.
 */
using System;
using System.Collections.Generic;
using Rice;
using System.Timers;
using System.Windows;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace Cooker
{
    public class Rtimer : Rtype
    {
        public const string TYPENAME = "timer";
        /// <summary>
        /// Replaced by a fresh timer in the fitter and again on Release.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer(1);
        private Rclass handleClass = null;
        private string handlerSignature = string.Empty;
        /// <summary>
        /// Captured at Start or OneShot and used on each tick to build the RiceManager that invokes
        /// the handler.
        /// </summary>
        private VirtualMachine virtualMachine = null;
        /// <summary>
        /// When true, the first tick that gets through calls Stop before it launches the handler.
        /// </summary>
        private bool oneShot = false;
        /// <summary>
        /// Mirrors timer.Interval for the getter and for Fitted.
        /// </summary>
        private int interval = 1;
        /// <summary>
        /// The most recent handler task; new ticks are skipped while it is still running.
        /// </summary>
        public Task currentTask;
        private bool error = false;
        /// <summary>
        /// Written by handler tasks on pool threads and read by the getter. Clearing, filling and
        /// copying it happen under errorMessagesLock.
        /// </summary>
        private List<string> errorMessagesForGetter = new List<string>();
        private readonly object errorMessagesLock = new object();
        /// <summary>
        /// Defaults to true, so a failing handler stops the timer.
        /// </summary>
        private bool stopWithException = true;
        /// <summary>
        /// Defaults to true, so a failing handler's messages appear in a message box.
        /// </summary>
        private bool showException = true;
        public Rtimer()
        {
            _typename = TYPENAME;
        }

        public static Rtype InstanceGetter()
        {
            return new Rtimer();
        }

        public override Rtype _replica(VirtualMachine vm)
        {
            return new Rtimer();
        }

        /// <summary>
        /// True only when a handler class, a non-empty signature and a positive interval are all
        /// set.
        /// </summary>
        public override Rbool Fitted(VirtualMachine vm)
        {
            if (handleClass!=null && handlerSignature != string.Empty && handlerSignature.Length > 0 && interval>0)
            {
                return new Rbool(true);
            }
            else
            {
                return new Rbool(false);
            }
        }

        /// <summary>
        /// Accepts timer(class, string, int) with exactly three queued arguments. Any other count
        /// or combination of types returns false.
        /// </summary>
        public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            // Every signature starting with "timer(" comes here; the argument types are checked
            // below rather than through the signature text.
            Regex r = new Regex(@"^timer\(", RegexOptions.Compiled);

            if (r.IsMatch(signature))
            {
                if (argqueue.Count == 3) // timer(Rclass,string,int)
                {
                    Rtype a1 = argqueue.Dequeue();
                    Rtype a2 = argqueue.Dequeue();
                    Rtype a3 = argqueue.Dequeue();
                    if ((a1 is Rclass a11) && (a2 is Rstring a22) && (a3 is Rint a33))
                    {
                        // Creates a new timer, whose interval is then set from the third argument
                        // below.
                        timer = new System.Timers.Timer();
                        handleClass = a11;
                        handlerSignature = a22;
                        // "OnTick(dictionary)" passes, while "OnTick()" or
                        // "OnTick(dictionary,int)" throws Cooker_Rtimer03, because the handler is
                        // called with exactly one dictionary.
                        Regex HandlerSignatureFormCheck = new Regex(@"\(dictionary\)$", RegexOptions.Compiled);
                        if(!HandlerSignatureFormCheck.IsMatch(handlerSignature))
                        {
                            throw vm.GetRtypeException
                            (
                                RiceManager.GetMessage("Cooker_Rtimer03"),
                                "Cooker_Rtimer03"
                            );
                        }
                        // The class must have an open method with exactly this signature.
                        if (!handleClass.ExistOpenMethod(handlerSignature))
                        {
                            throw vm.GetRtypeException
                            (
                                RiceManager.GetMessage("Cooker_Rtimer01"),
                                "Cooker_Rtimer01"
                            );
                        }
                        interval = a33;
                        // Zero or negative intervals are rejected; System.Timers.Timer itself
                        // needs a positive interval.
                        if (interval < 1)
                        {
                            throw vm.GetRtypeException
                            (
                                RiceManager.GetMessage("Cooker_Rtimer04"),
                                "Cooker_Rtimer04"
                            );
                        }
                        timer.Interval = interval;
                        return true;
                    }
                }
            }

            return false;
        }

        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            switch (signature)
            {
                case "Signature(string)":
                    // Only the "(dictionary)" ending is checked here; whether the handler class
                    // has the method is not.
                    string rs = (Rstring)arg;
                    Regex HandlerRegexForm = new Regex(@"\(dictionary\)$", RegexOptions.Compiled);
                    if (!HandlerRegexForm.IsMatch(rs))
                    {
                        throw vm.GetRtypeException
                        (
                            RiceManager.GetMessage("Cooker_Rtimer03"),
                            "Cooker_Rtimer03"
                        );
                    }
                    handlerSignature = rs;
                    return true;
                case "Interval(int)":
                    interval = (Rint)arg;
                    if (interval < 1)
                    {
                        throw vm.GetRtypeException
                        (
                            RiceManager.GetMessage("Cooker_Rtimer04"),
                            "Cooker_Rtimer04"
                        );
                    }
                    // Written straight to timer, so the new interval also applies to a timer that
                    // is already running.
                    timer.Interval = interval;
                    return true;
                case "StopWithException(bool)":
                    stopWithException = (Rbool)arg;
                    return true;
                case "ShowException(bool)":
                    showException = (Rbool)arg;
                    return true;
                default:
                    // Any setter name starting with "Handler(" replaces the handler class; an
                    // argument that is not a class throws Cooker_Rtimer05.
                    Regex HandlerRegex = new Regex(@"^Handler\(", RegexOptions.Compiled);
                    if(HandlerRegex.IsMatch(signature))
                    {
                        if( arg is Rclass c )
                        {
                            handleClass = c;
                            return true;
                        }                        
                        throw vm.GetRtypeException
                        (
                            RiceManager.GetMessage("Cooker_Rtimer05"),
                            "Cooker_Rtimer05"
                        );
                    }
                    break;
            }
            return false;
        }

        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature)
            {
                case "IsEnabled":
                    return new Rbool(timer.Enabled);
                case "IsError":
                    return new Rbool(error);
                case "Interval":
                    return new Rint(interval);
                case "Signature":
                    return new Rstring(handlerSignature);
                case "Handler":
                    // May be null before a handler is set or after Release.
                    return handleClass;
                case "ErrorMessages":
                    List<Rtype> s1 = new List<Rtype>();
                    // Copies the list under the lock, so a handler task that finishes during the
                    // read cannot change the list while it is enumerated.
                    lock (errorMessagesLock)
                    foreach (string s in errorMessagesForGetter)
                    {
                        s1.Add(new Rstring(s));
                    }
                    return new Rlist(s1, "string", true);
                case "StopWithException":
                    return new Rbool(stopWithException);
                case "ShowException":
                    return new Rbool(showException);
                default:
                    return null;
            }
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                case "Start()":
                    // Does nothing while the timer is running or no handler is set, so Timer_Tick
                    // is never subscribed twice; Stop removes the subscription.
                    if (!timer.Enabled && handlerSignature.Length > 0 && handleClass!=null)
                    {
                        virtualMachine = vm;
                        timer.Elapsed += Timer_Tick;
                        oneShot = false;
                        error = false;
                        lock (errorMessagesLock) errorMessagesForGetter.Clear();
                        timer.Start();
                    }
                    return new Rvoid();
                // Same as Start, except that oneShot is set so the handler runs only once.
                case "OneShot()":
                    if (!timer.Enabled && handlerSignature.Length > 0 && handleClass != null)
                    {
                        virtualMachine = vm;
                        timer.Elapsed += Timer_Tick;
                        oneShot = true;
                        error = false;
                        lock (errorMessagesLock) errorMessagesForGetter.Clear();
                        timer.Start();
                    }
                    return new Rvoid();
                case "Stop()":
                    Stop();
                    return new Rvoid();
                // Calls Stop first so Timer_Tick is detached from the old timer before that timer
                // is disposed; the fields then go back to their declared defaults.
                case "Release()":
                    if (timer != null)
                    {
                        Stop();
                        timer.Dispose();
                        timer = new System.Timers.Timer(1);
                        handleClass = null;
                        handlerSignature = string.Empty;
                        virtualMachine = null;
                        oneShot = false;
                        interval = 1;
                        error = false;
                        errorMessagesForGetter = new List<string>();
                        stopWithException = true;
                        showException = true;
                    }
                    return new Rvoid();
                default:
                    return null;
            }
        }
        /// <summary>
        /// Stops the timer and unsubscribes Timer_Tick only when the timer is running and a
        /// signature is set; otherwise it does nothing, so repeated calls cause no harm. Script
        /// Stop(), Release, one-shot ticks and failing handler tasks all call it.
        /// </summary>
        private void Stop()
        {
            if (timer!=null && timer.Enabled && handlerSignature.Length > 0)
            {
                timer.Elapsed -= Timer_Tick;
                oneShot = false;
                timer.Stop();
            }
        }
        // Kept out of the handler task, so that a tick needs no window library until there is an error to show.
        private void ShowErrorMessages()
        {
            // Shows the shared error list with an exclamation icon, straight after a handler task
            // has filled it.
            MessageManager mm1 = new MessageManager
            (
                errorMessagesForGetter,
                MessageBoxButton.OK
            );
            mm1.ShowModal
            (
                true,
                MessageBoxImage.Exclamation,
                ""
            );
        }

        /// <summary>
        /// Locks the instance for each tick, so Elapsed events raised on several pool threads at
        /// once run these checks one at a time and cannot both launch a task.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Timer_Tick(object sender, ElapsedEventArgs e)
        {
            // Because && binds tighter than ||, a tick is skipped when the timer is off or the
            // previous handler task is still running. Such ticks are dropped, not queued: with an
            // interval of 100 and a handler that takes 250, the ticks during the run are lost, and
            // the next run starts on the first tick after it ends.
            if (!timer.Enabled || (currentTask!=null) && !currentTask.IsCompleted)
            {
                return;
            }
            if(oneShot)
            {
                // Stopping before the task starts means no later tick can run the handler again.
                Stop();
            }

            Queue<Rtype> arg = new Queue<Rtype>();

            Dictionary<string, Rtype> d1 = new Dictionary<string, Rtype>();

            // The handler gets this timer under the "Timer" key, so it can read or control it.
            d1["Timer"] = this;

            arg.Enqueue(new Rdictionary(d1, "", true));

            List<string> currentErrorMessages = new List<string>();
            currentTask = Task.Run
                            (
                                () =>
                                {
                                    // Runs on a pool thread, outside the lock that Timer_Tick
                                    // holds.
                                    List<string> exceptionMessages = null;
                                    try
                                    {
                                        // Each run builds its own RiceManager on the virtual
                                        // machine captured at Start.
                                        RiceManager rice = new RiceManager(virtualMachine);
                                        rice.Invoke(handleClass, handlerSignature, arg);
                                    }
                                    catch(Exception exception)
                                    {                                     
                                        // Any exception thrown by the invocation is turned into a
                                        // list of message lines instead of escaping the task.
                                        exceptionMessages = Utility.MakeErrorMessage(exception);
                                    }
                                    finally
                                    {
                                        if (exceptionMessages != null) currentErrorMessages.AddRange(exceptionMessages);
                                    }
                                    if (currentErrorMessages.Count>0)
                                    {
                                        // Stops the timer before publishing the error, so no new
                                        // tick launches while the messages are being shown.
                                        if (stopWithException) Stop();
                                        lock (errorMessagesLock)
                                        {
                                            // Replaces the list instead of appending to it, so
                                            // ErrorMessages holds only the latest failure.
                                            errorMessagesForGetter.Clear();
                                            errorMessagesForGetter.AddRange(currentErrorMessages);
                                        }
                                        error = true;
                                        if (showException)
                                        {
                                            // When the timer was stopped, a blank line and the
                                            // Cooker_Rtimer02 message are added after the error
                                            // lines.
                                            if(stopWithException) lock (errorMessagesLock)
                                            {
                                                errorMessagesForGetter.Add("");
                                                errorMessagesForGetter.Add(RiceManager.GetMessage("Cooker_Rtimer02"));
                                            }
                                            // Shown from the task thread, once the list holds the
                                            // new messages.
                                            ShowErrorMessages();
                                        }
                                    }
                                    else
                                    {
                                        // A successful run clears the messages and the flag left
                                        // by an earlier failure.
                                        lock (errorMessagesLock) errorMessagesForGetter.Clear();
                                        error = false;
                                    }
                            }
                            );
        }
    }
}
