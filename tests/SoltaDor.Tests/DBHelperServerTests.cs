/*
 * Exercises DBHelper against a live server from the shared SqlServer fixture. Each test builds its
 * own table, prepares commands with CreateSqlCommand and the string-taking Add helpers, and reads
 * results back through GetDataTable, GetDataSet, GetDataRow, ExecuteCommand and the text
 * renderers. All tests in the collection share one database, so tables created here persist from
 * test to test and each test needs a table name no other test uses.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace SoltaDor.Tests
{
    /// <summary>
    /// The collection name ties this class to SqlServerFixture through SqlServerCollection, so one
    /// server and database are built once and handed to the constructor.
    /// </summary>
    [Collection("SqlServer")]
    public class DBHelperServerTests
    {
        private readonly string connectionString;

        public DBHelperServerTests(SqlServerFixture server)
        {
            connectionString = server.ConnectionString;
        }

        /// <summary>
        /// Runs a statement on a connection built from the string, for setup DDL and inserts whose
        /// result is not needed.
        /// </summary>
        private void Run(string sql)
        {
            DBHelper.ExecuteCommand(c => c.ExecuteNonQuery(), connectionString, sql, CommandType.Text);
        }

        /// <summary>
        /// A table of its own for each test, holding two items.
        /// </summary>
        private string CreateItems(string name)
        {
            // Creating a table that already exists fails, so callers pass a name no other test
            // uses. Tests that insert without a column list depend on this column order.
            Run("CREATE TABLE " + name + " (id INT, name NVARCHAR(50), price FLOAT, active BIT, added DATETIME, ref UNIQUEIDENTIFIER)");
            // Only id, name and price are filled, so active, added and ref stay NULL for these two
            // rows. The prices 0.5 and 1.25 are the values the procedure and sum tests reason
            // about.
            Run("INSERT INTO " + name + " (id, name, price) VALUES (1, 'Nut', 0.5), (2, 'Bolt', 1.25)");
            return name;
        }

        [Fact]
        public void SqlText_WithTypedParameters_RoundTripsThroughGetDataTable()
        {
            string table = CreateItems("TypedItems");
            using (var conn = new SqlConnection(connectionString))
            {
                SqlCommand insert = DBHelper.CreateSqlCommand(conn,
                    "INSERT INTO " + table + " VALUES (@id, @name, @price, @active, @added, @ref)", CommandType.Text);
                // The Add helpers take strings and convert them. " 3 " must come back as the
                // integer 3 and " Washer " as "Washer", so the padding is not kept.
                DBHelper.AddInt(insert, "@id", " 3 ");
                DBHelper.AddString(insert, "@name", " Washer ");
                DBHelper.AddDouble(insert, "@price", "2.75");
                DBHelper.AddBool(insert, "@active", "true");
                DBHelper.AddDate(insert, "@added", "2024-03-01 10:20:30");
                DBHelper.AddGUID(insert, "@ref", "0f8fad5b-d9cb-469f-a165-70867728950e");
                // The connection is opened and closed by hand around the insert, so the Closed
                // assertion below reflects what GetDataTable left behind and not this insert.
                conn.Open();
                Assert.Equal(1, insert.ExecuteNonQuery());
                conn.Close();

                SqlCommand select = DBHelper.CreateSqlCommand(conn, "SELECT * FROM " + table + " WHERE id = @id", CommandType.Text);
                DBHelper.AddInt(select, "@id", "3");
                DataTable dt = DBHelper.GetDataTable(select);

                // A text command yields a table named Select_Statement, while a stored procedure
                // yields its own name, as the next test shows.
                Assert.Equal("Select_Statement", dt.TableName);
                Assert.Equal(ConnectionState.Closed, conn.State);
                DataRow row = Assert.Single(dt.Rows.Cast<DataRow>());
                Assert.Equal(3, row["id"]);
                Assert.Equal("Washer", row["name"]);
                Assert.Equal(2.75, row["price"]);
                Assert.Equal(true, row["active"]);
                Assert.Equal(new DateTime(2024, 3, 1, 10, 20, 30), row["added"]);
                Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), row["ref"]);
            }
        }

        [Fact]
        public void StoredProcedure_TakesParametersAndNamesTheTable_AnEmptyValueLeavesTheDefault()
        {
            string table = CreateItems("ProcItems");
            // @min defaults to 1. With @min 0, both Nut (0.5) and Bolt (1.25) pass, but the
            // default keeps only Bolt.
            Run("CREATE PROCEDURE ItemsAbove @min INT = 1 AS SELECT name FROM " + table + " WHERE price > @min ORDER BY id");
            using (var conn = new SqlConnection(connectionString))
            {
                SqlCommand given = DBHelper.CreateSqlCommand(conn, "ItemsAbove", CommandType.StoredProcedure);
                DBHelper.AddInt(given, "@min", "0");
                DataTable dt = DBHelper.GetDataTable(given);

                Assert.Equal("ItemsAbove", dt.TableName);
                Assert.Equal(new object[] { "Nut", "Bolt" }, dt.Rows.Cast<DataRow>().Select(r => r["name"]));

                SqlCommand empty = DBHelper.CreateSqlCommand(conn, "ItemsAbove", CommandType.StoredProcedure);
                // An empty string supplies no value, so the procedure falls back to its default of
                // 1 and only Bolt is returned.
                DBHelper.AddInt(empty, "@min", "");
                Assert.Equal("Bolt", Assert.Single(DBHelper.GetDataTable(empty).Rows.Cast<DataRow>())["name"]);
            }
        }

        [Fact]
        public void GetDataSet_And_GetDataRow()
        {
            string table = CreateItems("RowItems");
            using (var conn = new SqlConnection(connectionString))
            {
                DataSet ds = DBHelper.GetDataSet(DBHelper.CreateSqlCommand(conn, "SELECT * FROM " + table, CommandType.Text));
                Assert.Equal(2, ds.Tables[0].Rows.Count);

                SqlCommand one = DBHelper.CreateSqlCommand(conn, "SELECT name FROM " + table + " WHERE id = @id", CommandType.Text);
                DBHelper.AddInt(one, "@id", "2");
                Assert.Equal("Bolt", DBHelper.GetDataRow(one)["name"]);

                SqlCommand none = DBHelper.CreateSqlCommand(conn, "SELECT name FROM " + table + " WHERE id = 9", CommandType.Text);
                // With no matching row, GetDataRow throws a plain Exception instead of returning
                // null, and the test checks the message exactly.
                Exception e = Assert.Throws<Exception>(() => DBHelper.GetDataRow(none));
                Assert.Equal("Database return value was not formated in a single row", e.Message);
            }
        }

        [Fact]
        public void ExecuteCommand_NonQueryAndScalar()
        {
            string table = CreateItems("ExecItems");
            // This overload opens its own connection from the string. The update touches both
            // seeded rows, so it reports 2.
            int changed = DBHelper.ExecuteCommand(c => c.ExecuteNonQuery(), connectionString,
                "UPDATE " + table + " SET price = @price", CommandType.Text, new SqlParameter("@price", 3.0));
            Assert.Equal(2, changed);

            using (var conn = new SqlConnection(connectionString))
            {
                // This overload takes an existing connection. After the update both prices are
                // 3.0, so the sum over id >= 1 is 6.0.
                object total = DBHelper.ExecuteCommand(c => c.ExecuteScalar(), conn,
                    "SELECT SUM(price) FROM " + table + " WHERE id >= @id", CommandType.Text, new SqlParameter("@id", 1));
                Assert.Equal(6.0, total);
            }
        }

        [Fact]
        public void SqlCommandForms_RenderTheQueryResult()
        {
            string table = CreateItems("FormatItems");
            using (var conn = new SqlConnection(connectionString))
            {
                // The factory builds a fresh command on each call, so every renderer gets its own
                // command.
                Func<SqlCommand> query = () => DBHelper.CreateSqlCommand(conn, "SELECT id, name FROM " + table + " ORDER BY id", CommandType.Text);

                // JSON nests the rows under the table name and writes every value as a quoted
                // string, numbers included.
                Assert.Equal("{\"Select_Statement\" : [{\"id\" : \"1\",\"name\" : \"Nut\"},{\"id\" : \"2\",\"name\" : \"Bolt\"}]}",
                    DBHelper.AsString(query(), "json", null));
                // CSV takes its separator from the third argument, here a comma. AsCSV below uses
                // "; ", and that check reads only the header: 8 characters plus one line break.
                Assert.Equal("id, name\r\n1, Nut\r\n2, Bolt\r\n".Replace("\r\n", Environment.NewLine), DBHelper.AsString(query(), "CSV", ","));
                Assert.Equal("id; name" + Environment.NewLine, DBHelper.AsCSV(query()).Substring(0, 8 + Environment.NewLine.Length));
                Assert.Contains("<name>Bolt</name>", DBHelper.AsXML(query()));
                // For html, the third argument is a template whose %table_markup% gets replaced,
                // and each cell value appears inside a p element.
                Assert.Contains("<p>Nut</p>", DBHelper.AsString(query(), "html", "<table>%table_markup%</table>"));
            }
        }

        [Fact]
        public void GetNameValuePair_FromTheFirstRow_OrDataNotFound()
        {
            string table = CreateItems("PairItems");
            using (var conn = new SqlConnection(connectionString))
            {
                SqlCommand found = DBHelper.CreateSqlCommand(conn, "SELECT id, name FROM " + table + " ORDER BY id", CommandType.Text);
                // Only the first row is used, joined as name=value pairs separated by ampersands.
                Assert.Equal("id=1&name=Nut", DBHelper.GetNameValuePair(found));

                SqlCommand missing = DBHelper.CreateSqlCommand(conn, "SELECT id FROM " + table + " WHERE id = 9", CommandType.Text);
                Assert.Equal("Data not found", DBHelper.GetNameValuePair(missing));
            }
        }

        [Fact]
        public void SaveError_StoresTheReportFields_AndIgnoresOtherXml()
        {
            // The fields are taken from report/error even under an outer root element. Some
            // element names differ from the column names: useragent lands in browser and osversion
            // in OSver.
            DBHelper.SaveError("<root><report><error><error_id>42</error_id><error_desc>boom</error_desc>"
                + "<OS>Linux</OS><osversion>6.1</osversion><useragent>curl</useragent><plugin_ver>1.2</plugin_ver>"
                + "<provider>p</provider><applist>a,b</applist><stacktrace>at x</stacktrace></error></report></root>",
                "10.1.2.3", connectionString);
            // A report with no error element must store nothing, which the single-row assertion
            // below checks. Errors_t starts empty from the fixture schema and is written only in
            // this test.
            DBHelper.SaveError("<report><warning/></report>", "10.9.9.9", connectionString);

            using (var conn = new SqlConnection(connectionString))
            {
                DataTable dt = DBHelper.GetDataTable(DBHelper.CreateSqlCommand(conn,
                    "SELECT ErrorID, ErrorDesc, provider, applist, IP, OS, OSver, plugin_ver, browser, Stacktrace, Timestamp FROM Errors_t", CommandType.Text));
                DataRow row = Assert.Single(dt.Rows.Cast<DataRow>());
                Assert.Equal(new object[] { 42, "boom", "p", "a,b", "10.1.2.3", "Linux", "6.1", "1.2", "curl", "at x" },
                    row.ItemArray.Take(10));
                // The timestamp is set at save time in local time and is checked to fall between
                // five minutes before now and one minute after.
                Assert.InRange((DateTime)row["Timestamp"], DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void BadStatement_ThrowsSqlException()
        {
            using (var conn = new SqlConnection(connectionString))
            {
                SqlCommand cmd = DBHelper.CreateSqlCommand(conn, "SELECT * FROM NoSuchTable", CommandType.Text);
                // A server error from a bad statement reaches the caller as a SqlException, not
                // wrapped.
                Assert.Throws<SqlException>(() => DBHelper.GetDataTable(cmd));
            }
        }
    }
}
