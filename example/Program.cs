using System;
using System.Data;
using System.Data.SqlClient;
using SoltaDor;

namespace Example
{
    /// <summary>
    /// Prints the result of a SQL text or a stored procedure as json, csv, xml or html.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe CONNECTION-STRING SQL-OR-PROCEDURE [json|csv|xml|html]");
                return 2;
            }
            string format = args.Length > 2 ? args[2] : "json";
            // A single word is taken as the name of a stored procedure.
            CommandType type = args[1].Trim().Contains(" ") ? CommandType.Text : CommandType.StoredProcedure;
            // The template is the separator for csv and the page around the table for html.
            string template = format == "html" ? "<table>\n%table_markup%</table>" : ";";
            using (var conn = new SqlConnection(args[0]))
            {
                Console.WriteLine(DBHelper.AsString(DBHelper.CreateSqlCommand(conn, args[1], type), format, template));
            }
            return 0;
        }
    }
}
