/*
 * Converts data into shapes the JSON layer handles: a DataTable becomes a list of
 * column-name-to-value dictionaries, one per row in row order, with DBNull turned into null, and a
 * JToken becomes a typed object.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace ICON.Utilities
{
    public static class Convert
    {
        public static T ToObject<T>(object value)
        {
            // The value must already be a JToken, and any other object throws
            // InvalidCastException.
            return ((JToken)value).ToObject<T>();
        }

        public static List<Dictionary<string, object>> ConvertRowToClass(DataTable table)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(ConvertRowToClass(row));
            }
            return list;
        }

        public static Dictionary<string, object> ConvertRowToClass(DataRow row)
        {
            Dictionary<string, object> item = new Dictionary<string, object>();
            foreach (DataColumn column in row.Table.Columns)
            {
                item[column.ColumnName] = row[column] == DBNull.Value ? null : row[column];
            }
            return item;
        }
    }
}
