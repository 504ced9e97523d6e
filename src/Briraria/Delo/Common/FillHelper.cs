/*
 * Loads the rows of a DbDataReader into a caller-supplied DataSet or DataTable, then traces the
 * loaded contents through ToString, which renders them as XML. Both helpers pass
 * LoadOption.PreserveChanges, so a loaded row that matches an existing row by primary key updates
 * that row's original values and keeps any pending current values.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Briraria.Delo.Common
{
    public class DataSetFillHelper
    {
        private DataSet buffer;

        public DataSetFillHelper(DataSet buffer)
        {
            this.buffer = buffer;
        }
        /// <summary>
        /// Each entry of names becomes the table name for the next result set in the reader, in
        /// order.
        /// </summary>
        public void TakeResult(System.Data.Common.DbDataReader reader, string[] names)
        {
            buffer.Load(reader, LoadOption.PreserveChanges, names);
            AppTrace.Verbose("Загружены данные: {0}", this);
        }

        public override string ToString()
        {
            return buffer.GetXml();
        }
    }
    public class DataTableFillHelper
    {
        private DataTable table;
        public DataTableFillHelper(DataTable table)
        {
            
            this.table = table;
        }
        public void TakeResult(System.Data.Common.DbDataReader reader, string[] names)
        {
            // Only a table with a preset schema is aligned. Reader columns it lacks are added with
            // the reader's type, and each reader column is moved to its reader ordinal, so column
            // i of the reader is column i of the table. An empty table lets Load build the schema
            // itself.
            if (table.Columns.Count > 0)
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string cName = reader.GetName(i);
                    if (!table.Columns.Contains(cName))
                    {
                        table.Columns.Add(new DataColumn(cName, reader.GetFieldType(i)));
                    }
                    DataColumn col = table.Columns[cName];
                    if (col.Ordinal != i)
                    {
                        col.SetOrdinal(i);
                    }
                }
            }
            table.Load(reader, LoadOption.PreserveChanges);
            AppTrace.Verbose("Загружены данные: {0}", this);
        }

        public override string ToString()
        {
            // WriteXml refuses a table with no name, so a temporary name is set here and cleared
            // again in finally.
            bool b = string.IsNullOrEmpty(table.TableName);
            if (b)
            {
                table.TableName = "table";
            }
            try
            {
                var sw = new System.IO.StringWriter();
                table.WriteXml(sw);
                return sw.ToString();
            }
            finally
            {
                if (b)
                {
                    table.TableName = string.Empty;
                }
            }
        }
    }
}
