/*
 * Holds an SQLiteTransaction for scripts, passing Commit and Rollback on to it and disposing it on
 * Release. An instance can be built empty or around an existing transaction, and an implicit
 * conversion hands the wrapped transaction to C# code that needs one. Fitted reports whether a
 * transaction is currently held.
 */
using System.Collections.Generic;
using Rice;
using System.Data.SQLite;

namespace Cooker
{
    public class Rtransaction : Rtype
    {
        public const string TYPENAME = "transaction";
        private SQLiteTransaction transaction = null;

        public Rtransaction()
        {
            _typename = TYPENAME;
        }

        public Rtransaction(SQLiteTransaction st)
        {
            _typename = TYPENAME;
            transaction = st;
        }

        /// <summary>
        /// Returns the held transaction, which is null for an empty instance or after Release.
        /// </summary>
        public static implicit operator SQLiteTransaction(Rtransaction rt)
        {
            return rt.transaction;
        }

        public static Rtype InstanceGetter()
        {
            return new Rtransaction();
        }

        /// <summary>
        /// Copies are empty; the transaction object is not shared with them.
        /// </summary>
        public override Rtype _replica(VirtualMachine vm)
        {
            return new Rtransaction();
        }

        public override Rbool Fitted(VirtualMachine vm)
        {
            return new Rbool(transaction != null);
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
            switch(signature)
            {
                case "Release()":
                    // Disposing and then setting the field to null makes a second Release do
                    // nothing and turns Fitted false.
                    if(transaction!=null)
                    {
                        transaction.Dispose();
                        transaction = null;
                    }
                    return new Rvoid();
                case "Commit()":
                    transaction.Commit();
                    return new Rvoid();
                case "Rollback()":
                    transaction.Rollback();
                    return new Rvoid();
                default:
                    return null;
            }
        }
    }
}
