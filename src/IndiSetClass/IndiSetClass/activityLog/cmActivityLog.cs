/*
 * Writes one row to the cynovo_ActivityLog table. It fills the shared parameter-name and value
 * arrays and passes them to cmDB_app.dba_NonQuery_Param, which opens its own connection for the
 * insert.
 */
using System;
using System.Collections.Generic;

namespace IndiSetClass.activityLog
{
    public class cmActivityLog
    {
        public string strDB;
        public cmDB_app cmd;
        public int Cant_Param;
        public System.Data.DataSet dsDB;

        public Dictionary<string, object> parameters = new Dictionary<string, object>();
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];

        #region ActivityLog

        /// <summary>
        /// Each call overwrites slots 0–6 of Str_Param and Obj_Param. Cant_Param = 7 binds only
        /// those slots, so entries left in higher slots are ignored. A database error from the
        /// executor is not caught and reaches the caller.
        /// </summary>
        public void Insert_ActivityLog(string connStr, string logCompany, string logOffice, DateTime logDate, string logUser, string logFunctionCode, string logDocumentName, string logRemarks)
        {
            strDB = "INSERT cynovo_ActivityLog (logCompany, logOffice, logDate, logUser, logFunctionCode, logDocumentName, logRemarks) VALUES (@logCompany, @logOffice, @logDate, @logUser, @logFunctionCode, @logDocumentName, @logRemarks)";

            cmd = new cmDB_app();
            Cant_Param = 7;
            Str_Param[0] = "@logCompany";
            Obj_Param[0] = logCompany;
            Str_Param[1] = "@logOffice";
            Obj_Param[1] = logOffice;
            Str_Param[2] = "@logDate";
            Obj_Param[2] = logDate;
            Str_Param[3] = "@logUser";
            Obj_Param[3] = logUser;
            Str_Param[4] = "@logFunctionCode";
            Obj_Param[4] = logFunctionCode;
            Str_Param[5] = "@logDocumentName";
            Obj_Param[5] = logDocumentName;
            Str_Param[6] = "@logRemarks";
            Obj_Param[6] = logRemarks;
            cmd.dba_NonQuery_Param(connStr, strDB, Cant_Param, Str_Param, Obj_Param);
        }       
        #endregion        
    }
}
