/*
 * Converts zero-based column indices to and from spreadsheet column letters, and splits ranges
 * such as "A1:C5" into start and end columns and rows. Each parser takes the letters before a
 * reference's first digit as its column and the digits after them as its row, and reads end parts
 * after the colon.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SoltaDor.Common
{
    public static class RangeHandler
    {
        public static string ColName(int column)
        {
            // Indices 0 to 25 map straight to A to Z; above that the quotient picks a first letter
            // offset by one, so 26 gives "AA", 51 gives "AZ" and 52 gives "BA".
            if (column < 26)
                return System.Convert.ToString(System.Convert.ToChar(System.Convert.ToByte('A') + column), CultureInfo.InvariantCulture);
            var col1 = column / 26;
            var col2 = column % 26;
            return System.Convert.ToString(System.Convert.ToChar(System.Convert.ToByte('A') - 1 + col1), CultureInfo.InvariantCulture) + System.Convert.ToString(System.Convert.ToChar(System.Convert.ToByte('A') + col2), CultureInfo.InvariantCulture);
        }

        public static int ColNumber(string column)
        {
            column = column.ToUpper(CultureInfo.InvariantCulture);
            int count = 0;
            for (int i = column.Length - 1; i >= 0; i--)
            {
                // The last letter counts from zero and earlier letters from one, matching ColName:
                // "AA" gives 0 + 1 * 26 = 26.
                var curr = i == column.Length - 1 ? System.Convert.ToInt16(System.Convert.ToByte(column[i]) - 65) : System.Convert.ToInt16(System.Convert.ToByte(column[i]) - 64);
                count += curr * System.Convert.ToInt16(System.Math.Pow(26, column.Length - i - 1));
            }
            return count;
        }

        public static bool IsNumeric(string value)
        {
            var pattern = new Regex(@"^-{0,1}\d+$");
            return pattern.IsMatch(value) && !string.IsNullOrEmpty(value.Trim());
        }

        public static IEnumerable<string> RangeToColumns(string range)
        {
            Collection<string> result = new Collection<string>();
            // Steps through single characters, so only the first letter of each bound is used;
            // "A1:C5" yields A, B and C.
            for (char cur = RangeToStartColumn(range)[0]; cur <= RangeToLastColumn(range)[0]; cur++)
                result.Add(cur.ToString());

            return result;
        }

        public static string RangeToLastColumn(string range)
        {
            // Without a colon IndexOf gives -1, so the whole string is read as the end reference.
            range = range.Substring(range.IndexOf(":", System.StringComparison.Ordinal) + 1);
            int index = 1;
            // The scan starts at index 1, assuming the reference begins with a letter; "BC12"
            // stops at 2 and returns "BC".
            for (; !char.IsNumber(range[index]); index++)
            {}

            return range.Substring(0, index);
        }

        public static int RangeToLastRow(string range)
        {
            range = range.Substring(range.IndexOf(":", System.StringComparison.Ordinal) + 1);
            int index = 1;
            for (; !char.IsNumber(range[index]); index++)
            { }

            return int.Parse(range.Substring(index), CultureInfo.InvariantCulture);
        }

        public static IEnumerable<string> RangeToRows(string range)
        {
            Collection<string> result = new Collection<string>();
            // Inclusive at both ends, so "A1:C3" yields "1", "2", "3"; empty when the start row
            // exceeds the last.
            for (int cur = RangeToStartRow(range); cur <= RangeToLastRow(range); cur++)
                result.Add(cur.ToString(CultureInfo.InvariantCulture));

            return result;
        }

        public static string RangeToStartColumn(string range)
        {
            int index = 1;
            for (; !char.IsNumber(range[index]); index++)
            { }

            return range.Substring(0, index);
        }

        public static int RangeToStartRow(string range)
        {
            // Needs a colon: without one IndexOf returns -1 and Substring throws.
            range = range.Substring(0, range.IndexOf(":", System.StringComparison.Ordinal));
            int index = 1;
            for (; !char.IsNumber(range[index]); index++)
            { }

            return int.Parse(range.Substring(index), CultureInfo.InvariantCulture);
        }
    }
}
