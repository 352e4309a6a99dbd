/*
 * Wraps a single `OpenFileDialog` as a script `fileselector` value. Its `Filter`, `FilterIndex`
 * and `Title` properties can be read and set by signature. `Select` shows the dialog and returns a
 * (chosen, path) pair. Since one dialog lives for the value's lifetime, settings and the last
 * start directory carry over between calls until `Reset()`.
 */
using Rice;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Cooker
{
    public class Rfileselector : Rtype
    {
        public const String  TYPENAME = "fileselector";
        /// <summary>
        /// Kept for the object's lifetime, so properties set through `_setter` apply to every later
        /// `Select`.
        /// </summary>
        readonly OpenFileDialog Dialog = new OpenFileDialog();

        /// <summary>
        /// Private, so new values come only through `InstanceGetter` or `_replica`.
        /// </summary>
        private Rfileselector() : base()
        {
            _typename = TYPENAME;
        }
        public static  Rtype InstanceGetter() { return new Rfileselector(); }
        public override Rtype _replica(VirtualMachine vm) { return new Rfileselector(); }
        public override Rbool Fitted(VirtualMachine vm) { return new Rbool(true); }
        public override bool  _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue) { return false; }

        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            switch (signature)
            {
                case "Filter(string)":
                    Dialog.Filter = (Rstring)arg;
                    return true;

                case "FilterIndex(int)":
                    Dialog.FilterIndex = (Rint)arg;
                    return true;

                case "Title(string)":
                    Dialog.Title = (Rstring)arg;
                    return true;

                default: return false;
            }
        }

        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature)
            {
                case "Filter"     : return new Rstring(Dialog.Filter);
                case "FilterIndex": return new Rint   (Dialog.FilterIndex);
                case "Title"      : return new Rstring(Dialog.Title);
                default: return null;
            }
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                case "Select()":
                case "Select(string)":
                {
                    // Only the `Select(string)` form has an argument. Its directory stays on the
                    // dialog and is reused by later argument-less calls.
                    if (argqueue.Count == 1)
                    {
                        Rstring dir = argqueue.Dequeue() as Rstring;
                        Dialog.InitialDirectory = dir;
                    }
                    // `ShowDialog` returns a nullable bool, so comparing with true treats both
                    // false and null as a cancel.
                    if (Dialog.ShowDialog() == true)
                    {
                        return new Rpair(new Rbool(true), new Rstring(Dialog.FileName));
                    }
                    // On cancel, the pair is false and an empty `Rstring`.
                    return new Rpair(new Rbool(false), new Rstring());
                }

                case "Reset()":
                {
                    Dialog.Filter      = string.Empty;
                    // `FilterIndex` is one-based, so 1 selects the first filter.
                    // `InitialDirectory` is not reset here.
                    Dialog.FilterIndex = 1;
                    Dialog.Title       = string.Empty;
                    return new Rvoid();
                }

                default: return null;
            }
        } 



    }
}
