/*
 * Copies a DataRow into a NameObjectCollection keyed by column name, in column order, keeping
 * DBNull cells as they are; the single-row provider methods return this copy.
 */
using System.Data;

namespace DBHelper
{
    /// <summary>
    /// 提供了一些公用的方法
    /// </summary>
    class Tool
    {
        /// <summary>
        /// 把DataRow转换成NameObjectCollection
        /// </summary>
        /// <param name="dr">SQL DataRow</param>
        /// <returns>NameObjectCollection对象</returns>
        public static NameObjectCollection DataRow2NameObjectCollection(DataRow dr)
        {
            NameObjectCollection noc = new NameObjectCollection();

            foreach (DataColumn column in dr.Table.Columns)
                noc.Add(column.ColumnName, dr[column.ColumnName]);

            return noc;
        }
    }
}
