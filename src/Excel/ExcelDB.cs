using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using SoltaDor.Common;

namespace SoltaDor.Excel
{
    /// <summary>
    /// Help class to read and write to and from Excel-file.
    /// 
	/// Datatable structure is maintained, namely:
    /// DataColumns.datatype = Type assigned to the column when opening the worksheet.
    /// DataColumns.Caption = range column name = if header is false this contains A, B, C...
    /// for existing columns or a range (eg. A-Z) for non-existing columns assigned in .Columns.Add .
    /// These caption-names can be neccesary if the value has to be changed in a Excel-sheet.
    /// 
    /// If we, in code, want to add new columns in a table with Header set to false like
    /// this
    /// dt.Columns.Add("newcol");
    /// and save the datatable, the value of the column caption becomes "A-ZZ5".
    /// 
    /// <h3>Only works on Excel 97 - 2003 format (.xls)</h3>
    /// 
    /// Class can only work with the 'Source-datatype' specified in the excel source,
    /// even if we try to cast another datatype before writing.
    /// Workaround before saving data is to cast to correct datatype, then
    /// reassigning datatype as below:
    /// 
    /// int i = 
    ///     Convert.ToInt32(dt.Rows[2]["Budgetårutgift"], 
    ///       CultureInfo.InvariantCulture);
    ///           
    /// dt.Rows[2]["Budgetårutgift"] = Convert.ChangeType(i, typeof(String), 
    ///			CultureInfo.InvariantCulture);    
    /// excelDB.Update(dt);
    /// dt.AcceptChanges();
    /// </summary>
    public class ExcelDB : IDisposable
    {
        private readonly Collection<string> sheets = new Collection<string>();
        private readonly string excelFilename;
        private bool mixedDataValue;
        private bool headerValue;
        private bool keepConnectionOpen;
        private OleDbConnection oleConn;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExcelDB"/> class.
        /// </summary>
        /// <param name="fileName">Name and path of excelfile.</param>
        /// <param name="header">A bool indicating if the first row is header or not.</param>
        public ExcelDB(string fileName, bool header)
        {
            headerValue = header;
            excelFilename = fileName;
            FindExcelsheetnames();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExcelDB"/> class.
        /// </summary>
        /// <param name="fileName">Name and path of excelfile.</param>
        /// <param name="header">A bool indicating if the first row is header or not.</param>
        /// <param name="mixedData">
        /// A bool indicating whether to treat corrupt data and types as it is,
        /// or convert all to be of the first typed found
        /// </param>
        /// <param name="keepOpen">
        /// A bool indicating if the connection toward the excelfile should be kept open.
        /// </param>
        public ExcelDB(string fileName, bool header, bool mixedData, bool keepOpen)
        {
            headerValue = header;
            mixedDataValue = mixedData;
            // All options must be set before FindExcelsheetnames. Opening reads Header and
            // MixedData into the connection string, and CloseOrKeep reads keepConnectionOpen. With
            // the two-argument constructor the connection is closed again once the sheets are
            // read.
            keepConnectionOpen = keepOpen;
            excelFilename = fileName;
            FindExcelsheetnames();
        }

        /// <summary>
        /// Gets a value indicating whether this instance is MixedData.
        /// </summary>
        /// <value><c>true</c> if MixedData; otherwise, <c>false</c>.</value>
        public bool MixedData
        {
            get { return mixedDataValue; }
        }

        /// <summary>
        /// Gets or sets a value indicating if first row is header or not.
        /// </summary>
        /// <value><c>true</c> if header; otherwise, <c>false</c>.</value>
        public bool Header
        {
            get
            {
                return headerValue;
            }

            set
            {
                headerValue = value;
                // HDR is fixed in the connection string, so the connection is dropped and the next
                // call reopens with the new value. Sheets is not re-read.
                Close();
            }
        }

        /// <summary>
        /// Gets the existing sheetnames in the opened excelfile.
        /// </summary>
        /// <value>The sheets.</value>
        public IEnumerable<string> Sheets
        {
            get { return sheets; }
        }

        /// <summary>
        /// Gets the name and path of excelfile.
        /// </summary>
        /// <value>The name of the excel file.</value>
        public string ExcelFileName
        {
            get { return excelFilename; }
        }

        /// <summary>
        /// Gets or sets a value indicating if the connection should be kept open
        /// across operations or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if connection should be kept open; otherwise, <c>false</c>.
        /// </value>
        public bool KeepConnectionOpen
        {
            get { return keepConnectionOpen; }
            // Turning this off does not close an open connection; it closes at the end of the next
            // operation.
            set { keepConnectionOpen = value; }
        }

        private string ExcelConnection
        {
            get
            {
                // Rebuilt on each Open so the current Header value applies. "Excel 8.0" selects
                // the 97–2003 format.
                return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source="
                    + excelFilename + ";" + "Extended Properties=\"Excel 8.0;"
                    + ExcelConnectionOptions() + "\"";
            }
        }

        /// <summary>
        /// Disposes the object.
        /// If connection has not been closed, this is done here.
        /// </summary>
        public void Dispose()
        {
            // Releases the connection even when KeepConnectionOpen left it open.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Determines whether the excelbook has the given sheetname <c>name</c>
        /// </summary>
        /// <param name="name">Sheetname to look for.</param>
        /// <returns>
        ///     <c>true</c> if the excelbook has the given sheetname;
        ///     otherwise, <c>false</c>.
        /// </returns>
        public bool HasSheet(string name)
        {
            // The comparison is exact and case-sensitive, against names stored without '$' or a
            // leading quote.
            return sheets.Any(n => n == name);
        }

        /// <summary>
        /// Gets a single value from the given cell in the given sheet.
        /// </summary>
        /// <param name="sheetname">The sheetname.</param>
        /// <param name="cellname">The cellname.</param>
        /// <returns>The retrieved value of the cell.</returns>
        public object GetValue(string sheetname, string cellname)
        {
            cellname = GetSingleCellRange(cellname);
            return WithoutHeader(() =>
            {
                EnsureOpen();
                OleDbCommand cmd = CreateSelectCommand(sheetname, cellname);
                // Returns the first column of the first row, or null when no row comes back.
                object retValue = cmd.ExecuteScalar();
                CloseOrKeep();
                return retValue;
            });
        }

        /// <summary>
        /// Sets a single value in the given cell in the given sheet.
        /// </summary>
        /// <param name="sheetname">The sheetname.</param>
        /// <param name="cellname">The cellname.</param>
        /// <param name="value">The value to set in the specified cell.</param>
        public void SetValue(string sheetname, string cellname, object value)
        {
            WithoutHeader(() =>
            {
                EnsureOpen();
                cellname = GetSingleCellRange(cellname);
                OleDbCommand cmd =
                    GetSheetQuerySingleValueUpdate(sheetname, cellname, value);
                int rows = cmd.ExecuteNonQuery();
                CloseOrKeep();
                return rows;
            });
        }

        /// <summary>
        /// Gets a datatable for the given sheet.
        /// </summary>
        /// <param name="sheetname">The sheetname.</param>
        /// <returns>A datatable with the information on the given sheet.</returns>
        public DataTable GetTable(string sheetname)
        {
            return GetTable(sheetname, Enumerable.Empty<int>(), string.Empty);
        }

        /// <summary>
        /// Gets the table.
        /// </summary>
        /// <param name="sheetname">The sheetname.</param>
        /// <param name="primaryKeyColumn">The column to set as primary key.</param>
        /// <returns>A datatable with the information on the given sheet.</returns>
        public DataTable GetTable(string sheetname, int primaryKeyColumn)
        {
            var primaryKeys = new List<int>() { primaryKeyColumn };
            return GetTable(sheetname, primaryKeys, string.Empty);
        }

        /// <summary>
        /// Gets the table.
        /// </summary>
        /// <param name="sheetname">The sheetname.</param>
        /// <param name="primaryKeyColumn">The column to set as primary key.</param>
        /// <param name="range">
        /// A string containing the range for reading.
        /// Empty range defaults to [A1 : last col & last row].
        /// </param>
        /// <returns>A datatable with the information on the given sheet.</returns>
        public DataTable GetTable(string sheetname, int primaryKeyColumn, string range)
        {
            var primaryKeys = new List<int>() { primaryKeyColumn };
            return GetTable(sheetname, primaryKeys, range);
        }

        /// <summary>
        /// Gets the table with columns in <c>primaryKeyColumns</c> as primarykey.
        /// </summary>
        /// <param name="sheetname">The sheetname.</param>
        /// <param name="primaryKeyColumns">
        /// A collection of column numbers that will together form the PrimaryKey.
        /// Primarykey can be <c>null</c> or empty.
        /// </param>
        /// <param name="range">
        /// A string containing the range for reading.
        /// Empty range defaults to [A1 : last col & last row].
        /// </param>
        /// <returns>A datatable with the information on the given sheet containing
        /// the primarykey.</returns>
        public DataTable GetTable(
            string sheetname,
            IEnumerable<int> primaryKeyColumns,
            string range)
        {
            EnsureOpen();
            // The table name encodes sheet and range so Update can rebuild the target from it.
            var dt = new DataTable(CreateTableName(sheetname, range));

            // for dt to work as source for dtpicker
            dt.Locale = CultureInfo.InvariantCulture;
            using (var oleAd = new OleDbDataAdapter())
            {
                oleAd.SelectCommand = CreateSelectCommand(sheetname, range);

                // FillSchema runs first so column types and key info come from the source before
                // Fill adds rows.
                oleAd.FillSchema(dt, SchemaType.Source);
                oleAd.Fill(dt);
                AddNamesToTableColumns(dt, range);
                // SetPrimaryKey may return a new table after retyping the key column, so the
                // result must be reassigned. Captions set above survive because Clone copies them.
                dt = SetPrimaryKey(dt, primaryKeyColumns);

                // arbiträr invalidexception kastas vid DeleteCommand.GetCurrentTable.
                // bugfix... nu kastas vid addrow in añ exc.: System.Data.ConstraintException: Failed to enable constraints. Violation on unmanaged constraint 'primary key constraint': Key column(s) '(A)' are not unique.
                dt.DefaultView.AllowDelete = false;
            }

            CloseOrKeep();

            return dt;
        }

        /// <summary>
        /// Updates a datatable to the underlaying excelfile.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <returns>The number of rows that where successfully update.
        /// <c>0</c> = View the Stack trace for the row-problem in dt.RowError</returns>
        public int Update(DataTable dt)
        {
            // GetChanges returns null when nothing changed, so no connection is opened then. Only
            // this copy is written; dt keeps its row states until the caller accepts them.
            DataTable changes = dt.GetChanges();
            if (changes == null)
            {
                return 0;
            }

            // The adapter's commands capture oleConn when they are built, so the connection must
            // be opened before GetDataAdapter runs. Otherwise they would bind to null.
            EnsureOpen();
            OleDbDataAdapter adapt = GetDataAdapter(changes);
            // The count is the number of rows the adapter reports as affected.
            var rows = adapt.Update(changes);
            CloseOrKeep();

            return rows;
        }

        /// <summary>
        /// Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (disposing)
            {
                // Dispose managed resources.
                if (oleConn != null)
                {
                    oleConn.Dispose();
                    oleConn = null;
                }
            }
        }

        #region DbStuff

        /// <summary>
        /// In dt, primary keys will become primarykeys
        /// as given in 'primaryKeyColumns'
        /// Also all rows with primarykey = DBnull are deleted.
        /// For more than one primarykey IsAutoIncrement is not set to true
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <param name="primaryKeyColumns">The primary key columns.</param>
        /// <returns>A DataTable <c>dt</c> with Primarykey set.</returns>
        private static DataTable SetPrimaryKey(
            DataTable dt,
            IEnumerable<int> primaryKeyColumns)
        {
            // Null or empty leaves the table without a key and keeps all rows.
            if (primaryKeyColumns != null && primaryKeyColumns.Count() > 0)
            {
                DeleteRowsWithoutPrimaryKey(dt, primaryKeyColumns);

                // Only a single key column is retyped and made auto-incrementing. Compound keys
                // keep their source types.
                if (primaryKeyColumns.Count() == 1)
                {
                    dt = ConvertPrimaryKeyColumnToInt64(
                        dt,
                        primaryKeyColumns.First());
                }

                int j = 0;
                var dcs = new DataColumn[primaryKeyColumns.Count()];
                foreach (int i in primaryKeyColumns)
                {
                    // Key columns keep the order given. An index past the last column throws.
                    dcs[j++] = dt.Columns[i];
                }

                dt.PrimaryKey = dcs;
            }

            return dt;
        }

        /// <summary>
        /// In <c>dt</c>, delete all rows with <c>primaryKeyColumns</c> set to DBnull.
        /// </summary>
        /// <param name="dt">The original datatable.</param>
        /// <param name="primaryKeyColumns">The primary key columns.</param>
        private static void DeleteRowsWithoutPrimaryKey(
            DataTable dt,
            IEnumerable<int> primaryKeyColumns)
        {
            // In Excel files from for example our rsqldnn2.xlsx files we have
            // so-far-undefined-rows.
            // Those will be deleted here if the primaryKeys are defined.
            foreach (DataRow dr in dt.Rows)
            {
                foreach (int i in primaryKeyColumns)
                {
                    if (dr[i] == DBNull.Value)
                    {
                        dr.Delete();
                        // A deleted row can no longer be read, so checking stops after the first
                        // null key column.
                        break;
                    }
                }
            }

            // Delete only marks rows loaded by Fill, so the enumeration above stays valid.
            // Accepting here then removes them for good, so a later Update never sends them as
            // deletions.
            dt.AcceptChanges();
        }

        /// <summary>
        /// Converts the primary key column to int64.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <param name="primaryKeyColumn">The primary key column.</param>
        /// <returns>A datatable with autoincrement primarykey.</returns>
        private static DataTable ConvertPrimaryKeyColumnToInt64(
            DataTable dt,
            int primaryKeyColumn)
        {
            // If contents in column is not numeric we can not
            // convert to int64 = all rows are numeric
            if (!IsAllValuesInColumnPositiveInteger(dt, primaryKeyColumn))
            {
                // Non-integer keys stay in their source type without auto-increment but still form
                // the key.
                return dt;
            }

            // DataType cannot be changed on a column that already holds data. So the structure is
            // cloned empty, the key column is retyped, and the rows are imported, which converts
            // each key value to Int64 and keeps the row state.
            if (
                !dt.Columns[primaryKeyColumn].DataType.Equals(
                    Type.GetType("System.Int64")))
            {
                // We make copy of the columnstructure
                DataTable tmpDt = dt.Clone();

                // Then we change the type of the primary key-column...
                tmpDt.Columns[primaryKeyColumn].DataType =
                    Type.GetType("System.Int64");

                // ...and insert the rows one by one
                foreach (DataRow dr in dt.Rows)
                {
                    tmpDt.ImportRow(dr);
                }

                // Return the converted datatable
                dt = tmpDt;
            }

            // Rows added through the table get key values in steps of 1, from the largest loaded
            // key plus 1, or from 0 in an empty table.
            long seed = 0;
            foreach (DataRow dr in dt.Rows)
            {
                seed = Math.Max(seed, (long)dr[primaryKeyColumn] + 1);
            }

            dt.Columns[primaryKeyColumn].AutoIncrement = true;
            dt.Columns[primaryKeyColumn].AutoIncrementSeed = seed;
            dt.Columns[primaryKeyColumn].AutoIncrementStep = 1;

            return dt;
        }

        /// <summary>
        /// Determines whether all values of the given column are positive integers.
        /// </summary>
        /// <param name="dt">The datatable with the given column.</param>
        /// <param name="i">The column to determine target column.</param>
        /// <returns>
        /// <c>true</c> if column <c>i</c> is only positive integers;
        /// otherwise, <c>false</c>.
        /// </returns>
        private static bool IsAllValuesInColumnPositiveInteger(DataTable dt, int i)
        {
            int result;
            foreach (DataRow dr in dt.Rows)
            {
                // DBNull gives "", which fails, as do zero, negatives, decimals and values beyond
                // Int32. For example, "3000000000" makes the column keep its type even though it
                // would fit Int64. An empty table passes.
                if (int.TryParse(dr[i].ToString(), out result))
                {
                    if (result <= 0)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
        #endregion // DbStuff

        #region helpers
        /// <summary>
        /// Sets the input cell as the start of the range,
        /// and the input cell as the end of the range.
        /// example C5 -> C5:C5
        /// </summary>
        /// <param name="strCell">The range to convert.</param>
        /// <returns>
        /// The converted string.
        /// Example C5 -> C5:C5
        /// </returns>
        private static string GetSingleCellRange(string strCell)
        {
            return strCell + ":" + strCell;
        }

        /// <summary>
        /// Runs a command on a single cell, which has no header row: with Header set, the command
        /// runs with HDR=No, where the cell's column is F1. Changing Header drops the connection,
        /// so the command's EnsureOpen uses the new value. Header is set back afterwards.
        /// </summary>
        /// <param name="command">The command on the cell.</param>
        /// <returns>The result of <c>command</c>.</returns>
        private T WithoutHeader<T>(Func<T> command)
        {
            bool header = Header;
            if (header)
            {
                Header = false;
            }

            try
            {
                return command();
            }
            finally
            {
                if (header)
                {
                    Header = true;
                }
            }
        }

        /// <summary>
        /// Creates the name of the table.
        /// </summary>
        /// <param name="sheetname">The sheetname.</param>
        /// <param name="range">The range.</param>
        /// <returns>
        /// The name of the table.
        /// </returns>
        private static string CreateTableName(string sheetname, string range)
        {
            string strTableName = sheetname;
            // range must not be null, because Trim is called on it. A whitespace-only range counts
            // as no range.
            if (!string.IsNullOrEmpty(range.Trim()))
            {
                strTableName = strTableName + "$" + range;
            }

            return strTableName;
        }

        /// <summary>
        /// Appends the with comma.
        /// </summary>
        /// <param name="strSource">The string source.</param>
        /// <param name="strAdd">The string add.</param>
        /// <returns>A string with <c>strSource</c> appended with <c>strAdd</c>.</returns>
        private static string AppendWithComma(string strSource, string strAdd)
        {
            if (!string.IsNullOrEmpty(strSource.Trim()))
            {
                strSource = strSource + ", ";
            }

            return strSource + strAdd;
        }

        /// <summary>
        /// Appends with AND.
        /// </summary>
        /// <param name="strSource">The string source.</param>
        /// <param name="strAdd">The string add.</param>
        /// <returns>A string with <c>strSource</c> appended with " and " +
        /// <c>strAdd</c>.</returns>
        private static string AppendWithAnd(string strSource, string strAdd)
        {
            if (!string.IsNullOrEmpty(strSource.Trim()))
            {
                strSource = strSource + " and ";
            }

            return strSource + strAdd;
        }

        /// <summary>
        /// Checks the illegal column names in the given datatable.
        /// </summary>
        /// <param name="dt">The datatable.</param>
        private static void CheckIlligalColumnNames(DataTable dt)
        {
            foreach (DataColumn dcol in dt.Columns)
            {
                if (string.IsNullOrEmpty(dcol.ColumnName.Trim()))
                {
                    throw new Exception("Column name must not be empty.");
                }
                else if (dcol.ColumnName.Contains("."))
                {
                    throw new Exception(
                        "Column name cannot contain . (" + dcol.ColumnName + ")");
                }
            }
        }

        /// <summary>
        /// Gets the name of the table.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <returns>Name of the table.</returns>
        private static string GetTableName(DataTable dt)
        {
            // Mirrors CreateTableName: "Sheet1$A1:C10" becomes "[Sheet1$A1:C10]" and "Sheet1"
            // becomes "[Sheet1$]".
            if (dt.TableName.Contains("$"))
            {
                return "[" + dt.TableName + "]";
            }
            else
            {
                return "[" + dt.TableName + "$]";
            }
        }

        /// <summary>
        /// Delivers all table names in this Excel file
        /// </summary>
        private void FindExcelsheetnames()
        {
            try
            {
                // Open a connection to the workbook.
                EnsureOpen();

                DataTable schemaTable = oleConn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Tables,
                    null);

                foreach (DataRow dr in schemaTable.Rows)
                {
                    // Read sheetname
                    string str = dr["Table_Name"].ToString().Split('$')[0];

                    // Remove '
                    if (str[0] == '\'')
                    {
                        str = str.Substring(1);
                    }

                    if (!sheets.Contains(str))
                    {
                        sheets.Add(str);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file reported by Open, surfaces as this
                // exception with the original as inner exception.
                throw new Exception(
                    "Cannot get sheetnames from Excel\r\n" + "(" + ex.Message + ")",
                    ex);
            }

            CloseOrKeep();
        }

        /// <summary>
        /// Creates Excel Column name of columns if Excelheader
        /// is determined to false
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <param name="range">The range of the supplied sheet.</param>
        private void AddNamesToTableColumns(DataTable dt, string range)
        {
            if (!Header)
            {
                if (string.IsNullOrEmpty(range.Trim()))
                {
                    // Without a range the full loaded area is assumed. For example, 3 columns and
                    // 10 rows give "A1:" plus the name of column 3 plus "10". Only its start
                    // column is used below.
                    range =
                        "A1:" + RangeHandler.ColName(dt.Columns.Count) +
                        dt.Rows.Count.ToString(CultureInfo.InvariantCulture);
                }

                if (range.IndexOf(":", StringComparison.Ordinal) > 0)
                {
                    string cellname =
                        RangeHandler.RangeToStartColumn(range);
                    int startcol = RangeHandler.ColNumber(cellname);
                    for (int n = 0; n < dt.Columns.Count; n++)
                    {
                        // Captions follow the sheet columns from the range's start column on, so
                        // they can address cells when there is no header row.
                        dt.Columns[n].Caption = RangeHandler.ColName(startcol + n);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the select command based on the given datatable.
        /// </summary>
        /// <param name="dataTableName">
        /// The datatable from which to create the select command.
        /// </param>
        /// <returns>
        /// The created select command.
        /// </returns>
        private OleDbCommand CreateSelectCommand(string dataTableName)
        {
            string sheetname = dataTableName;
            string range = string.Empty;
            // Splits the name built by CreateTableName back into its parts, e.g. "Sheet1$A1:C10"
            // gives sheet "Sheet1" and range "A1:C10". A plain "Sheet1" reads the whole sheet.
            if (dataTableName.Contains("$"))
            {
                sheetname = dataTableName.Split('$')[0];
                range = dataTableName.Split('$')[1];
            }

            return CreateSelectCommand(sheetname, range);
        }

        /// <summary>
        /// Creates the select command based on the given sheetname and range.
        /// </summary>
        /// <param name="sheetname">The sheetname to create the select command on.</param>
        /// <param name="range">The range to use.</param>
        /// <returns>The created select command.</returns>
        private OleDbCommand CreateSelectCommand(string sheetname, string range)
        {
            string sql = "SELECT * FROM [" + sheetname + "$";
            // range must not be null here either. "Data" with "B2:D20" gives "SELECT * FROM
            // [Data$B2:D20]"; with an empty range it gives "SELECT * FROM [Data$]".
            if (!string.IsNullOrEmpty(range.Trim()))
            {
                sql += range;
            }

            sql += "]";
            return new OleDbCommand(sql, oleConn);
        }

        /// <summary>
        /// Gets the data adapter for the given datatable.
        /// </summary>
        /// <param name="dt">
        /// The datatable to create data adapter from.
        /// </param>
        /// <returns>The created data adapter.</returns>
        private OleDbDataAdapter GetDataAdapter(DataTable dt)
        {
            string updateString = string.Empty;
            string insertSql = string.Empty;
            string insertString = string.Empty;
            string selectString = string.Empty;
            CheckIlligalColumnNames(dt);

            // Create DataAdapter based on DataTable
            OleDbDataAdapter da = new OleDbDataAdapter(CreateSelectCommand(dt.TableName));

            // Set primaryKeys for update/insert/delete procedures.
            foreach (DataColumn dc in dt.PrimaryKey)
            {
                // Part of Where-clause "Where [col1]=? And [col2]=?..."
                selectString = AppendWithAnd(selectString, "[" + dc.ColumnName + "]=?");
            }

            // Loop all columns and create insert and update columns
            foreach (DataColumn dc in dt.Columns)
            {
                // For columns A and B this gives the insert list "[A], [B]" and placeholders "?,
                // ?". Every column is inserted, keys included.
                insertString = AppendWithComma(insertString, "[" + dc.ColumnName + "]");
                insertSql = AppendWithComma(insertSql, "?");
                // For columns A and B this builds "[A]=?, [B]=?", since "=?" is appended after
                // each comma join.
                updateString =
                    AppendWithComma(updateString, "[" + dc.ColumnName + "]") + "=?";
            }

            // With key column ID this yields " Where [ID]=?". Key names are bracketed, as in the
            // SET and INSERT lists.
            selectString = " Where " + selectString;

            // http://www.java2s.com/Code/VB/ADO-Database/InsertintoanExcelworksheet.htm
            // No other way than inserting all new columns
            insertSql = "INSERT INTO " + GetTableName(dt) + "(" + insertString +
                ") Values (" + insertSql + ")";

            // Update Sql Syntax = Update NameOfDataTable
            // Set ColumnName = @Col1…, Col2… = @Col2… Where PrimaryKeyColumnName= @Value
            updateString = "Update " + GetTableName(dt) + " Set " + updateString +
                selectString;
            da.InsertCommand = new OleDbCommand(insertSql, oleConn);
            da.UpdateCommand = new OleDbCommand(updateString, oleConn);

            OleDbParameter param = null;
            OleDbParameter wparam = null;
            foreach (DataColumn dc in dt.Columns)
            {
                // The second argument is only an initial value. During DataAdapter.Update each
                // parameter is filled from the row column named in SourceColumn.
                param = new OleDbParameter("?", dc.DataType.ToString());
                wparam = new OleDbParameter("?", dc.DataType.ToString());
                param.SourceColumn = dc.ColumnName;
                wparam.SourceColumn = dc.ColumnName;

                da.InsertCommand.Parameters.Add(param);
                da.UpdateCommand.Parameters.Add(wparam);

                param = null;
                wparam = null;
            }

            // Update parameters are positional, so the key parameters must be added after all SET
            // parameters to line up with the "?" marks of the WHERE clause, which is appended
            // last. Reordering either loop, or the columns, breaks this mapping.
            foreach (DataColumn dc in dt.PrimaryKey)
            {
                wparam = new OleDbParameter("?", dc.DataType.ToString());
                wparam.SourceColumn = dc.ColumnName;
                // The WHERE values come from the row's original version, so a row whose key was
                // edited is still found by its old key in the sheet.
                wparam.SourceVersion = DataRowVersion.Original;
                da.UpdateCommand.Parameters.Add(wparam);
            }

            return da;
        }

        /// <summary>
        /// Gets the update command for the sheetname, cellname supplied.
        /// </summary>
        /// <param name="sheetname">The sheetname to get the update command for.</param>
        /// <param name="range">The range to update.</param>
        /// <param name="value">The value to set on the given cells.</param>
        /// <returns>The update command.</returns>
        private OleDbCommand GetSheetQuerySingleValueUpdate(
            string sheetname,
            string range,
            object value)
        {
            // http://support.microsoft.com/?scid=kb%3Ben-us%3B316934&x=9&y=14
            OleDbCommand cmd = new OleDbCommand(
                "Update [" + sheetname + "$" + range + "] set F1=?",
                oleConn);

            // The OLE DB type is inferred from the runtime type of value.
            cmd.Parameters.AddWithValue("?", value);

            return cmd;
        }
        #endregion // helpers

        /// <summary>
        /// Return Excelconnectuionoptions selected at the
        /// creation of this instance.
        /// </summary>
        /// <returns>Excelconnections options in a string.</returns>
        private string ExcelConnectionOptions()
        {
            string strConnectionOptions = string.Empty;

            // If false, all cols returned as strings regardless of type,
            // if error all becomes null
            if (MixedData)
            {
                // Only added when MixedData is true; otherwise the provider default applies.
                strConnectionOptions += "Imex=2;";
            }

            // Haeder or not
            if (Header)
            {
                strConnectionOptions = strConnectionOptions + "HDR=Yes;";
            }
            else
            {
                strConnectionOptions = strConnectionOptions + "HDR=No;";
            }

            return strConnectionOptions;
        }

        #region Connection

        /// <summary>
        /// Opens connection to data source.
        /// </summary>
        private void Open()
        {
            // If the oledbconnection is open, close
            if (oleConn != null)
            {
                if (oleConn.State == ConnectionState.Open)
                {
                    oleConn.Close();
                }

                oleConn = null;
            }

            // Checked first so a missing file raises FileNotFoundException instead of a provider
            // error.
            if (!File.Exists(excelFilename))
            {
                throw new FileNotFoundException(
                    "Excel file " + excelFilename + "could not be found.");
            }

            oleConn = new OleDbConnection(ExcelConnection);
            oleConn.Open();
        }

        /// <summary>
        /// Closes connection to data source.
        /// </summary>
        private void Close()
        {
            if (oleConn != null)
            {
                if (oleConn.State != ConnectionState.Closed)
                {
                    oleConn.Close();
                }

                // Nulling the field lets EnsureOpen reopen on the next call.
                oleConn.Dispose();
                oleConn = null;
            }
        }

        /// <summary>
        /// Ensures the specified connection is open.
        /// </summary>
        private void EnsureOpen()
        {
            // Only a null field triggers opening; the state of an existing connection is not
            // checked.
            if (oleConn == null)
            {
                Open();
            }
        }

        /// <summary>
        /// Closes the specified connection if KeepConnectionOpen is false.
        /// </summary>
        private void CloseOrKeep()
        {
            if (!KeepConnectionOpen)
            {
                Close();
            }
        }
        #endregion // Connection
    }
}
