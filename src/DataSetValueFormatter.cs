using System;
using System.Globalization;

namespace ODX.Core
{
    /// <summary>
    /// Writes a value as the literal that DataTable.Select reads back as that value, in the
    /// invariant culture.
    /// </summary>
    internal static class DataSetValueFormatter
    {
        internal static string FormatValue(object value)
        {
            if (value == null || value is DBNull)
                return "NULL";
            if (value is string || value is Guid)
                return "'" + value.ToString().Replace("'", "''") + "'";
            if (value is DateTime)
                return "#" + ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) + "#";
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is Enum)
                return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
