/*
 * Script-facing wrapper over a HandlerExecutor. Setters configure its handler class, handler
 * signature and exception options, getters report its state and collected error messages, and
 * methods start, stop, attach and detach it. An instance built without an executor, by the
 * parameterless constructor, InstanceGetter or _replica, reports Fitted false, and Attach and
 * Detach then do nothing. Error messages live in the executor's list, and each access to it here
 * locks on that list.
 */
using Rice;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Cooker
{
    public class Rswitch : Rtype
    {
        public const string TYPENAME = "switch";
        /// <summary>
        /// Set only by the constructor that takes an executor; null otherwise.
        /// </summary>
        private readonly HandlerExecutor Executor = null;
        /// <summary>
        /// Tracks Attach and Detach calls made through this object; it starts out true when an
        /// executor is supplied.
        /// </summary>
        private bool IsAttached = false;

        public Rswitch()
        {
            _typename = TYPENAME;
        }

        public Rswitch(HandlerExecutor ex)
        {
            _typename = TYPENAME;
            Executor = ex;
            IsAttached = true;
        }

        public static Rtype InstanceGetter()
        {
            return new Rswitch();
        }

        /// <summary>
        /// The copy has no executor, so it is not fitted.
        /// </summary>
        public override Rtype _replica(VirtualMachine vm)
        {
            return new Rswitch();
        }

        public override Rbool Fitted(VirtualMachine vm)
        {
            return new Rbool(Executor!=null);
        }

        public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            return false;
        }

        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            switch (signature)
            {
                case "Signature(string)":
                    Executor.HandlerSignature = (Rstring)arg;
                    return true;
                case "StopWithException(bool)":
                    Executor.StopWithException = (Rbool)arg;
                    return true;
                case "ShowException(bool)":
                    Executor.ShowException = (Rbool)arg;
                    return true;

                default:
                    // Any signature beginning with "Handler(" sets the handler class, whatever
                    // parameter type it names. The argument must be a user-defined class instance,
                    // or a localized exception is thrown.
                    Regex HandlerRegex = new Regex(@"^Handler\(", RegexOptions.Compiled);
                    if (HandlerRegex.IsMatch(signature))
                    {
                        if( arg is Rclass c)
                        {
                            Executor.HandleClass = c;
                            return true;
                        }
                        else
                        {
                            throw vm.GetRtypeException(RiceManager.GetMessage("Cooker_RswitchUserDefinedClass"), "Cooker_RswitchUserDefinedClass");
                        }
                    }
                    // Unrecognised signatures fall through and return false.
                    break;
            }
            return false;
        }

        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature)
            {
                case "IsAttached":
                    return new Rbool(IsAttached);
                case "IsEnabled":
                    return new Rbool(Executor.IsEnabled);
                case "IsError":
                    return new Rbool(Executor.Error);
                case "Signature":
                    return new Rstring(Executor.HandlerSignature);
                case "Handler":
                    // Returns the stored class instance itself, not a wrapper.
                    return Executor.HandleClass;
                case "ErrorMessages":
                    List<Rtype> s1 = new List<Rtype>();
                    // Copies into a new local list under the list's own lock, so the result is not
                    // affected by later writes from the executor.
                    lock (Executor.ErrorMessages)
                    foreach (string s in Executor.ErrorMessages)
                    {
                        s1.Add(new Rstring(s));
                    }
                    return new Rlist(s1, "string", true);
                case "StopWithException":
                    return new Rbool(Executor.StopWithException);
                case "ShowException":
                    return new Rbool(Executor.ShowException);
                default:
                    return null;
            }
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                // Clears the error flag and the message list before starting, so IsError and
                // ErrorMessages describe only the new run.
                case "Start()":
                    Executor.Error = false;
                    lock (Executor.ErrorMessages) Executor.ErrorMessages.Clear();
                    Executor.Start();
                    return new Rvoid();
                // Does the same reset as Start, then calls the executor's OneShot.
                case "OneShot()":
                    Executor.Error = false;
                    lock (Executor.ErrorMessages) Executor.ErrorMessages.Clear();
                    Executor.OneShot();
                    return new Rvoid();
                case "Stop()":
                    Executor.Stop();
                    return new Rvoid();
                case "Attach()":
                    if(Executor!=null)
                    {
                        Executor.Attach();
                        IsAttached = true;
                    }
                    return new Rvoid();
                case "Detach()":
                    if (Executor != null)
                    {
                        // Stops the executor first so it is not left running once detached.
                        Executor.Stop();
                        Executor.Detach();
                        IsAttached = false;
                    }
                    return new Rvoid();
                default:
                    return null;
            }
        }
    }
}
