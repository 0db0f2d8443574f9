/*
 * Builds instances of T from ADO.NET rows by matching T's public property names against column
 * names. FromDataRow does the work for DataRow input, and FromDataRowView, ToArray and ToList all
 * reuse it; it converts each cell through its text form into the property's type. FromDataReader
 * maps the reader's current row and assigns the raw values without conversion. Every row gets a
 * new T from the parameterless constructor that the constraint requires.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Reflection;
using System.Data.SqlClient;

namespace RowMapping
{
    /// <summary>
    /// 将数据转换成泛型对象
    /// </summary>
    /// <typeparam name="T">泛型类</typeparam>
    internal static class RowMapper<T> where T : class, new()
    {
        /// <summary>
        /// 将DataRow转换成泛型对象
        /// </summary>
        /// <param name="dr">DataRow</param>
        /// <returns>泛型对象</returns>
        public static T FromDataRow(DataRow dr)
        {
            DataTable dt = dr.Table;
            // List.Contains compares ordinally, so a property maps only when its name equals a
            // column name exactly, case included; columns without a property and properties
            // without a column are ignored.
            List<string> list = new List<string>();
            foreach (DataColumn column in dt.Columns) list.Add(column.ColumnName);

            T tInfo = new T();

            foreach (PropertyInfo pInfo in typeof(T).GetProperties())
            {
                if (list.Contains(pInfo.Name))
                {
                    Type tPropertyType = pInfo.PropertyType;

                    // A null cell leaves a non-string property as the constructor left it, e.g. an
                    // int? that is never set stays null. String properties fall through and get
                    // DBNull's text, which is an empty string.
                    if (dr[pInfo.Name] is DBNull && tPropertyType != typeof(string))
                        continue;

                    object okValue;

                    // Numbers and dates are formatted to text and parsed back, both with the
                    // current culture. A bool becomes true unless the text is "False" or "0": a
                    // false bit cell gives "False" and so false, while an int cell of 2 gives "2"
                    // and so true. Types that match no branch are skipped.
                    if (tPropertyType == typeof(double) || tPropertyType == typeof(double?))
                        okValue = double.Parse(dr[pInfo.Name].ToString());                 
                    else if (tPropertyType == typeof(int) || tPropertyType == typeof(int?))
                        okValue = int.Parse(dr[pInfo.Name].ToString());                   
                    else if (tPropertyType == typeof(short) || tPropertyType == typeof(short?))
                        okValue = short.Parse(dr[pInfo.Name].ToString());
                    else if (tPropertyType == typeof(float) || tPropertyType == typeof(float?))
                        okValue = float.Parse(dr[pInfo.Name].ToString());
                    else if (tPropertyType == typeof(decimal) || tPropertyType == typeof(decimal?))
                        okValue = decimal.Parse(dr[pInfo.Name].ToString());          
                    else if (tPropertyType == typeof(long) || tPropertyType == typeof(long?))
                        okValue = long.Parse(dr[pInfo.Name].ToString());                 
                    else if (tPropertyType == typeof(DateTime) || tPropertyType == typeof(DateTime?))
                        okValue = DateTime.Parse(dr[pInfo.Name].ToString());
                    else if (tPropertyType == typeof(bool) || tPropertyType == typeof(bool?))
                        okValue = (dr[pInfo.Name].ToString() != "False" && dr[pInfo.Name].ToString() != "0");
                    else if (tPropertyType == typeof(string))
                        okValue = dr[pInfo.Name].ToString();
                    else if (tPropertyType == typeof(byte[]))
                    {
                        // DBNull is already skipped above, so the cell is kept when it is a byte
                        // array and becomes null otherwise through the as cast.
                        if (dr[pInfo.Name] != null)
                            okValue = dr[pInfo.Name] as byte[];
                        else
                            okValue = null;
                    }
                    else
                        continue;


                    pInfo.SetValue(tInfo, okValue, null);
                }
            }
            return tInfo;
        }

        /// <summary>
        /// 把DatarowView转换成泛型对象
        /// </summary>
        /// <param name="drv">DataRowView</param>
        /// <returns>泛型对象</returns>
        public static T FromDataRowView(DataRowView drv)
        {
            return FromDataRow(drv.Row);
        }

        /// <summary>
        /// 把SqlDataReader转换成泛型对象
        /// </summary>
        /// <param name="sdr">SqlDataReader</param>
        /// <returns>泛型对象</returns>
        public static T FromDataReader(SqlDataReader sdr)
        {
            List<string> listColName = new List<string>();

            for (int i = 0; i < sdr.FieldCount; i++)
            {
                listColName.Add(sdr.GetName(i));
            }

            T tInfo = new T();
            foreach (PropertyInfo pInfo in typeof(T).GetProperties())
            {
                // The caller must have positioned the reader with Read. Each non-null value is set
                // exactly as the reader returns it, so its type must be assignable to the
                // property; a string column cannot fill an int property.
                if (listColName.Contains(pInfo.Name) && !(sdr[pInfo.Name] is DBNull))
                {
                    pInfo.SetValue(tInfo, sdr[pInfo.Name], null);
                }
            }

            return tInfo;
        }

        /// <summary>
        /// 把DataTable转换成泛型数组
        /// </summary>
        /// <param name="dt">DataTable 实例</param>
        /// <returns>T[]</returns>
        public static T[] ToArray(DataTable dt)
        {
            List<T> list = new List<T>();
            foreach (DataRow dr in dt.Rows)
                list.Add(FromDataRow(dr));

            return list.ToArray();
        }

        /// <summary>
        /// 把DataTable转换成泛型List
        /// </summary>
        /// <param name="dt">DataTable 实例</param>
        /// <returns>List<T></returns>
        public static List<T> ToList(DataTable dt)
        {
            List<T> list = new List<T>();
            foreach (DataRow dr in dt.Rows)
                list.Add(FromDataRow(dr));

            return list;
        }
    }
}
