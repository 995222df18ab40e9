/*
 * Inserts one row into a named table from values given in column order. It asks cmStrInsert_app
 * for an INSERT text that lists every non-identity, non-computed column. It then reads the same
 * column list again to pair each @column placeholder with the value at the same position, and runs
 * the statement through cmDB_app.
 */
using System;

namespace IndiSetClass.activityLog
{
    public class cmInsertElement_app
    {
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public int Cant_Param;
        public string strDB;
        public cmDB_app cmd;


        public void Insert_Element(string ConnStr, object[] set_Values, string TableName, int Cant_Element)
        {
            cmStrInsert_app clstrInsert = new cmStrInsert_app();
            strDB = clstrInsert.strInsert(ConnStr, TableName);
            string strDB2 = "SELECT [Table Name] = OBJECT_NAME(c.object_id), " +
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

            System.Data.DataSet dsDB2 = cmd.dba_DataSet_Param(ConnStr, strDB2, Cant_Param, Str_Param, Obj_Param);

            // Columns come back ordered by column_id, so set_Values[j] must be the value for the
            // j-th insertable column. With columns a, b, c, positions 0–2 become @a, @b and @c. A
            // set_Values array shorter than the column list throws here.
            for (int i = dsDB2.Tables[0].Rows.Count - 1, j = 0; j <= i; j++)
            {
                Str_Param[j] = "@" + dsDB2.Tables[0].Rows[j]["Column Name"].ToString();
                Obj_Param[j] = set_Values[j];
            }

            // The bound count is Cant_Element, not the number of columns read. Only the first
            // Cant_Element name/value pairs reach the command, so it must cover every placeholder
            // in strDB.
            Cant_Param = Cant_Element;
            cmd.dba_NonQuery_Param(ConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

        }
    }
}
