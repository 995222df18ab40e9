using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using IndiSetClass.activityLog;
using Xunit;

namespace Security.Tests
{
    public class IndiSetClassTests
    {
        /// <summary>
        /// Runs a query with exactly one named parameter against the test database.
        /// </summary>
        private static DataSet Select(cmDB_app cmd, string sql, string name, object value)
        {
            return cmd.dba_DataSet_Param(TestData.ConnStr, sql, 1, new[] { name }, new[] { value });
        }

        [Fact]
        public void Insert_Element_WritesAuditRowInColumnOrder()
        {
            // A random 25-character subject keeps the row unique across runs and matches the
            // 25-character cut the signing pages apply.
            string subject = Guid.NewGuid().ToString("N").Substring(0, 25);
            object[] row = { "1", "20261211 9:05", "SIGN_PDF", "A", "admin", subject, "20311211", "CN=Test CA", "contrato.pdf" };

            new cmInsertElement_app().Insert_Element(TestData.ConnStr, row, "cynovo_TrustAudit", 9);

            cmDB_app cmd = new cmDB_app();
            DataSet ds = Select(cmd, "SELECT * FROM cynovo_TrustAudit WHERE taSubject = @taSubject", "@taSubject", subject);
            // Exactly one row must match the unique subject.
            Assert.Equal(1, cmd.Cant);
            object[] read = ds.Tables[0].Rows[0].ItemArray;
            // The company code is passed as the string "1" and comes back from a numeric column.
            Assert.Equal(1m, Convert.ToDecimal(read[0]));
            // "20261211 9:05" and "20311211" are stored as dates. The second one reads back as
            // midnight.
            Assert.Equal(new object[] { new DateTime(2026, 12, 11, 9, 5, 0), "SIGN_PDF", "A", "admin", subject, new DateTime(2031, 12, 11), "CN=Test CA", "contrato.pdf" }, read.Skip(1));
        }

        // Una fila que la base rechaza (fecha del 13.er mes) y una base que no responde: el error llega a quien inserta
        [Fact]
        public void Insert_Element_And_Insert_ActivityLog_WhenTheInsertFails_RaiseTheError()
        {
            object[] row = { "1", "20261311 9:05", "SIGN_PDF", "A", "admin", "fecha errónea", "20311211", "CN=Test CA", "contrato.pdf" };
            Assert.Throws<SqlException>(() => new cmInsertElement_app().Insert_Element(TestData.ConnStr, row, "cynovo_TrustAudit", 9));

            // Nothing listens on a free port, and Connect Timeout=3 keeps the connection failure
            // short.
            string closed = "Data Source=127.0.0.1," + TestData.FreePort() + ";Initial Catalog=cynovo;User ID=cynovo;Password=cynovo;Connect Timeout=3";
            Assert.Throws<SqlException>(() => new cmActivityLog().Insert_ActivityLog(closed, "1", "0", DateTime.Now, "PKI_User", "CYNOVO PKI SIGN PDF", "contrato.pdf", "CynoVo PKI. Firma de Archivo PDF"));
        }

        [Fact]
        public void strInsert_ListsTheTableColumnsInDeclaredOrder()
        {
            string sql = new cmStrInsert_app().strInsert(TestData.ConnStr, "secUsrMail");

            // The text must match exactly, columns in declared order and parameters named after
            // them, because callers bind values by position.
            Assert.Equal("INSERT INTO [secUsrMail] (idUser, Correo) VALUES (@idUser, @Correo)", sql);
        }

        [Fact]
        public void Insert_ActivityLog_WritesARow()
        {
            string document = Guid.NewGuid().ToString("N") + ".pdf";

            new cmActivityLog().Insert_ActivityLog(TestData.ConnStr, "1", "0", new DateTime(2026, 12, 11, 10, 30, 0), "PKI_User", "CYNOVO PKI SIGN PDF", document, "CynoVo PKI. Firma de Archivo PDF");

            DataSet ds = Select(new cmDB_app(), "SELECT logDate, logUser, logFunctionCode FROM cynovo_ActivityLog WHERE logDocumentName = @doc", "@doc", document);
            Assert.Equal(new object[] { new DateTime(2026, 12, 11, 10, 30, 0), "PKI_User", "CYNOVO PKI SIGN PDF" }, Assert.Single(ds.Tables[0].Rows.Cast<DataRow>()).ItemArray);
        }

        // cynovo.sql trae los textos del aviso (801/11-14) de la empresa 1, que Page_SendMailAgain lee uno a uno
        [Fact]
        public void dba_Escalar_Param_ReadsTheSignNoticeTextsTheSchemaShips()
        {
            cmDB_app cmd = new cmDB_app();
            string[] textos = new[] { 11, 12, 13, 14 }.Select(orden => (string)cmd.dba_Escalar_Param(TestData.ConnStr,
                "SELECT Texto FROM secParam WHERE idParam = @idParam AND idOrden = @idOrden AND idEmpresa = @idEmpresa",
                3, new[] { "@idParam", "@idOrden", "@idEmpresa" }, new object[] { 801, orden, "1" })).ToArray();

            Assert.All(textos, texto => Assert.False(string.IsNullOrEmpty(texto)));
            Assert.Contains("XXXXXXXX", textos[3]);
        }

        // Un usuario web como lo dan de alta Page_CreateUserToWeb y Page_pkiUpDateDB (empresa del combo, área 9999)
        // se lee con nombre, área y correo en el join de Page_CreateByTrusted y Page_MassiveByTrusted
        [Fact]
        public void WebUser_HasTheCompanyAndAreaTheSchemaShips()
        {
            cmDB_app cmd = new cmDB_app();
            DataSet empresas = Select(cmd, "SELECT idEmpresa, Nombre FROM secEmpresa WHERE idEmpresa = @idEmpresa", "@idEmpresa", "1");
            object empresa = Assert.Single(empresas.Tables[0].Rows.Cast<DataRow>())["idEmpresa"];

            string user = Guid.NewGuid().ToString("N").Substring(0, 20);
            cmd.dba_NonQuery_Param(TestData.ConnStr, "INSERT INTO secUsuarios (idUser, Apellido, Nombre, idEmpresa, idArea, TipoUsuario, TipoDocumento) " +
                "VALUES (@idUser, @Apellido, @Nombre, @idEmpresa, @idArea, @TipoUsuario, @TipoDocumento)", 7,
                new[] { "@idUser", "@Apellido", "@Nombre", "@idEmpresa", "@idArea", "@TipoUsuario", "@TipoDocumento" },
                new object[] { user, "Pérez", "Ana", empresa, 9999, "W", "CUIL" });
            cmd.dba_NonQuery_Param(TestData.ConnStr, "INSERT INTO secUsrMail (idUser, Correo) VALUES (@idUser, @Correo)", 2,
                new[] { "@idUser", "@Correo" }, new object[] { user, "ana.perez@example.com" });

            // The nested { fn CONCAT } escapes join three parts, because the ODBC function takes
            // only two arguments.
            DataSet ds = Select(cmd, "SELECT Correo, { fn CONCAT( {fn CONCAT(Apellido, ' ') }, Nombre) } as UserName, arNombre FROM secUsuarios A JOIN secUsrMail B "
                + "ON B.idUser = A.idUser JOIN secAreas C ON C.arCodArea = A.idArea WHERE A.idUser = @idUser", "@idUser", user);
            DataRow row = Assert.Single(ds.Tables[0].Rows.Cast<DataRow>());
            Assert.Equal("Pérez Ana", row["UserName"]);
            // Area 9999 must exist in secAreas, or the inner join drops the user and Assert.Single
            // fails.
            Assert.False(string.IsNullOrEmpty(row["arNombre"].ToString()));
        }

        [Fact]
        public void dba_NonQuery_Param_OnMissingTable_RaisesSqlException()
        {
            Assert.Throws<SqlException>(() => new cmDB_app().dba_NonQuery_Param(TestData.ConnStr, "DELETE secNoExiste WHERE idParam = @idParam", 1, new[] { "@idParam" }, new object[] { 1 }));
        }
    }
}
