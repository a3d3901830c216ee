/*
 * Checks DBHelper's static helpers on a small DataTable: rendering as JSON, CSV, XML and HTML,
 * reading XML back, building a query string, validating input, adding SqlCommand parameters and
 * tracing a command. Each test builds its own table from Items, so edits made in one test never
 * reach another.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SoltaDor.Tests
{
    public class DBHelperTests
    {
        /// <summary>
        /// Row 1's Note holds a comma, a space and angle brackets, so separators and markup
        /// escaping show up in every format. Row 2's Note is DBNull, to exercise how nulls are
        /// rendered.
        /// </summary>
        private static DataTable Items()
        {
            var dt = new DataTable("Items");
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Note", typeof(string));
            dt.Rows.Add(1, "Nut", "3,5 <mm>");
            dt.Rows.Add(2, "Bolt", DBNull.Value);
            return dt;
        }

        [Fact]
        public void AsString_RendersEachFormat()
        {
            DataTable dt = Items();
            string nl = Environment.NewLine;

            // JSON quotes every value, the Id included, and writes the DBNull note as an empty
            // string.
            Assert.Equal("{\"Items\" : [{\"Id\" : \"1\",\"Name\" : \"Nut\",\"Note\" : \"3,5 <mm>\"},{\"Id\" : \"2\",\"Name\" : \"Bolt\",\"Note\" : \"\"}]}",
                DBHelper.AsString(dt, DBHelper.OutputFormat.JSON, null));
            // CSV joins fields with the separator plus one space and ends every line with a
            // newline. A null field is left empty.
            Assert.Equal("Id| Name| Note" + nl + "1| Nut| 3,5 <mm>" + nl + "2| Bolt| " + nl,
                DBHelper.AsString(dt, DBHelper.OutputFormat.CSV, "|"));
            Assert.Contains("<Note>3,5 &lt;mm&gt;</Note>", DBHelper.AsString(dt, DBHelper.OutputFormat.XML, null));

            // The template's %table_markup% placeholder is replaced by the rows. Header cells
            // carry the column's .NET type as title, the Name cell has class n, and a null cell
            // becomes an italic null titled DbNull.
            string html = DBHelper.AsString(dt, DBHelper.OutputFormat.HTML, "<table>" + nl + "%table_markup%</table>");
            Assert.StartsWith("<table>" + nl + "        <tr>" + nl + "          <th title=\"System.Int32\">Id</th>", html);
            Assert.Contains("          <td class=\"n\"><p>Nut</p></td>" + nl + "          <td><p>3,5 &lt;mm&gt;</p></td>", html);
            Assert.Contains("<td><i title=\"DbNull\">null</i></td>", html);
            // A table with a column but no rows still yields its name with an empty array.
            Assert.Equal("{\"Empty\" : []}", DBHelper.AsJSON(new DataTable("Empty") { Columns = { "A" } }));

            // JSON escapes quotes and the trailing backslash with backslashes. CSV instead wraps
            // the field in quotes, doubles the inner ones and leaves the backslash as it is.
            dt.Rows[1]["Note"] = "say \"hi\"\\";
            Assert.Contains("\"Note\" : \"say \\\"hi\\\"\\\\\"}", DBHelper.AsJSON(dt));
            Assert.EndsWith("2| Bolt| \"say \"\"hi\"\"\\\"" + nl, DBHelper.AsCSV(dt, "|"));
        }

        [Fact]
        public void GetDataTable_ReadsTableXmlBack_AndRejectsOtherXml()
        {
            // Output of AsXML parses back with its table name, row count and values, with or
            // without an XML declaration in front. XML not in table form throws a plain Exception
            // with a fixed message.
            DataTable back = DBHelper.GetDataTable(DBHelper.AsXML(Items()));

            Assert.Equal("Items", back.TableName);
            Assert.Equal(2, back.Rows.Count);
            Assert.Equal("Bolt", back.Rows[1]["Name"]);
            Assert.Equal(2, DBHelper.GetDataTable("<?xml version=\"1.0\" standalone=\"yes\"?>" + DBHelper.AsXML(Items())).Rows.Count);
            Exception e = Assert.Throws<Exception>(() => DBHelper.GetDataTable("<Items><Id>1</Id></Items>"));
            Assert.Equal("Not correct xml format!", e.Message);
        }

        [Fact]
        public void GetNameValuePair_DotsCommasAndEncodesMarkupAndUrl()
        {
            DataRow row = Items().Rows[0];
            row["Name"] = "<b>Nut</b>";

            // Values are URL-encoded in column order. Note's comma becomes a dot and its space a
            // plus. Name, which holds markup, is sent encoded rather than as text.
            Assert.Equal("Id=1&Name=PGI%2bTnV0PC9iPg%3d%3d&Note=3.5+%3cmm%3e",
                DBHelper.GetNameValuePair(row));
        }

        [Fact]
        public void ValidateEmailAndPwdhash_ReturnGoodValues_AndThrowOnBadOnes()
        {
            // Both validators return the input unchanged when it passes and throw a plain
            // Exception otherwise. An address without a top-level domain fails, and so does a hash
            // one character short of Utils.Sha1's output.
            Assert.Equal("first.last@example.org", DBHelper.ValidateEmail("first.last@example.org"));
            Assert.Throws<Exception>(() => DBHelper.ValidateEmail("first.last@example"));

            string hash = Utils.Sha1("secret");
            Assert.Equal(hash, DBHelper.ValidatePwdhash(hash));
            Assert.Throws<Exception>(() => DBHelper.ValidatePwdhash(hash.Substring(1)));
        }

        [Fact]
        public void AddHelpers_SkipEmptyValues_ButNotWhitespace()
        {
            var cmd = new SqlCommand("p");
            // Null or empty values add no parameter at all.
            DBHelper.AddInt(cmd, "@i", "");
            DBHelper.AddBool(cmd, "@b", null);
            DBHelper.AddDouble(cmd, "@d", "");
            DBHelper.AddDate(cmd, "@t", null);
            DBHelper.AddString(cmd, "@s", "");
            DBHelper.AddGUID(cmd, "@g", null);
            Assert.Empty(cmd.Parameters);

            // Whitespace is not treated as empty: AddString stores it as an empty string, while
            // AddInt tries to parse it and throws FormatException.
            DBHelper.AddString(cmd, "@s", "  ");
            Assert.Equal("", cmd.Parameters["@s"].Value);
            Assert.Throws<FormatException>(() => DBHelper.AddInt(cmd, "@i", "  "));
        }

        [Fact]
        public void DebugPrintCommandText_WritesTheCommandAsExec()
        {
            var cmd = new SqlCommand("p");
            DBHelper.AddString(cmd, "@s", "ab");
            DBHelper.AddInt(cmd, "@i", "5");
            cmd.Parameters.AddWithValue("@n", DBNull.Value);
            var output = new StringWriter();
            // The listener captures what DebugPrintCommandText writes to Trace. It is removed in
            // finally, so it never outlives the test.
            var listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                DBHelper.DebugPrintCommandText(cmd);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // Parameters follow exec and the command text in order: strings are quoted, numbers
            // bare and DBNull written as null, then one newline.
            Assert.Equal("exec p 'ab', 5, null" + Environment.NewLine, output.ToString());
        }
    }
}
