/*
 * Calls the plug-in's Lisp functions directly, with no host. Args builds the argument buffer, and
 * Lisp flattens any returned buffer into a string that shows each value's type code, so expected
 * results can be written inline. xUnit creates a new test class, and so a new plugin, for each
 * test, so no connection carries over between tests. Most tests open an in-memory SQLite database
 * through Open.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace SLSQLite._18.Tests
{
    public class SLSQLiteTests
    {
        private readonly SLSQLite plugin = new SLSQLite();

        /// <summary>The arguments as AutoCAD passes them: strings as Text, integers as Int32.</summary>
        private static ResultBuffer Args(params object[] values)
        {
            var buffer = new ResultBuffer();
            foreach (object value in values)
            {
                // Every non-string becomes Int32, so these tests never pass a real; the 5 in the
                // skipping test below arrives this way.
                buffer.Add(new TypedValue((int)(value is string ? LispDataType.Text : LispDataType.Int32), value));
            }
            return buffer;
        }

        /// <summary>A result as a Lisp list, with each value's type code beside it.</summary>
        private static string Lisp(ResultBuffer buffer)
        {
            // ListBegin and ListEnd become bare parentheses and other values become Type:Value, so
            // a one-row result holding 7 reads ( ( Int32:7 ) ) and a null value reads Nil:.
            return string.Join(" ", buffer.AsArray().Select(value =>
                value.TypeCode == (int)LispDataType.ListBegin ? "(" :
                value.TypeCode == (int)LispDataType.ListEnd ? ")" :
                (LispDataType)value.TypeCode + ":" + value.Value));
        }

        private void Open()
        {
            // Data Source=:memory: opens an SQLite database that exists only while this connection
            // is open, so each test starts with no tables.
            Assert.Equal("Database is opened!", plugin.SET_LEP_SLSQLite_DBOpen(Args("Data Source=:memory:")));
        }

        [Fact]
        public void About_GivesTheVersion()
        {
            // Functions that take no input are passed null, as the example host does for a call
            // without arguments.
            Assert.Equal("SLSQLite.18.dll v.1.0.0.1", plugin.SET_LEP_SLSQLite_ABOUT(null));
        }

        [Fact]
        public void ConnState_IsZeroWhileClosedAndOneOnceOpen()
        {
            // ConnState answers with the strings 0 and 1, not numbers.
            Assert.Equal("0", plugin.SET_LEP_SLSQLite_ConnState(null));
            Open();
            Assert.Equal("1", plugin.SET_LEP_SLSQLite_ConnState(null));
        }

        [Fact]
        public void DBOpenAndGetDBName_OpenAFileAndNameIt()
        {
            // A random name in the temporary folder keeps separate runs from sharing a database
            // file.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
            try
            {
                Assert.Equal("Database is opened!", plugin.SET_LEP_SLSQLite_DBOpen(Args("Data Source=" + file)));
                // GetDBName is expected to give the file name without its folder or its .db
                // extension.
                Assert.Equal(Path.GetFileNameWithoutExtension(file), plugin.SET_LEP_SLSQLite_GetDBName(null));
                plugin.SET_LEP_SLSQLite_DBClose(null);
                // Opening the data source created the file, and it must still exist after the
                // connection is closed.
                Assert.True(File.Exists(file));
            }
            finally
            {
                // Runs even when an assertion fails, so no file is left behind.
                File.Delete(file);
            }
        }

        [Fact]
        public void DBClose_ClosesTheConnection()
        {
            Open();
            Assert.Equal("Database is closed!", plugin.SET_LEP_SLSQLite_DBClose(null));
            Assert.Equal("0", plugin.SET_LEP_SLSQLite_ConnState(null));
        }

        [Fact]
        public void DBOpen_TwiceWithoutCloseErrsAndWithNoArgumentsDoesNothing()
        {
            // With null arguments DBOpen returns an empty string and opens nothing.
            Assert.Equal("", plugin.SET_LEP_SLSQLite_DBOpen(null));
            Assert.Equal("0", plugin.SET_LEP_SLSQLite_ConnState(null));
            Open();
            // A second open while one is already open is refused, and ConnState shows that the
            // first connection stays open.
            Assert.Equal("DBOpen error", plugin.SET_LEP_SLSQLite_DBOpen(Args("Data Source=:memory:")));
            Assert.Equal("1", plugin.SET_LEP_SLSQLite_ConnState(null));
        }

        [Fact]
        public void Command_RunsSqlThatQuerySees()
        {
            Open();
            // Command wraps its status text in a one-item list.
            Assert.Equal("( Text:Command executed )", Lisp(plugin.SET_LEP_SLSQLite_Command(Args("CREATE TABLE t (id INTEGER)"))));
            plugin.SET_LEP_SLSQLite_Command(Args("INSERT INTO t VALUES (7)"));
            // Query returns a list of rows, and each row is itself a list of column values.
            Assert.Equal("( ( Int32:7 ) )", Lisp(plugin.SET_LEP_SLSQLite_Query(Args("SELECT id FROM t"))));
        }

        [Fact]
        public void Query_TypesEachValueByItsColumnsDeclaredType()
        {
            Open();
            plugin.SET_LEP_SLSQLite_Command(Args("CREATE TABLE t (id INTEGER, name TEXT, size REAL, price NUMERIC, note VARCHAR(9))"));
            // The middle row is all NULL; 5000000000 exceeds Int32's 2147483647, and id * 2 gives
            // 2 and 10000000000. ORDER BY rowid keeps insert order, so the expected string stays
            // fixed.
            plugin.SET_LEP_SLSQLite_Command(Args("INSERT INTO t VALUES (1, 'a', 2.5, 3, 'x'), (NULL, NULL, NULL, NULL, NULL), (5000000000, 'b', 0.5, 4.5, 'y')"));
            // VARCHAR and the undeclared expression column come back as text, NULL as nil except in
            // TEXT and undeclared columns, and an integer beyond 32 bits as a real.
            Assert.Equal(
                "( ( Int32:1 Text:a Double:2.5 Double:3 Text:x Text:2 ) ( Nil: Text: Nil: Nil: Nil: Text: ) ( Double:5000000000 Text:b Double:0.5 Double:4.5 Text:y Text:10000000000 ) )",
                Lisp(plugin.SET_LEP_SLSQLite_Query(Args("SELECT id, name, size, price, note, id * 2 FROM t ORDER BY rowid"))));
        }

        [Fact]
        public void Query_SkipsNonStringArgumentsAndGivesTheEmptyListForNoRows()
        {
            Open();
            // The 5 is Int32 and is skipped, and SELECT 1 WHERE 0 returns no rows; the expected (
            // ) shows that SELECT 2 adds nothing, so only the first string argument is run.
            Assert.Equal("( )", Lisp(plugin.SET_LEP_SLSQLite_Query(Args(5, "SELECT 1 WHERE 0", "SELECT 2"))));
        }

        [Fact]
        public void QueryAndCommand_GiveTheirErrorListsOnBadSqlOrAClosedConnection()
        {
            // Index 0 of the returned buffer is ListBegin, so index 1 holds the error label; even
            // with no connection open, both functions return their error lists rather than
            // throwing.
            Assert.Equal("Query error", plugin.SET_LEP_SLSQLite_Query(Args("SELECT 1")).AsArray()[1].Value);
            Assert.Equal("Command error", plugin.SET_LEP_SLSQLite_Command(Args("SELECT 1")).AsArray()[1].Value);
            Open();
            TypedValue[] query = plugin.SET_LEP_SLSQLite_Query(Args("SELECT * FROM missing")).AsArray();
            Assert.Equal("Query error", query[1].Value);
            // Once a connection is open, index 2 carries SQLite's own message, which is matched
            // only by substring.
            Assert.Contains("no such table: missing", (string)query[2].Value);
            TypedValue[] command = plugin.SET_LEP_SLSQLite_Command(Args("bogus")).AsArray();
            Assert.Equal("Command error", command[1].Value);
            Assert.Contains("syntax error", (string)command[2].Value);
        }
    }
}
