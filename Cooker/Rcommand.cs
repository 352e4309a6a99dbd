/*
 * Wraps a System.Data.SQLite command for scripts as the "command" type. A fitter signature builds
 * the SQLiteCommand from SQL text, a connection and optionally a transaction. Setters and the
 * parameter methods then adjust it, and NonQuery, Scalar or Reader execute it. Release disposes
 * the command and returns the object to the unfitted state, after which the implicit conversion
 * yields null.
 */
using System;
using System.Windows.Interop;
using Cooker;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime;
using Rice;
using System.Windows;
using System.Data.SQLite;

namespace Cooker
{
	public class Rcommand : Rtype
	{
        public const string TYPENAME = "command";

        /// <summary>
        /// Null until a fitter signature runs and again after Release; it must be set before the
        /// setters, the CommandText getter or the execute methods are used.
        /// </summary>
        private SQLiteCommand command = null;

        public Rcommand()
		{
			this._typename = TYPENAME;
		}

        /// <summary>
        /// Exposes the inner command, which is null if the object is unfitted or released.
        /// </summary>
        public static implicit operator SQLiteCommand(Rcommand rc)
        {
            return rc.command;
        }

        public static Rtype InstanceGetter()
        {
            return new Rcommand();
        }

        /// <summary>
        /// A replica is a new, unfitted command; the SQL, connection and parameters are not carried
        /// over.
        /// </summary>
        public override Rtype _replica(VirtualMachine vm)
		{
			return new Rcommand();
		}

        public override Rbool Fitted(VirtualMachine vm)
        {
            // True only between a successful fitter call and Release.
            return new Rbool(this.command != null);
        }

        public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
		{
            switch (signature) {
                // Arguments are dequeued in signature order, so the connection follows the SQL
                // text and the transaction comes last.
                case "command(string)": {
                    var cmd = (string)(Rstring)argqueue.Dequeue();
                    this.command = new SQLiteCommand(cmd);
                    return true;
                }
                case "command(connection)": {
                    var con = (SQLiteConnection)(Rconnection)argqueue.Dequeue();
                    this.command = new SQLiteCommand(con);
                    return true;
                }
                case "command(string,connection)": {
                    var cmd = (string)(Rstring)argqueue.Dequeue();
                    var con = (SQLiteConnection)(Rconnection)argqueue.Dequeue();
                    this.command = new SQLiteCommand(cmd, con);
                    return true;
                }
                case "command(string,connection,transaction)": {
                    var cmd = (string)(Rstring)argqueue.Dequeue();
                    var con = (SQLiteConnection)(Rconnection)argqueue.Dequeue();
                    var trn = (SQLiteTransaction)(Rtransaction)argqueue.Dequeue();
                    this.command = new SQLiteCommand(cmd, con, trn);
                    return true;
                }
			}
			return false;
		}

        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            switch (signature) {
                case "CommandText(string)": {
                    this.command.CommandText = (string)(Rstring)arg;
                    return true;
                }
                case "Connection(connection)": {
                    this.command.Connection = (SQLiteConnection)(Rconnection)arg;
                    return true;
                }
                case "Transaction(transaction)": {
                    this.command.Transaction = (SQLiteTransaction)(Rtransaction)arg;
                    return true;
                }
            }
            return false;
        }

        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature) {
                case "CommandText": {
                    return new Rstring(this.command.CommandText);
                }
            }
            return null;
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
		{
            switch (signature) {
                // A second Release does nothing, because the field is already null.
                case "Release()": {
                    if (this.command != null) {
                        this.command.Dispose();
                        this.command = null;
                    }
                    return new Rvoid();
                }
                case "NonQuery()": {
                    // Returns the affected row count SQLite reports.
                    var res = this.command.ExecuteNonQuery();
                    return new Rint(res);
                }
                case "Scalar()": {
                    // The result comes back as text: int, long, float and double in their ToString
                    // form, strings wrapped in double quotes, and null, DBNull or any other type
                    // as the word null; a count of 3 gives 3, the text abc gives "abc" with its
                    // quotes, and a query with no rows gives null.
                    var res = this.command.ExecuteScalar();
                    if (res != null) {
                        if (res is int ||
                            res is long ||
                            res is float ||
                            res is double) {
                            return new Rstring(res.ToString());
                        } else if (res is string) {
                            return new Rstring("\"" + res.ToString() + "\"");
                        } else if (res is DBNull) {
                            return new Rstring("null");
                        } else {
                            return new Rstring("null");
                        }
                    } else {
                        return new Rstring("null");
                    }
                }
                case "Reader()": {
                    // The open data reader is handed to Rdbreader, through which the script reads
                    // the result rows.
                    var reader = this.command.ExecuteReader();
                    return new Rdbreader(reader);
                }
                case "AddNull(string)": {
                    string param = (string)(Rstring)argqueue.Dequeue();
                    // Binds SQL NULL, which the typed Add signatures cannot express.
                    this.command.Parameters.AddWithValue(param, DBNull.Value);
                    return new Rvoid();
                }
                case "Add(string,int)":
                case "Add(string,long)":
                case "Add(string,real)":
                case "Add(string,string)": {
                    string param = (string)(Rstring)argqueue.Dequeue();
                    Rtype val = argqueue.Dequeue();
                    // Unwraps the script value to its CLR type so AddWithValue infers the
                    // parameter type from it, e.g. a real becomes a double and a long stays
                    // 64-bit.
                    object arg = null;
                    if (val is Rint) {
                        arg = (int)(Rint)val;
                    } else if (val is Rlong) {
                        arg = (long)(Rlong)val;
                    } else if (val is Rreal) {
                        arg = (double)(Rreal)val;
                    } else if (val is Rstring) {
                        arg = (string)(Rstring)val;
                    }
                    this.command.Parameters.AddWithValue(param, arg);
                    return new Rvoid();
                }
            }
            return null;
		}
	}
}
