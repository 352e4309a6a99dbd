/*
 * Lets script code show WPF message boxes. The object keeps a clip flag and an icon, which the
 * fitter, setters and getters read and write. Every Show, OK and question method builds a
 * MessageManager from its argument and passes both settings to ShowModal. Plain display methods
 * return void, while OKCancel, YesNo and YesNoCancel return the pressed button as an integer.
 * Icons cross the script boundary as integer codes 0 to 4, converted by the GetIcon and GetInt
 * pair.
 */
using System;
using System.Collections.Generic;
using Rice;
using System.Windows;
using System.Windows.Controls;

namespace Cooker
{
    public class Rmessage : Rtype
    {
        public const string TYPENAME = "message";

        /// <summary>
        /// Passed as the first argument of every ShowModal call in this class; true until the
        /// script changes it.
        /// </summary>
        private bool clip = true;

        /// <summary>
        /// Held as the WPF enum but exposed to scripts as an int through GetIcon and GetInt.
        /// </summary>
        private MessageBoxImage Icon = MessageBoxImage.None;

        public Rmessage()
        {
            _typename = TYPENAME;
        }

        public static Rtype InstanceGetter()
        {
            return new Rmessage();
        }

        public override Rtype _replica(VirtualMachine vm)
        {
            return new Rmessage();
        }

        public override Rbool Fitted(VirtualMachine vm)
        {
            return new Rbool(true);
        }

        /// <summary>
        /// Handles constructor-style signatures. Arguments are dequeued in signature order, the
        /// bool first and then the int icon code. Returning false means the signature is not one
        /// this type accepts.
        /// </summary>
        public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                case "message(bool)":
                    // The assignment relies on Rbool converting implicitly to bool.
                    clip = (Rbool)argqueue.Dequeue();
                    return true;
                case "message(bool,int)":
                    clip = (Rbool)argqueue.Dequeue();
                    // GetIcon turns unknown icon codes into None, so message(true, 9) gives no
                    // icon rather than an error.
                    Icon = GetIcon((Rint)argqueue.Dequeue());
                    return true;
                default:
                    return false;
            }
        }

        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            switch (signature)
            {
                case "Clip(bool)":
                    clip = (Rbool)arg;
                    return true;
                case "Icon(int)":
                    Icon = GetIcon((Rint)arg);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null for any name other than Clip and Icon.
        /// </summary>
        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature)
            {
                case "Clip":
                    return new Rbool(clip);
                case "Icon":
                    // Goes through GetInt, so a script that set Icon(3) reads back 3, and one that
                    // set Icon(9) reads back 0.
                    return new Rint(GetInt(Icon));
                default:
                    return null;
            }
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                // Each numeric overload turns the value into text with the default ToString before
                // showing it.
                case "Show(int)":
                    int i1 = (Rint)argqueue.Dequeue();
                    MessageManager mm12 = new MessageManager(i1.ToString(), MessageBoxButton.OK);
                    mm12.ShowModal(clip, Icon, "");
                    return new Rvoid();
                case "Show(long)":
                    long L1 = (Rlong)argqueue.Dequeue();
                    MessageManager mmL1 = new MessageManager(L1.ToString(), MessageBoxButton.OK);
                    mmL1.ShowModal(clip, Icon, "");
                    return new Rvoid();
                case "Show(real)":
                    double d1 = (Rreal)argqueue.Dequeue();
                    MessageManager mm13 = new MessageManager(d1.ToString(), MessageBoxButton.OK);
                    mm13.ShowModal(clip, Icon, "");
                    return new Rvoid();
                // OK(string) and Show(string) behave the same.
                case "OK(string)":
                case "Show(string)":
                    string s1 = (Rstring)argqueue.Dequeue();
                    MessageManager mm11 = new MessageManager(s1, MessageBoxButton.OK);
                    mm11.ShowModal(clip, Icon, "");
                    return new Rvoid();
                case "Show(bool)":
                    bool b1 = (Rbool)argqueue.Dequeue();
                    // Lower-cased so scripts see true or false rather than the True or False that
                    // bool.ToString gives.
                    MessageManager mm14 = new MessageManager(b1.ToString().ToLower(), MessageBoxButton.OK);
                    mm14.ShowModal(clip, Icon, "");
                    return new Rvoid();
                // Each element is cast to Rstring, so the list must hold only strings; they reach
                // MessageManager as one List<string>.
                case "Show(list{string})":
                    Rlist rl = (Rlist)argqueue.Dequeue();
                    List<string> sl = new List<string>();
                    foreach (Rtype r in (List<Rtype>)rl)
                    {
                        sl.Add((Rstring)r);
                    }
                    MessageManager mm1s = new MessageManager(sl, MessageBoxButton.OK);
                    mm1s.ShowModal(clip, Icon, "");
                    return new Rvoid();
                case "OKCancel(string)":
                    string s2 = (Rstring)argqueue.Dequeue();
                    MessageManager mm2 = new MessageManager(s2, MessageBoxButton.OKCancel);
                    MessageBoxResult r2 = mm2.ShowModal(clip, Icon, "");
                    // Returns the MessageBoxResult enum value as a number, so OK gives 1 and
                    // Cancel gives 2.
                    return new Rint((int)r2);

                case "YesNo(string)":
                    string s3 = (Rstring)argqueue.Dequeue();
                    MessageManager mm3 = new MessageManager(s3, MessageBoxButton.YesNo);
                    MessageBoxResult r3 = mm3.ShowModal(clip, Icon, "");
                    // Yes gives 6 and No gives 7.
                    return new Rint((int)r3);
                case "YesNoCancel(string)":
                    string s4 = (Rstring)argqueue.Dequeue();
                    MessageManager mm4 = new MessageManager(s4, MessageBoxButton.YesNoCancel);
                    MessageBoxResult r4 = mm4.ShowModal(clip, Icon, "");
                    // Same numbering as above, with Cancel again giving 2.
                    return new Rint((int)r4);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps script icon codes to WPF images: 0 None, 1 Hand, 2 Question, 3 Exclamation, 4
        /// Asterisk. Any other value, including a negative one, becomes None.
        /// </summary>
        private MessageBoxImage GetIcon(int icon)
        {
            switch (icon)
            {
                case 0:
                    return MessageBoxImage.None;
                case 1:
                    return MessageBoxImage.Hand;
                case 2:
                    return MessageBoxImage.Question;
                case 3:
                    return MessageBoxImage.Exclamation;
                case 4:
                    return MessageBoxImage.Asterisk;
                default:
                    return MessageBoxImage.None;
            }
        }
        /// <summary>
        /// Inverse of GetIcon. Icon is only ever set through GetIcon, so it always maps back to a
        /// code from 0 to 4.
        /// </summary>
        private int GetInt(MessageBoxImage mbi)
        {
            switch (mbi)
            {
                case MessageBoxImage.None:
                    return 0;
                case MessageBoxImage.Hand:
                    return 1;
                case MessageBoxImage.Question:
                    return 2;
                case MessageBoxImage.Exclamation:
                    return 3;
                case MessageBoxImage.Asterisk:
                    return 4;
            }
            return 0;
        }
    }
}
