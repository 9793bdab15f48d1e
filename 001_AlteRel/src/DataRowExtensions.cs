/*
 * Maps between an object's public properties and a DataRow by matching property names to column
 * names through reflection. ToDataRow builds a new table whose schema comes from T's properties
 * and fills one detached row. ToModel creates a new T and copies each present, non-null column
 * into the property of the same name.
 */
using System;
using System.Data;
using System.Reflection;

namespace AlteRel
{

    public static class DataRowExtensions
    {
        public static DataRow ToDataRow<T>(this T model)
        {
            // The row is created before the columns exist and is never added to table.Rows; it
            // only carries the new table's schema.
            DataTable table = new DataTable();
            DataRow row = table.NewRow();

            PropertyInfo[] properties = typeof(T).GetProperties();

            foreach (var property in properties)
            {
                object value = property.GetValue(model);
                string columnName = property.Name;

                // A Nullable<int> property becomes an int column, and a null value is stored as
                // DBNull.
                Type columnType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                table.Columns.Add(columnName, columnType);
                row[columnName] = value ?? DBNull.Value; // Handle null values
            }

            return row;
        }

        public static T ToModel<T>(this DataRow row) where T : new()
        {
            T model = new T();
            PropertyInfo[] properties = typeof(T).GetProperties();

            foreach (var property in properties)
            {
                if (row.Table.Columns.Contains(property.Name) && row[property.Name] != DBNull.Value)
                {
                    // Convert.ChangeType converts the stored value to the property's type, for
                    // example a long 5 to an int property. A value that can't be converted throws.
                    // Missing or DBNull columns leave the property at its default.
                    property.SetValue(model, Convert.ChangeType(row[property.Name], Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                }
            }

            return model;
        }
    }
}
