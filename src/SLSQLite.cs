/*
 * Exposes one SQLite connection to AutoLISP as Lisp-callable functions that return strings or
 * result buffers and catch their own exceptions. The instance keeps a single SQLiteConnection:
 * DBOpen sets its connection string and opens it, Query and Command run SQL text on it, and
 * ConnState, GetDBName and DBClose report on it or close it. Query and Command need a prior
 * successful DBOpen, and any exception they raise comes back to Lisp as an error list. DBOpen,
 * Query and Command each use only the first text argument and ignore other argument types and any
 * later strings.
 */
using System;
using System.Data.SQLite;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

namespace SLSQLite._18
{
    /// <summary>
    /// The connection field is the only state, and every Lisp function of an instance shares it, so
    /// a connection opened by one call stays open for later calls until DBClose.
    /// </summary>
    public class SLSQLite
    {
        public SQLiteConnection myConnection;

        public SLSQLite()
        {
            // Created unopened; DBOpen later assigns the connection string on this same object
            // instead of creating a new connection.
            myConnection = new SQLiteConnection();
        }

        [LispFunction("SET_LEP_SLSQLite_ABOUT")]
        public string SET_LEP_SLSQLite_ABOUT(ResultBuffer rbArgs)
        {
            // Returns a fixed version string and ignores any arguments.
            return "SLSQLite.18.dll v.1.0.0.1";
        }

        [LispFunction("SET_LEP_SLSQLite_ConnState")]
        public string SET_LEP_SLSQLite_ConnState(ResultBuffer rbArgs)
        {
            string result;
            try
            {
                // Casts the ConnectionState flags to int, so Lisp gets a numeric string, for
                // example "0" for Closed and "1" for Open.
                result = ((int)myConnection.State).ToString();
            }
            catch (System.Exception)
            {
                result = "ConnState error";
            }
            return result;
        }

        [LispFunction("SET_LEP_SLSQLite_GetDBName")]
        public string SET_LEP_SLSQLite_GetDBName(ResultBuffer rbArgs)
        {
            string result;
            try
            {
                // Any exception becomes the fixed text below, so Lisp never sees an error from
                // this call.
                result = myConnection.DataSource;
            }
            catch (System.Exception)
            {
                result = "GetDBName error";
            }
            return result;
        }

        [LispFunction("SET_LEP_SLSQLite_DBClose")]
        public string SET_LEP_SLSQLite_DBClose(ResultBuffer rbArgs)
        {
            string result;
            try
            {
                myConnection.Close();
                // Set only after Close returns, so a failing Close yields the error text instead.
                result = "Database is closed!";
            }
            catch (System.Exception)
            {
                result = "DBClose error";
            }
            return result;
        }

        [LispFunction("SET_LEP_SLSQLite_DBOpen")]
        public string SET_LEP_SLSQLite_DBOpen(ResultBuffer rbArgs)
        {
            string result;
            try
            {
                // Stays empty when Lisp passes no arguments, so such a call returns an empty
                // string and never touches the connection.
                string text = "";
                if (rbArgs != null)
                {
                    string connectionString = "";
                    int stringCount = 0;
                    // For (SET_LEP_SLSQLite_DBOpen "Data Source=a.db" 5 "x"), the integer 5 is
                    // skipped, "x" is counted but not used, and the connection string is "Data
                    // Source=a.db".
                    TypedValue[] arguments = rbArgs.AsArray();
                    for (int i = 0; i < arguments.Length; i++)
                    {
                        TypedValue typedValue = arguments[i];
                        if (typedValue.TypeCode == (int)LispDataType.Text)
                        {
                            if (stringCount == 0)
                            {
                                connectionString = typedValue.Value.ToString();
                            }
                            stringCount++;
                        }
                    }
                    // If no text argument arrived, the connection string is still empty here and
                    // Open is attempted anyway.
                    myConnection.ConnectionString = connectionString;
                    myConnection.Open();
                    text = "Database is opened!";
                }
                result = text;
            }
            catch (System.Exception)
            {
                result = "DBOpen error";
            }
            return result;
        }

        [LispFunction("SET_LEP_SLSQLite_Query")]
        public ResultBuffer SET_LEP_SLSQLite_Query(ResultBuffer rbArgs)
        {
            // Collects the reply as an outer list of row lists, e.g. two rows of two columns
            // become ((1 "a") (2 "b")); a query with no rows gives an empty outer list.
            ResultBuffer resultBuffer = new ResultBuffer();
            ResultBuffer result;
            SQLiteDataReader reader = null;
            try
            {
                string text = "";
                // With no arguments the buffer stays empty, with not even the list markers, and is
                // returned as is.
                if (rbArgs != null)
                {
                    string cmdText = "";
                    int stringCount = 0;
                    TypedValue[] arguments = rbArgs.AsArray();
                    for (int i = 0; i < arguments.Length; i++)
                    {
                        TypedValue typedValue = arguments[i];
                        if (typedValue.TypeCode == (int)LispDataType.Text)
                        {
                            if (stringCount == 0)
                            {
                                cmdText = typedValue.Value.ToString();
                            }
                            stringCount++;
                        }
                    }
                    SQLiteCommand command = new SQLiteCommand(cmdText, myConnection);
                    // ExecuteReader starts the statement; the row loop below fetches rows one by
                    // one, so a failure mid-loop discards the partly built buffer and the error
                    // list is returned instead.
                    reader = command.ExecuteReader();
                    resultBuffer.Add(new TypedValue((int)LispDataType.ListBegin));
                    while (reader.Read())
                    {
                        int column = 0;
                        int fieldCount = reader.FieldCount;
                        text = reader.GetValue(0).ToString();
                        // Each row opens its own sub-list, closed after the column loop, so every
                        // row arrives in Lisp as a separate list.
                        resultBuffer.Add(new TypedValue((int)LispDataType.ListBegin));
                        while (column < fieldCount)
                        {
                            string dataTypeName = reader.GetDataTypeName(column);
                            // The type name comes from the column's declared type, so an
                            // expression column with no declared type returns an empty string
                            // and falls through to text. A NULL in another column comes back as
                            // nil, and declared types not listed here, such as VARCHAR or BLOB,
                            // as text, so each row's sub-list has one element per column.
                            if ((dataTypeName ?? "") == "TEXT")
                            {
                                resultBuffer.Add(new TypedValue((int)LispDataType.Text, reader.GetValue(column).ToString()));
                            }
                            else if ((dataTypeName ?? "") == "")
                            {
                                resultBuffer.Add(new TypedValue((int)LispDataType.Text, reader.GetValue(column).ToString()));
                            }
                            else if (reader.IsDBNull(column))
                            {
                                resultBuffer.Add(new TypedValue((int)LispDataType.Nil));
                            }
                            else if ((dataTypeName ?? "") == "INTEGER")
                            {
                                // A value outside the int range of a Lisp integer, such as a
                                // 64-bit rowid, comes back as a real, as AutoLISP reads one.
                                long number = reader.GetInt64(column);
                                resultBuffer.Add(number < int.MinValue || number > int.MaxValue ? new TypedValue((int)LispDataType.Double, (double)number) : new TypedValue((int)LispDataType.Int32, (int)number));
                            }
                            else if ((dataTypeName ?? "") == "REAL")
                            {
                                // REAL columns are read with GetDouble and sent as Lisp reals.
                                resultBuffer.Add(new TypedValue((int)LispDataType.Double, reader.GetDouble(column)));
                            }
                            else if ((dataTypeName ?? "") == "NUMERIC")
                            {
                                // NUMERIC columns are also sent as Lisp reals, never as Lisp
                                // integers.
                                resultBuffer.Add(new TypedValue((int)LispDataType.Double, reader.GetDouble(column)));
                            }
                            else
                            {
                                resultBuffer.Add(new TypedValue((int)LispDataType.Text, reader.GetValue(column).ToString()));
                            }
                            column++;
                        }
                        resultBuffer.Add(new TypedValue((int)LispDataType.ListEnd));
                    }
                    // Closed before the outer list ends so the connection is free for the next
                    // statement; the catch block closes it too.
                    reader.Close();
                    resultBuffer.Add(new TypedValue((int)LispDataType.ListEnd));
                }
                result = resultBuffer;
            }
            catch (System.Exception ex)
            {
                // A reader left open mid-read would keep its table locked.
                reader?.Close();
                // Errors come back as ("Query error" "<exception text>"): a list of two strings,
                // where a successful result is a list of lists, so Lisp can tell them apart by the
                // type of the first element.
                ResultBuffer errorBuffer = new ResultBuffer();
                errorBuffer.Add(new TypedValue((int)LispDataType.ListBegin));
                errorBuffer.Add(new TypedValue((int)LispDataType.Text, "Query error"));
                errorBuffer.Add(new TypedValue((int)LispDataType.Text, ex.ToString()));
                errorBuffer.Add(new TypedValue((int)LispDataType.ListEnd));
                result = errorBuffer;
            }
            return result;
        }

        [LispFunction("SET_LEP_SLSQLite_Command")]
        public ResultBuffer SET_LEP_SLSQLite_Command(ResultBuffer rbArgs)
        {
            ResultBuffer resultBuffer = new ResultBuffer();
            ResultBuffer result;
            try
            {
                if (rbArgs != null)
                {
                    string cmdText = "";
                    int stringCount = 0;
                    TypedValue[] arguments = rbArgs.AsArray();
                    for (int i = 0; i < arguments.Length; i++)
                    {
                        TypedValue typedValue = arguments[i];
                        if (typedValue.TypeCode == (int)LispDataType.Text)
                        {
                            if (stringCount == 0)
                            {
                                cmdText = typedValue.Value.ToString();
                            }
                            stringCount++;
                        }
                    }
                    // The using block disposes the command; the row count from ExecuteNonQuery is
                    // discarded.
                    using (SQLiteCommand command = new SQLiteCommand(cmdText, myConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                // Added even when no arguments were passed, so such a call reports "Command
                // executed" without running any SQL.
                resultBuffer.Add(new TypedValue((int)LispDataType.ListBegin));
                resultBuffer.Add(new TypedValue((int)LispDataType.Text, "Command executed"));
                resultBuffer.Add(new TypedValue((int)LispDataType.ListEnd));
                result = resultBuffer;
            }
            catch (System.Exception ex)
            {
                // Same two-string error shape as Query, led by "Command error" so the caller can
                // tell which function failed.
                ResultBuffer errorBuffer = new ResultBuffer();
                errorBuffer.Add(new TypedValue((int)LispDataType.ListBegin));
                errorBuffer.Add(new TypedValue((int)LispDataType.Text, "Command error"));
                errorBuffer.Add(new TypedValue((int)LispDataType.Text, ex.ToString()));
                errorBuffer.Add(new TypedValue((int)LispDataType.ListEnd));
                result = errorBuffer;
            }
            return result;
        }
    }
}
