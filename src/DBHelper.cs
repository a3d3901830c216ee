using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient; 
using System.Xml; 
using System.Data;
using System.IO;
using System.Text.RegularExpressions;


namespace SoltaDor
{
    public static class DBHelper
    {
        public enum OutputFormat { XML, JSON, CSV, HTML, PDF };

        /// <summary>
        /// use CreateSqlCommand(SqlConnection conn....)
        /// it's important that you have control over the lifecycle of your connection 
        /// this obsolete command wouldlcose myterious errors with too many openned connections to sql server
        /// </summary>
        [Obsolete("The connection Lifecycle needs to be handler by the caller",true)]
        public static SqlCommand GetSqlCommand(string text, string connectionString)
        {
            // The Obsolete attribute is set with error true, so any call to this method fails to
            // compile. CreateSqlCommand with a connection the caller owns is the replacement.
            SqlConnection conn = new SqlConnection(connectionString);
            SqlCommand cmd = CreateSqlCommand(conn, text, CommandType.StoredProcedure);
            conn.Open();
            return cmd;
        }

        /// <summary>
        /// here you can create a command from a connection
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="text"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static SqlCommand CreateSqlCommand(SqlConnection conn, string text, CommandType type)
        {
            var cmd = new SqlCommand(text, conn) { CommandType = type };
            return cmd;
        }

        private static OutputFormat GetOutputFormat(string format)
        {
            if (string.IsNullOrEmpty(format))
            {
                return OutputFormat.JSON;
            }
            switch (format.ToLower())
            {
                case "csv": return OutputFormat.CSV;
                case "xml": return OutputFormat.XML;
                case "html": return OutputFormat.HTML;
                default:
                    return OutputFormat.JSON;
            }
        }

        public static string AsString(SqlCommand cmd, string format, string template)
        {
            OutputFormat of = GetOutputFormat(format);
            return AsString(GetDataTable(cmd),of,template);
        }


        public static string AsString(DataTable dt,OutputFormat of,string template)
        {
            switch (of)
            {
                case OutputFormat.CSV:
                    return AsCSV(dt, template); 
                case OutputFormat.XML:
                    return AsXML(dt);
                case OutputFormat.HTML:
                    return AsHtml(dt, template);
                default:
                    return AsJSON(dt);
            }
        }

        /// <summary>
        /// generates the HTML table from DataTable Dt using the
        /// html_template for replacement/solid text
        /// </summary>
        /// <param name="Dt"></param>
        /// <param name="html_template"></param>
        /// <returns></returns>
        public static string AsHtml(DataTable Dt, string html_template)
        {
            StringBuilder dyntable_markup = new StringBuilder();

            // Header row
            dyntable_markup.AppendLine("        <tr>");

            // attach data type to column header
            foreach (DataColumn CoRow in Dt.Columns)
            {
                // The title shows the .NET type name of the column, for example System.Int32.
                // Names and values are HTML-encoded, but the template is inserted as is.
                dyntable_markup.AppendLine("          <th title=\"" + System.Net.WebUtility.HtmlEncode(CoRow.DataType.ToString()) + "\">" + System.Net.WebUtility.HtmlEncode(CoRow.ColumnName) + "</th>");
            }

            dyntable_markup.AppendLine("        </tr>");

            // Data rows
            foreach (DataRow RoRow in Dt.Rows)
            {
                dyntable_markup.AppendLine("        <tr>");
                for (int i = 0; i < Dt.Columns.Count; i++)
                {

                    // The first two columns get class "n".
                    dyntable_markup.Append((i <= 1) ? "          <td class=\"n\">" : "          <td>");

                    if (RoRow[i] == DBNull.Value)
                    {
                        dyntable_markup.AppendLine("<i title=\"DbNull\">null</i></td>");
                    }
                    else
                    {
                        dyntable_markup.AppendLine("<p>" + System.Net.WebUtility.HtmlEncode(RoRow[i].ToString()) + "</p></td>");
                    }
                }
                dyntable_markup.AppendLine("        </tr>");
            }

            // The template must contain %table_markup%. If it doesn't, the template comes back
            // unchanged. A null template throws.
            return html_template.Replace("%table_markup%", dyntable_markup.ToString());
        }

        /// <summary>
        /// Creates a json Object of the provided DataTable 
        /// </summary>
        /// <param name="Dt"></param>
        /// <returns></returns>
        public static string AsJSON(DataTable Dt)
        {
            string[] StrColNames = new string[Dt.Columns.Count];
            string headerContent = string.Empty;

            int I;  //iCols
            for (I = 0; I < Dt.Columns.Count; I++)
            {
                StrColNames[I] = Dt.Columns[I].Caption;
                // Each column becomes a placeholder pair such as "Id" : "Id0¾", keyed by the
                // column Caption. Row values are substituted into these placeholders, so every
                // value comes out as a JSON string and DBNull becomes "". For columns Id and Name
                // the header is "Id" : "Id0¾","Name" : "Name1¾". Captions and values are escaped
                // as JSON strings.
                headerContent += "\"" + Utils.SafeJSON(StrColNames[I]) + "\" : \"" + StrColNames[I] + I + "¾\",";
            }

            //remove last comma
            headerContent = headerContent.TrimEnd(',');

            StringBuilder jsonContent = new StringBuilder();
            jsonContent.Append("{\"" + Dt.TableName + "\" : [");

            for (int i = 0; i < Dt.Rows.Count; i++)
            {
                string temp = headerContent;
                jsonContent.Append("{");

                for (int j = 0; j < Dt.Columns.Count; j++)
                {
                    // The column index is part of the placeholder, so two columns with the same
                    // caption still get distinct markers.
                    temp = temp.Replace(StrColNames[j] + j + "¾", Utils.SafeJSON(Dt.Rows[i][j].ToString()));
                }

                jsonContent.Append(temp + "},");
            }

            // This trims the comma after the last row. With zero rows nothing was appended, and
            // the result is {"TableName" : []}.
            if (Dt.Rows.Count > 0)
            {
                jsonContent = new StringBuilder(jsonContent.ToString().Substring(0, jsonContent.ToString().Length - 1));
            }
            jsonContent.Append("]}");

            return jsonContent.ToString();
        }


        /// <summary>
        /// creates a CSV - string on one line per line from the provided sql query
        /// default separator is ;
        /// a space is appended to the supplied separator
        /// </summary>
        /// <returns></returns>
        public static string AsCSV(SqlCommand cmd, string seperator = ";")
        {
            return AsCSV(GetDataTable(cmd), seperator);
		}

        /// <summary>
        /// Converts the Datatable into a csv format using the supplied string seperator
        /// followed by a space
        /// 
        /// the csv format can then be saved or uploaded to the web or sftp 
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string AsCSV(DataTable dt, string seperator)
        {
            // A value that holds the separator, a quote or a line break is put in quotes, with its
            // quotes doubled.
            char[] quoted = (seperator + "\"\r\n").ToCharArray();
            //inject a space for better readibility
            seperator += " ";
            string[] Columns = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            var out_ = new StringBuilder();
            out_.AppendLine(string.Join(seperator, Columns));

            foreach (DataRow dr in dt.Rows)
            {
                var fields = Columns.Select(c => dr[c].ToString())
                    .Select(f => f.IndexOfAny(quoted) < 0 ? f : "\"" + f.Replace("\"", "\"\"") + "\"").ToArray();
                out_.AppendLine(string.Join(seperator, fields));
            }
            return out_.ToString();
        }

        public static string AsXML(DataTable dt)
        {
            string xml;
            using (StringWriter sw = new StringWriter())
            {
                dt.WriteXml(sw);
                xml = sw.ToString();
            }
            return xml;
        }

        public static string AsXML(SqlCommand cmd)
        {
            return AsXML(GetDataTable(cmd));
        }


        /// <summary>
        /// use this function for generic transactions on your database using 
        /// stored procedures. 
        /// it will give you a fully populated dataset that you can iterate over in your own method
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static DataSet GetDataSet(SqlCommand cmd)
        {
            {
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                // The DataSet is named after CommandText. As in GetDataTable, the connection is
                // closed afterwards even if the caller opened it.
                DataSet ds = new DataSet(cmd.CommandText);
                da.Fill(ds);
                cmd.Connection.Close();
                return ds;
            }
        }

        /// <summary>
        /// parses the provided xml into a datatable
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static DataTable GetDataTable(string xml)
        {

            // This root is what DataTable.WriteXml writes for a table outside a DataSet, so output
            // from AsXML(DataTable) for tables from GetDataTable(SqlCommand) passes this check.
            if (!xml.Contains("<DocumentElement>"))
            {
                throw new Exception("Not correct xml format!");
            }
            // Output that already starts with a declaration keeps it; a second one is malformed.
            if (!xml.StartsWith("<?xml"))
            {
                xml = "<?xml version=\"1.0\" standalone=\"yes\"?>" + xml;
            }
            TextReader tr = new StringReader(xml);
            var dataSet = new DataSet();
            dataSet.ReadXml(tr);              //convert to DataTable
            return dataSet.Tables[0];
        }

        /// <summary>
        /// retreives DataTable from database using the sqlcommand 
        /// sqlcommand should have had type.tostring and the connection 
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static DataTable GetDataTable(SqlCommand cmd)
        {
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            string tableName = cmd.CommandText;
            // The table name becomes the JSON root key and the XML row element name. Stored
            // procedures use their own name, and everything else gets "Select_Statement".
            if (cmd.CommandType != CommandType.StoredProcedure) { tableName = "Select_Statement"; }

            DataTable dt = new DataTable(tableName);
            // Fill opens a closed connection itself and closes it again. The Close below also
            // closes a connection the caller opened, so the connection is always closed when this
            // returns.
            da.Fill(dt);
            cmd.Connection.Close();
            return dt;
        }

        /// <summary>
        /// use this function to get single row from Database. It throws if the result is not exactly one row
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static DataRow GetDataRow(SqlCommand cmd)
        {
            var dt = GetDataTable(cmd);
            // Both zero rows and more than one row throw. Callers that accept an empty result
            // should use GetDataTable.
            if (dt.Rows.Count != 1)
            {
                DebugPrintCommandText(cmd);
                throw new Exception("Database return value was not formated in a single row");
            }

            return dt.Rows[0];
        }

        /// <summary>
        /// messes with your memory footprint. don't do this if you read large amounts of data (1GB + ) in the sql commands
        /// opens a new connection, runs the command and returns the result of commandAction
        /// </summary>
        /// <param name="commandAction"></param>
        /// <param name="connString"></param>
        /// <param name="commandText"></param>
        /// <param name="type"></param>
        /// <param name="parms"></param>
        /// <returns></returns>
        public static T ExecuteCommand<T>(Func<SqlCommand, T> commandAction, string connString, string commandText, CommandType type, params SqlParameter[] parms)
        {
            using (var conn = new SqlConnection(connString))
            {
                // The connection is disposed as soon as commandAction returns, so a reader or
                // other lazy result cannot be used afterwards.
                return ExecuteCommand(commandAction, conn, commandText, type, parms);
            }
        }



        /// <summary>
        /// messes with your memory footprint. don't do this if you read large amounts of data (1GB + ) in the sql commands
        /// opens the connection, runs the command and returns the result of commandAction
        /// </summary>
        /// <param name="commandAction"></param>
        /// <param name="conn"></param>
        /// <param name="commandText"></param>
        /// <param name="type"></param>
        /// <param name="parms"></param>
        /// <returns></returns>
        public static T ExecuteCommand<T>(Func<SqlCommand, T> commandAction, SqlConnection conn, string commandText, CommandType type, params SqlParameter[] parms)
        {
            // The CommandType.Text given here is replaced by type on the next line.
            using (var cmd = CreateSqlCommand(conn, commandText, CommandType.Text))
            {
                cmd.CommandType = type;
                // parms must not be null. With no params an empty array is passed and nothing is
                // added.
                cmd.Parameters.AddRange(parms);
                DebugPrintCommandText(cmd);
                // The connection must be closed on entry, because Open throws on a connection that
                // is already open. The command is disposed when commandAction returns, so the
                // action must finish reading its results inside the call. The connection stays
                // open unless the action closes it, as GetDataTable does.
                conn.Open();
                return commandAction(cmd);
            }
        }

        /// <summary>
        /// gets a Data Value and returns it in the format
        /// ColumnName1=Value1&ColumnName2=Value2....
        /// This format is comaptible with httpWebRequest parameters 
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static string GetNameValuePair(SqlCommand cmd)
        {
            DataTable dt = GetDataTable(cmd);
            // An empty result returns this literal text instead of throwing. Only the first row is
            // used when there are several.
            if (dt.Rows.Count == 0) { return "Data not found"; }
            return GetNameValuePair(dt.Rows[0]);
        }

        /// <summary>
        /// gets a Data Value and returns it in the format
        /// ColumnName1=Value1&ColumnName2=Value2....
        /// This format is comaptible with httpWebRequest parameters 
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public static string GetNameValuePair(DataRow dr)
        {
            StringBuilder output = new StringBuilder();

            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (output.Length > 0) { output.Append("&"); }
                // Names and values are URL-encoded, as form parameters are.
                output.Append(System.Web.HttpUtility.UrlEncode(dc.ColumnName));
                output.Append("=");
                string temp = dr[dc].ToString();
                if (IsHtmlOrXML(temp))
                {
                    // A value that looks like HTML or XML is sent as Base64 of its UTF-8 bytes, so
                    // its markup characters never appear in the pair string.
                    output.Append(System.Web.HttpUtility.UrlEncode(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(temp))));
                }
                else
                {
                    // Commas become dots, so "3,14" from a comma-decimal culture becomes "3.14".
                    // This also applies to text values.
                    output.Append(System.Web.HttpUtility.UrlEncode(temp.Replace(",", ".")));
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// checks if the provided string is html or xml
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private static bool IsHtmlOrXML(string p)
        {
            // Case, surrounding whitespace and line breaks are ignored. "<b>x</b>" counts as
            // markup, "a < b" does not.
            p = p.ToLower().Trim();
            p = p.Replace("\n", "");
            p = p.Replace("\r", "");
            if (p.Contains("<html") && p.Contains("</html>")) { return true; }
            if (p.StartsWith("<") && p.EndsWith(">")) { return true; }
            if (p.Contains("<?xml") || p.Contains("<html")) { return true; }
            return false;
        }

        /// <summary>  
        /// Checks the format of the provided email address and returns it, throws if it is invalid
        /// </summary>  
        public static string ValidateEmail(string p)
        {
            string emailRegex = @"^(([^<>()[\]\\.,;:\s@\""]+(\.[^<>()[\]\\.,;:\s@\""]+)*)|(\"".+\""))@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\])|(([a-zA-Z\-0-9]+\.)+[a-zA-Z]{2,}))$";

            Regex re = new Regex(emailRegex);

            // A null input throws ArgumentNullException from IsMatch. A mismatch throws with the
            // rejected value in the message.
            if (!re.IsMatch(p))
            {
                throw new Exception("invalid format of email string: " + p);
            }

            return p;
        }

        public static string ValidatePwdhash(string p)
        {
            // 28 is the length of the Base64 text Utils.Sha1 returns: 20 hash bytes give
            // ceil(20/3)*4 = 28 characters. Null input throws.
            if (p.Length != 28)
            {
                throw new Exception("Pwdhash does not have corrct format");
            }
            return p;
        }

        #region convenient functions
        public static void AddInt(SqlCommand cmd, string name, string value)
        {
            // In all these helpers a null or empty value adds no parameter at all, so the
            // procedure default applies. Whitespace-only input passes this check and then fails to
            // parse, except in AddString, which adds "".
            if (!string.IsNullOrEmpty(value))
            {
                // Int32.Parse uses the current culture, unlike AddDouble and AddDate, which parse
                // with the invariant culture.
                cmd.Parameters.AddWithValue(name, Int32.Parse(value.Trim()));
            }
        }

        public static void AddBool(SqlCommand cmd, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                cmd.Parameters.AddWithValue(name, Boolean.Parse(value.Trim()));
            }
        }

        public static void AddDouble(SqlCommand cmd, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                cmd.Parameters.AddWithValue(name, Double.Parse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public static void AddDate(SqlCommand cmd, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                cmd.Parameters.AddWithValue(name, DateTime.Parse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public static void AddString(SqlCommand cmd, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                cmd.Parameters.AddWithValue(name, value.Trim());
            }
        }


        /// <summary>
        /// Add a GUID to the SQL Command
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void AddGUID(SqlCommand cmd, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                cmd.Parameters.AddWithValue(name, new Guid(value.Trim()));
            }
        }
        #endregion end of convenient functions

        #region Debugging Functions - deprecated since the command is no longer assembled by string.concat but with cmd.Parameters 
        /// <summary>
        /// this function is obsolete since we moved towards SQLCommand Objects
        /// use 4.0.0 version for prior string.concat style commands
        /// calling this function is a compile error
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        [Obsolete("this should never be used directly to run the command / as it's no longer a prepared query and makes it subsceptible to sql injection",true)]
        public static string GetCommandText(SqlCommand cmd)
        {
            return GetCommandTextPrivate(cmd);
        }

        public static void DebugPrintCommandText(SqlCommand cmd)
        {
            System.Diagnostics.Debug.WriteLine(GetCommandTextPrivate(cmd));
        }

        private static string GetCommandTextPrivate(SqlCommand cmd)
        {
            // Parameters are listed by position, without names. A procedure p with "ab", 5 and
            // DBNull gives "exec p 'ab', 5, null".
            string command = "exec " + cmd.CommandText + " ";
            bool first = true;
            foreach (SqlParameter parm in cmd.Parameters)
            {
                if (first) { first = false; } else { command += ", "; }
                if (parm.Value == DBNull.Value || parm.Value == null)
                {
                    command += "null";
                    continue;
                }
                // add single quotes for CharBased Parameters
                if (parm.SqlDbType == SqlDbType.VarChar || parm.SqlDbType == SqlDbType.NVarChar)
                {
                    command += "'" + parm.Value.ToString() + "'";
                    continue;
                }

                command += parm.Value.ToString();
            }
            return command;
        }

        #endregion

        #region extra methods putted in this lib, since they aren't broken
        /// <summary>
        /// this function adds the xml (error from web-development / api) to the ministarter database to
        /// be used for logging the error messages 
        /// </summary>
        public static void SaveError(string xml, string address, string connectionString)
        {
            // Any failure, whether malformed XML, a missing error node, a non-numeric error_id or
            // a database error, is swallowed. The caller never learns whether the report was
            // stored.
            try
            {
                var xmlDoc = new XmlDocument();
                // Without a resolver, DTDs and external entities referenced by the incoming
                // document are not fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xml);

                // The leading // finds report/error anywhere in the document. Only the first match
                // is stored.
                XmlNode rootNode = xmlDoc.SelectSingleNode("//report/error");
                if (rootNode == null)
                {
                    throw new Exception("wrong format");
                }

                using (var conn = new SqlConnection(connectionString))
                {
                    using (var cmd = CreateSqlCommand(conn, "INSERT INTO Errors_t (Timestamp, ErrorID, ErrorDesc, provider, applist, IP, OS, OSver, plugin_ver, browser, Stacktrace) VALUES (@timestamp, @error_id, @error_desc, @provider, @applist, @ip, @os, @osver, @plugin_ver, @browser, @stacktrace)", CommandType.Text))
                    {
                        conn.Open();
                        cmd.CommandType = CommandType.Text;
                        // Every column starts with a default, so child nodes missing from the
                        // report are stored as "" or 0. The time is the server's local time.
                        cmd.Parameters.Add("@timestamp", SqlDbType.DateTime).Value = System.DateTime.Now;
                        cmd.Parameters.Add("@error_id", SqlDbType.Int).Value = 0;
                        cmd.Parameters.Add("@error_desc", SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@provider", SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@applist", SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@ip", SqlDbType.VarChar).Value = address;
                        cmd.Parameters.Add("@os", SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@osver", SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@plugin_ver", SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@browser", SqlDbType.VarChar).Value = "";
                        cmd.Parameters.Add("@stacktrace", SqlDbType.VarChar).Value = "";

                        // Loop through the child nodes of the error node
                        foreach (XmlNode node in rootNode)
                        {
                            switch (node.Name.ToLower())
                            {
                                // A timestamp sent by the client is ignored in favour of the
                                // server time set above. Unknown child names are ignored, and a
                                // repeated child overwrites the earlier one.
                                case "timestamp": continue;
                                case "os": cmd.Parameters["@os"].Value = node.InnerText; break;
                                case "osversion": cmd.Parameters["@osver"].Value = node.InnerText; break;
                                case "plugin_ver": cmd.Parameters["@plugin_ver"].Value = node.InnerText; break;
                                case "useragent": cmd.Parameters["@browser"].Value = node.InnerText; break;
                                // A non-numeric error_id throws FormatException, and the whole
                                // report is dropped.
                                case "error_id": cmd.Parameters["@error_id"].Value = Convert.ToInt32(node.InnerText); break;
                                case "error_desc": cmd.Parameters["@error_desc"].Value = node.InnerText; break;
                                case "provider": cmd.Parameters["@provider"].Value = node.InnerText; break;
                                case "applist": cmd.Parameters["@applist"].Value = node.InnerText; break;
                                case "stacktrace": cmd.Parameters["@stacktrace"].Value = node.InnerText; break;
                            }
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception) { return; }
        }


        #endregion
    }
}
