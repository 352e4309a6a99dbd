/*
 * Wraps a SQLite connection as a script value of type "connection", with every script call routed
 * by its signature string. A script first fits the object with "connection(string)", which builds
 * the SQLiteConnection from a connection string; until then Fitted reports false, and the getters
 * and other methods expect the field to be set. The query and table methods need the connection
 * opened with Open first. They build their SQL from the script's strings and run it straight on
 * the connection. Release disposes the connection and clears the field, so Fitted turns false
 * again.
 */
using Rice;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Cooker
{
    public class Rconnection : Rtype
    {
        /// <summary>
        /// Type name stored into _typename by the constructor.
        /// </summary>
        public const string TYPENAME = "connection";

        /// <summary>
        /// Null until "connection(string)" is fitted, and null again after Release.
        /// </summary>
        private SQLiteConnection connection = null;

        /// <summary>
        /// Leaves the connection unset, so the instance must be fitted before use.
        /// </summary>
        public Rconnection()
        {
            _typename = TYPENAME;
        }

        /// <summary>
        /// Lets C# code pass an Rconnection where a SQLiteConnection is expected; yields null for
        /// an unfitted instance.
        /// </summary>
        public static implicit operator SQLiteConnection(Rconnection rc)
        {
            return rc.connection;
        }

        /// <summary>
        /// Factory used to create a fresh, unfitted instance of this type.
        /// </summary>
        public static Rtype InstanceGetter()
        {
            return new Rconnection();
        }

        /// <summary>
        /// The replica does not share the live connection; it starts unfitted and must be fitted on
        /// its own.
        /// </summary>
        public override Rtype _replica(VirtualMachine vm)
        {
            return new Rconnection();
        }

        public override Rbool Fitted(VirtualMachine vm)
        {
            return new Rbool(connection != null);
        }

        /// <summary>
        /// Returning false tells the caller the signature is not a known fitter; the single string
        /// argument is the connection string, converted from Rstring.
        /// </summary>
        public override bool _fitter(string signature, VirtualMachine vm, Queue<Rtype> argqueue)
        {
            switch (signature)
            {
                case "connection(string)":
                    {
                        connection = new SQLiteConnection((Rstring)argqueue.Dequeue());
                    }
                    return true;
            }
            return false;
        }

        /// <summary>
        /// No property of this type can be assigned, so every signature is rejected.
        /// </summary>
        public override bool _setter(string signature, VirtualMachine vm, Rtype arg)
        {
            return false;
        }

        /// <summary>
        /// Reads properties of the live connection; unknown names return null so the caller can
        /// treat them as not handled.
        /// </summary>
        public override Rtype _getter(string signature, VirtualMachine vm)
        {
            switch (signature)
            {
                case "ConnectionString":
                    {
                        return new Rstring(connection.ConnectionString);
                    }
                case "DataSource":
                    {
                        return new Rstring(connection.DataSource);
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
                        // The null check makes Release safe to call twice: the second call finds
                        // no connection and only returns void.
                        if (connection != null)
                        {
                            connection.Dispose();
                            connection = null;
                        }
                        return new Rvoid();
                    }

                case "Open()":
                    {
                        connection.Open();
                        return new Rvoid();
                    }

                case "Close()":
                    {
                        connection.Close();
                        return new Rvoid();
                    }

                case "BeginTransaction()":
                    {
                        // The transaction belongs to this connection, so the connection must be
                        // open before this is called.
                        return new Rtransaction(connection.BeginTransaction());
                    }

                // Counts matching rows in the sqlite_master catalog, with the table name bound as
                // a parameter. Table names are unique, so the count is 0 or 1. The count comes
                // back as a 64-bit integer, hence the cast to long.
                case "ExistsTable(string)":
                    {
                        string tableName = (Rstring)argqueue.Dequeue();
                        string sqlText = "select count(*) from sqlite_master where type='table' and name=@name;";
                        long count;
                        using (SQLiteCommand command = new SQLiteCommand(sqlText, connection))
                        {
                            command.Parameters.AddWithValue("@name", tableName);
                            count = (long)command.ExecuteScalar();
                        }
                        if (count == 1)
                        {
                            return new Rbool(true);
                        }
                        return new Rbool(false);
                    }

                case "CreateTable(string,dictionary{string})":
                    {
                        // The dictionary maps column names to column type text. For example, {id:
                        // "integer", title: "text"} builds "id integer, title text, ", and the
                        // trim below turns it into "create table t (id integer, title text);".
                        // Column order follows the dictionary's enumeration order.
                        string tableName = (Rstring)argqueue.Dequeue();
                        Dictionary<string, Rtype> fieldDic = (Rdictionary)argqueue.Dequeue();
                        string fields = string.Empty;
                        foreach (var field in fieldDic)
                        {
                            fields += field.Key + " " + (Rstring)field.Value + ", ";
                        }
                        // Removes the trailing ", " (two characters) left by the last entry; an
                        // empty dictionary leaves the list empty.
                        if (fields.Length > 0)
                        {
                            fields = fields.Substring(0, fields.Length - 2);
                        }
                        using (SQLiteCommand command = new SQLiteCommand("create table " + tableName + " (" + fields + ");", connection))
                        {
                            command.ExecuteNonQuery();
                        }

                        return new Rvoid();
                    }

                case "DropTable(string)":
                    {
                        string tableName = (Rstring)argqueue.Dequeue();
                        // The name is inserted into the statement text as given.
                        using (SQLiteCommand command = new SQLiteCommand("drop table " + tableName + ";", connection))
                        {
                            command.ExecuteNonQuery();
                        }

                        return new Rvoid();
                    }

                case "RenameTable(string,string)":
                    {
                        string oldName = (Rstring)argqueue.Dequeue();
                        string newName = (Rstring)argqueue.Dequeue();
                        // Renames in place with SQLite's alter table; the names are inserted as
                        // given.
                        using (SQLiteCommand command = new SQLiteCommand("alter table " + oldName + " rename to " + newName + ";", connection))
                        {
                            command.ExecuteNonQuery();
                        }

                        return new Rvoid();
                    }

                case "CopyTable(string,string,bool)":
                    {
                        string oldName = (Rstring)argqueue.Dequeue();
                        string newName = (Rstring)argqueue.Dequeue();
                        bool copyData = (Rbool)argqueue.Dequeue();
                        SQLiteCommand command;
                        // Both branches use "create table ... as select", which takes the column
                        // layout from the source table. The condition 0 > 1 is never true, so the
                        // false branch copies the columns without any rows.
                        if (copyData)
                        {
                            command = new SQLiteCommand("create table " + newName + " as select * from " + oldName + ";", connection);
                        }
                        else
                        {
                            command = new SQLiteCommand("create table " + newName + " as select * from " + oldName + " where 0 > 1;", connection);
                        }
                        // Disposes whichever command the branch above created.
                        using (command)
                        {
                            command.Parameters.AddWithValue("@oldname", oldName);
                            command.Parameters.AddWithValue("@newname", newName);
                            command.ExecuteNonQuery();
                        }

                        return new Rvoid();
                    }

                case "AddColumn(string,string,string)":
                    {
                        string tableName = (Rstring)argqueue.Dequeue();
                        string fieldName = (Rstring)argqueue.Dequeue();
                        string fieldTypeName = (Rstring)argqueue.Dequeue();
                        // The type text is appended after the column name, so it may carry any
                        // column definition SQLite accepts.
                        using (SQLiteCommand command = new SQLiteCommand("alter table " + tableName + " add column " + fieldName + " " + fieldTypeName + ";", connection))
                        {
                            command.ExecuteNonQuery();
                        }

                        return new Rvoid();
                    }
            }
            // Null marks the signature as not handled by this type.
            return null;
        }
    }
}
