/*
 * Builds the text of an INSERT statement for a SQL Server table from its catalog metadata. The
 * column query, run through cmDB_app, returns the columns of the named user table that are neither
 * identity nor computed, ordered by column_id. Each column name is used twice: once in the column
 * list and once, prefixed with @, as a value placeholder.
 */
using System;
using System.Linq;
using System.Text;

namespace IndiSetClass.activityLog
{
    public class cmStrInsert_app
    {
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public int Cant_Param;
        public string strDB;
        public System.Data.DataSet dsDB;
        public cmDB_app cmd;

        public string strInsert(string ConnStr, string TableName)
        {
            // The LEFT JOIN on MS_Description keeps columns that have no description. OBJECT_NAME
            // matches the bare table name, so a same-named table in any schema also matches.
            strDB = "SELECT [Table Name] = OBJECT_NAME(c.object_id), " +
                    "[Column Name] = c.name, " +
                    "[Description] = ex.value, " +
                    "[tipoDato] = c.system_type_id " +
                    "FROM sys.columns c " +
                    "LEFT OUTER JOIN sys.extended_properties ex ON ex.major_id = c.object_id AND ex.minor_id = c.column_id AND ex.name = 'MS_Description' " +
                    "WHERE OBJECTPROPERTY(c.object_id, 'IsMsShipped')=0 AND OBJECT_NAME(c.object_id) = @TableName " +
                    "AND c.is_identity = 0 AND c.is_computed = 0 " +
                    "ORDER BY OBJECT_NAME(c.object_id), c.column_id";

            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@TableName";
            Obj_Param[0] = TableName;

            dsDB = cmd.dba_DataSet_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            System.Data.DataTable browseTable = dsDB.Tables[0];
            // colCount is the index of the last column, not a count. With columns a, b, c it is 2:
            // rows 0 and 1 get a trailing ", " and row 2 does not, giving INSERT INTO [T] (a, b,
            // c) VALUES (@a, @b, @c). With no columns it is -1, neither loop runs, and the result
            // is INSERT INTO [T] () VALUES ().
            int colCount = browseTable.Rows.Count - 1;

            System.Text.StringBuilder columnNames = new System.Text.StringBuilder();

            // The table name is wrapped in brackets with any ] doubled, so it stays a single
            // identifier. A null name becomes [].
            columnNames.Append("INSERT INTO [" + (TableName ?? "").Replace("]", "]]") + "] (");
            for (int i = 0; i <= colCount; i++)
            {
                if (i < colCount)
                {
                    columnNames.Append(browseTable.Rows[i]["Column Name"].ToString() + ", ");
                }
                else
                {
                    columnNames.Append(browseTable.Rows[i]["Column Name"].ToString());
                }
            }

            columnNames.Append(") VALUES (");
            for (int j = 0; j <= colCount; j++)
            {
                if (j < colCount)
                {
                    columnNames.Append("@" + browseTable.Rows[j]["Column Name"].ToString() + ", ");
                }
                else
                {
                    columnNames.Append("@" + browseTable.Rows[j]["Column Name"].ToString());
                }
            }
            columnNames.Append(")");

            return columnNames.ToString();

        }
    }
}
