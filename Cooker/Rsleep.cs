/*
 * Exposes one stateless sleep object whose only operation, Freeze(int), passes its integer to
 * Utility.Delay and returns void. InstanceGetter and _replica both return one shared instance that
 * is created lazily. No fitter, setter or getter signature is recognised.
 */
using System.Collections.Generic;
using Rice;
using System.Windows;

namespace Cooker
{
    public class Rsleep : Rtype
    {
        public const string TYPENAME = "sleep";
        private static Rsleep Singleton;

        private Rsleep()
        {
            _typename = TYPENAME;
        }
        /// <summary>
        /// Creates the instance on the first call; later calls return the same object, so every
        /// script value of this type is the same object.
        /// </summary>
        public static Rsleep GetSingleton()
        {
            if (Singleton is null)
            {
                Singleton = new Rsleep();
            }
            return Singleton;
        }
        public static Rtype InstanceGetter()
        {
            return GetSingleton();
        }

        public override Rtype _replica(VirtualMachine vm)
        {
            // Copies are the singleton as well, which causes no harm because the type holds no
            // state.
            return GetSingleton();
        }

        public override Rbool Fitted(VirtualMachine vm)
        {
            return new Rbool(true);
        }

        public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            return false;
        }

        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            return false;
        }

        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            return null;
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                // The argument is dequeued and converted to int before the delay.
                case "Freeze(int)":
                    int i1 = (Rint)argqueue.Dequeue();
                    Utility.Delay(i1);
                    return new Rvoid();
                default:
                    return null;
            }
        }
    }
}
