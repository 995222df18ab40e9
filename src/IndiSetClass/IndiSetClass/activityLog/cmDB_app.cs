/*
 * Runs parameterized SQL Server commands in three forms: scalar, non-query and filled DataSet.
 * Each method opens a new connection from the given string, binds the first Cant_Param name/value
 * pairs from the parallel arrays, and disposes the connection when its using block ends. The only
 * state kept between calls is Cant.
 */
using System.Data.SqlClient;

namespace IndiSetClass.activityLog
{
    public class cmDB_app
    {
        /// <summary>
        /// Set only by dba_DataSet_Param. It holds the row count of the first table from the most
        /// recent call on this instance.
        /// </summary>
        public int Cant;

        public object dba_Escalar_Param(string ConnStr, string StrSql, int Cant_Param, string[] Str_Param, object[] Obj_Param)
        {
            using (SqlConnection objConn = new SqlConnection(ConnStr))
            {
                objConn.Open();
                SqlCommand objComm = new SqlCommand(StrSql, objConn);
                // Str_Param and Obj_Param must hold at least Cant_Param entries. With Cant_Param 0
                // the SQL runs with no parameters.
                for (int i = 0; i < Cant_Param; i++)
                {
                    objComm.Parameters.Add(new SqlParameter(Str_Param[i], Obj_Param[i]));
                }
                // ExecuteScalar returns the first column of the first row, or null when the query
                // returns no rows.
                object objResult = objComm.ExecuteScalar();
                objConn.Close();
                return objResult;
            }
        }

        public void dba_NonQuery_Param(string ConnStr, string StrSql, int Cant_Param, string[] Str_Param, object[] Obj_Param)
        {
            using (SqlConnection objConn = new SqlConnection(ConnStr))
            {
                objConn.Open();
                SqlCommand objComm = new SqlCommand(StrSql, objConn);
                for (int i = 0; i < Cant_Param; i++)
                {
                    objComm.Parameters.Add(new SqlParameter(Str_Param[i], Obj_Param[i]));
                }
                objComm.ExecuteNonQuery();
                objConn.Close();
            }
        }

        public System.Data.DataSet dba_DataSet_Param(string ConnStr, string StrSql, int Cant_Param, string[] Str_Param, object[] Obj_Param)
        {
            using (SqlConnection objConn = new SqlConnection(ConnStr))
            {
                System.Data.DataSet dsTemp;
                objConn.Open();
                SqlCommand objComm = new SqlCommand(StrSql, objConn);
                for (int i = 0; i < Cant_Param; i++)
                {
                    objComm.Parameters.Add(new SqlParameter(Str_Param[i], Obj_Param[i]));
                }
                SqlDataAdapter myComm = new SqlDataAdapter(objComm);
                dsTemp = new System.Data.DataSet();
                myComm.Fill(dsTemp);
                objConn.Close();
                // Tables[0] assumes the command produced a result set. If it produced none, the
                // DataSet has no tables and this line throws.
                Cant = dsTemp.Tables[0].Rows.Count;
                return dsTemp;
            }
        }
    }
}
