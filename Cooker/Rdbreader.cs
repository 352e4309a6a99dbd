/*
 * Exposes a SQLiteDataReader to scripts as type "dbreader". A usable instance must be built
 * through the constructor that takes a reader, because _fitter rejects every signature and the
 * parameterless constructor leaves the reader null. A script advances rows with Read, then reads
 * columns either by integer index or by column name; GetIndex resolves both forms to an ordinal.
 * Get, Receive and FieldType sort each value by its runtime type into int/long, real or string,
 * and treat everything else, including database null, as "null". Release closes the reader and
 * clears it.
 */
using System;
using Rice;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Cooker
{
    public class Rdbreader : Rtype
    {
        /// <summary>
        /// Type name stored into _typename by the constructors.
        /// </summary>
        public const string TYPENAME = "dbreader";

        /// <summary>
        /// Null for instances built without a reader, and null again after Release.
        /// </summary>
        private SQLiteDataReader reader = null;

        public Rdbreader()
        {
            _typename = TYPENAME;
        }

        /// <summary>
        /// Used by other code that already holds an open reader, for example one returned from a
        /// query.
        /// </summary>
        public Rdbreader(SQLiteDataReader sdr)
        {
            _typename = TYPENAME;
            reader = sdr;
        }

        /// <summary>
        /// Gives C# code the underlying reader, which is null when unfitted.
        /// </summary>
        public static implicit operator SQLiteDataReader(Rdbreader rd)
        {
            return rd.reader;
        }

        public static Rtype InstanceGetter()
        {
            return new Rdbreader();
        }

        /// <summary>
        /// The replica is built without a reader, so it is never fitted.
        /// </summary>
        public override Rtype _replica(VirtualMachine vm)
        {
            return new Rdbreader();
        }

        public override Rbool Fitted(VirtualMachine vm)
        {
            return new Rbool(reader != null);
        }

        /// <summary>
        /// Script code cannot fit this type: a reader only comes through the constructor that takes
        /// one.
        /// </summary>
        public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            return false;
        }

        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            return false;
        }

        /// <summary>
        /// Reads properties of the current reader; unknown names return null so the caller treats
        /// them as not handled.
        /// </summary>
        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature)
            {
                case "FieldCount":
                    {
                        return new Rint(reader.FieldCount);
                    }
                case "HasRows":
                    {
                        return new Rbool(reader.HasRows);
                    }
                default:
                    return null;
            }
        }

        public override Rtype _method(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                case "Release()":
                    {
                        // The null check makes repeated Release calls harmless.
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                        return new Rvoid();
                    }

                case "Read()":
                    {
                        // Returns false once no rows remain; column reads are valid only after a
                        // Read that returned true.
                        return new Rbool(reader.Read());
                    }

                // Returns the value as literal text. Integers and floats become digit text, and
                // strings are wrapped in double quotes: 42 gives "42" and abc gives "\"abc\"". Any
                // other value, including database null, gives the bare word null. TrimDQ and
                // IsString work on this quoted form.
                case "Get(int)":
                case "Get(string)":
                    {
                        int index = GetIndex(argqueue.Dequeue());
                        object obj = reader.GetValue(index);
                        if (obj is int || obj is long)
                        {
                            return new Rstring(reader.GetInt64(index).ToString());
                        }
                        if (obj is float || obj is double)
                        {
                            return new Rstring(reader.GetDouble(index).ToString());
                        }
                        if (obj is string)
                        {
                            return new Rstring("\"" + obj + "\"");
                        }
                        return new Rstring("null");
                    }

                // Returns a pair of type name and typed value. An integer that fits in 32 bits
                // becomes ("int", Rint); a wider one becomes ("long", Rlong), so 3000000000, which
                // is above int.MaxValue, is a long. Unrecognized values give ("null", Rdummy).
                case "Receive(int)":
                case "Receive(string)":
                    {
                        int index = GetIndex(argqueue.Dequeue());
                        object obj = reader.GetValue(index);
                        Rpair pair = new Rpair();
                        if (obj is int || obj is long)
                        {
                            long tmp = reader.GetInt64(index);
                            // Range check on the 64-bit value chooses between the two integer
                            // representations.
                            if (tmp < int.MinValue || int.MaxValue < tmp)
                            {
                                pair.First = new Rstring("long");
                                pair.Second = new Rlong(tmp);
                            }
                            else
                            {
                                pair.First = new Rstring("int");
                                pair.Second = new Rint((int)tmp);
                            }
                        }
                        else if (obj is float || obj is double)
                        {
                            double tmp = reader.GetDouble(index);
                            pair.First = new Rstring("real");
                            pair.Second = new Rreal(tmp);
                        }
                        else if (obj is string)
                        {
                            pair.First = new Rstring("string");
                            pair.Second = new Rstring(obj.ToString());
                        }
                        else
                        {
                            pair.First = new Rstring("null");
                            pair.Second = new Rdummy();
                        }
                        return pair;
                    }

                case "Name(int)":
                    {
                        int index = (Rint)argqueue.Dequeue();
                        // Any exception from GetName, such as an index out of range, is turned
                        // into an Rstring made with no argument instead of reaching the script.
                        try
                        {
                            return new Rstring(reader.GetName(index));
                        }
                        catch
                        {
                            return new Rstring();
                        }
                    }

                case "Ordinal(string)":
                    {
                        string name = (Rstring)argqueue.Dequeue();
                        return new Rint(reader.GetOrdinal(name));
                    }

                // Classifies the column's current value with the same rules as Receive, so the
                // answer depends on the row read, not only on the declared column type.
                case "FieldType(int)":
                case "FieldType(string)":
                    {
                        int index = GetIndex(argqueue.Dequeue());
                        object obj = reader.GetValue(index);
                        if (obj is int || obj is long)
                        {
                            long tmp = reader.GetInt64(index);
                            if (tmp < int.MinValue || int.MaxValue < tmp)
                            {
                                return new Rstring("long");
                            }
                            return new Rstring("int");
                        }
                        if (obj is float || obj is double)
                        {
                            return new Rstring("real");
                        }
                        if (obj is string)
                        {
                            return new Rstring("string");
                        }
                        return new Rstring("null");
                    }

                case "IsDBNull(int)":
                case "IsDBNull(string)":
                    {
                        int index = GetIndex(argqueue.Dequeue());
                        return new Rbool(reader.IsDBNull(index));
                    }
                // Strips one pair of surrounding double quotes. The length check keeps a lone
                // quote character unchanged, and "\"\"" becomes the empty string.
                case "TrimDQ(string)":
                    {
                        string arg = (Rstring)argqueue.Dequeue();
                        if (arg.Length >= 2)
                        {
                            if (arg.StartsWith("\"") && arg.EndsWith("\""))
                            {
                                return new Rstring(arg.Substring(1, arg.Length - 2));
                            }
                        }
                        return new Rstring(arg);
                    }
                // True only for text of length two or more that starts and ends with a double
                // quote, which is the form Get gives strings.
                case "IsString(string)":
                    {
                        string arg = (Rstring)argqueue.Dequeue();
                        if (arg.Length >= 2)
                        {
                            if (arg.StartsWith("\"") && arg.EndsWith("\""))
                            {
                                return new Rbool(true);
                            }
                        }
                        return new Rbool(false);
                    }
            }
            return null;
        }
        /// <summary>
        /// An Rint argument is used directly as the column ordinal; any other argument is cast to
        /// Rstring and looked up by column name.
        /// </summary>
        private int GetIndex(Rtype arg)
        {
            Rint index = arg as Rint;
            if (index != null)
            {
                return (int)index;
            }
            string tmpOrdinal = (Rstring)arg;
            return reader.GetOrdinal(tmpOrdinal);
        }
    }
}
