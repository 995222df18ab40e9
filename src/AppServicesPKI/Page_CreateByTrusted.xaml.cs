/*
 * Issues a personal certificate for one user, signed by a root authority picked from the current
 * user's trusted root store. On load, the page fills the authority list from the CN values of root
 * certificates. It fills the user list from secUsuarios, leaving out ids already recorded as
 * subjects in cynovo_TrustAudit. Choosing a user loads the name, area and email that become the
 * certificate subject, and Accept checks the selections before calling ProcessCreateTrust. That
 * method runs makecert.exe elevated through cmd.exe, waits for and scans its redirected log, and
 * runs winhttpcertcfg.exe. When both steps succeed, it writes two audit rows, the second with the
 * serial of the matching certificate found in the personal store.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Win32;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.X509;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Media;
using System.Security.Principal;
using System.Globalization;
using Ionic.Zip;

namespace appServicesPKI {
    /// <summary>
    /// Lógica de interacción para Page_CreateByTrusted.xaml
    /// </summary>
    public partial class Page_CreateByTrusted : Page {
        /// <summary>
        /// Parallel arrays of parameter names and values passed to dba_DataSet_Param; Cant_Param
        /// says how many leading entries are in use, so zero means the query takes no parameters.
        /// </summary>
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public int Cant_Param;
        public string strDB;
        public DataSet dsDB;
        public cmDB_app cmd;
        public string connStr_root;

        public string pSiteFTPaddress;
        public string pSiteFTPpath;
        public string pSiteFTPuser;
        public string pSiteFTPpassword;
        public string acpSiteURL;
        public string acpConnStr;
        public string acpVersion;
        public string acpServer;
        public string acpCompany;
        public string pUser;
        public string pServer;
        public string pDataBase;
        public string pFile;
        public string pStore;
        public string pAC;
        /// <summary>
        /// Guard read by InitializeVariable so the lists are loaded only once per page instance.
        /// </summary>
        public bool CargaDDL;
        /// <summary>
        /// Result of the lookup at the end of ProcessCreateTrust; kFound indexes collection and
        /// Data_Table.
        /// </summary>
        public X509Certificate2 certSelected;
        public bool CertificateFound;
        public int kFound;
        public string[,] Data_Table;
        public X509Certificate2Collection collection;

        /// <summary>
        /// Reads login and connection values from application-wide Properties; a missing key casts
        /// to null rather than throwing.
        /// </summary>
        public Page_CreateByTrusted() {
            InitializeComponent();
            // Mantengo conexion inicial a la DB app (page_hub)
            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];
            this.acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            this.acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            this.acpVersion = (string)Application.Current.Properties["acpVersion"];
            this.acpServer = (string)Application.Current.Properties["acpServer"];
            this.acpCompany = (string)Application.Current.Properties["acpCompanyCode"];

            //logo cliente
            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            // The logo URL is a plain concatenation, so acpSiteURL must be an absolute URI ending
            // in a separator or the Uri constructor throws.
            logo.UriSource = new Uri((this.acpSiteURL + "LogoClienteServices.png"), UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;
            lbVersion.Content = this.acpVersion;

            CargaDDL = false;
            InitializeVariable();
        }
        private void InitializeVariable()
        {

            lbMsg.Visibility = System.Windows.Visibility.Hidden;

            // Only the first call loads the combos; CargaDDL is set before the loading so later
            // calls just hide the message label.
            if (!CargaDDL)
            {
                CargaDDL = true;
                cbServer.Text = "SQL Server definido para este entorno";
                string sqlName = this.acpServer;
                cbDataBase.Text = sqlName;
                cbFile.Text = "secUsuarios";

                DataTable dataTablePKI = new DataTable();
                DataColumn dataColPKI = new DataColumn();
                dataColPKI.ColumnName = "CAname";
                dataTablePKI.Columns.Add(dataColPKI);

                // Authority names come from the CurrentUser root store opened read-only; the
                // chosen name is later passed to makecert as the issuer.
                X509Store pStor = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                pStor.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection pColl = pStor.Certificates;
                foreach (X509Certificate2 cert in pColl)
                {
                    string caName = "";
                    // The subject is split on commas and the last part containing CN= wins, e.g.
                    // "CN=Root A, O=X" gives "Root A"; certificates without a CN are skipped and
                    // duplicates are kept.
                    string[] subjectKey = cert.Subject.Split(',');
                    for (int i = 0; i < subjectKey.Length; i++)
                    {
                        if (subjectKey[i].Contains("CN="))
                        {
                            caName = subjectKey[i].Replace("CN=", "").Trim();
                        }
                    }
                    if (caName != "")
                    {
                        DataRow rowElem = dataTablePKI.NewRow();
                        rowElem["CAname"] = caName;
                        dataTablePKI.Rows.Add(rowElem);

                    }
                }
                pStor.Close();

                // Sorting goes through a DataView copy so the combo lists authority names in
                // ascending order.
                DataView dvPKI = dataTablePKI.DefaultView;
                dvPKI.Sort = "CAname asc";
                DataTable sortPKI = dvPKI.ToTable();
                foreach (DataRow row in sortPKI.Rows)
                {
                    this.cbAC.Items.Add(row[0].ToString());
                }

                cbStore.Text = "CurrentUser";

                //  Obtienen usuarios vigentes, que no tengan certificación por confianza asociada
                strDB = "SELECT idUser, { fn CONCAT( {fn CONCAT(Apellido, ' ') }, Nombre) } as UserName FROM secUsuarios "
                    + "ORDER BY UserName DESC";
                cmd = new cmDB_app();
                Cant_Param = 0;
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                DataTable dtA = dsDB.Tables[0];

                // Obtienen los usuarios de la tabla de trustaudit
                strDB = "SELECT taSubject FROM cynovo_TrustAudit";
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                DataTable dtTrusted = dsDB.Tables[0];

                // Both display and value are idUser, so SelectedValue is the user id string used
                // in the subject and in the audit rows.
                this.cbUser.DisplayMemberPath = "idUser";
                this.cbUser.SelectedValuePath = "idUser";

                dtA.NewRow();
                // A fresh one-column table starts with the "[Seleccionar]" placeholder row, which
                // buAccept_Click refuses as a selection.
                DataTable dtAa = new DataTable();
                DataColumn col = new DataColumn("idUser");
                dtAa.Columns.Add(col);
                DataRow rowa = dtAa.NewRow();
                rowa["idUser"] = "[Seleccionar]";
                dtAa.Rows.Add(rowa);
                // Each user is compared against every audited subject after trimming, so "123 "
                // matches "123"; a user is added only when no subject matches.
                foreach (DataRow row in dtA.Rows)
                {
                    Boolean pFound = false;
                    string pRow = row[0].ToString();
                    foreach (DataRow row1 in dtTrusted.Rows)
                    {
                        string pRow1 = row1[0].ToString();
                        if (pRow.Trim() == pRow1.Trim())
                        {
                            pFound = true;
                        }
                    }

                    if (pFound == false)
                    {
                        rowa = dtAa.NewRow();
                        rowa["idUser"] = pRow;

                        dtAa.Rows.Add(rowa);
                    }
                }
                DataView dv = dtAa.DefaultView;
                dv.Sort = "idUser";
                DataTable sorted = dv.ToTable();

                cbUser.ItemsSource = sorted.DefaultView;
            }
        }
        /// <summary>
        /// Validates that an authority and a real user are selected; any exception escaping
        /// ProcessCreateTrust is shown in a message box instead of ending the application.
        /// </summary>
        private void buAccept_Click(object sender, RoutedEventArgs e)
        {
            if (cbAC.SelectedIndex == -1 | cbUser.SelectedIndex == -1 || cbUser.SelectedValue.ToString() == "[Seleccionar]")
            {
                lbMsg.Content = "Hay datos que no se han seleccionado";
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                try
                {
                this.ProcessCreateTrust();
                }
                catch (Exception err)
                {
                    System.Windows.MessageBox.Show("ERROR. " + err.Message);
                }
            }
        }

        /// <summary>
        /// Loads the detail fields for the selected user by joining the mail and area tables; those
        /// text boxes later form the certificate subject and the audit email.
        /// </summary>
        private void cbUserSC(object sender, SelectionChangedEventArgs e)
        {
            if (this.cbUser.SelectedIndex != -1)
            {
                this.pUser = this.cbUser.SelectedValue.ToString();
                this.strDB = "SELECT Correo, { fn CONCAT( {fn CONCAT(Apellido, ' ') }, Nombre) } as UserName, arNombre FROM secUsuarios A JOIN secUsrMail B "
                    + "ON B.idUser = A.idUser JOIN secAreas C ON C.arCodArea = A.idArea WHERE A.idUser = @idUser";
                cmd = new cmDB_app();
                Cant_Param = 1;
                Str_Param[0] = "@idUser";
                Obj_Param[0] = this.pUser;

                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

                // When the join returns no row, the id itself becomes the name and the other
                // fields read "sin especificar", and these values still go into the certificate
                // subject.
                if (cmd.Cant > 0)
                {
                    tbNomApe.Text = dsDB.Tables[0].Rows[0]["UserName"].ToString();
                    tbSector.Text = dsDB.Tables[0].Rows[0]["arNombre"].ToString();
                    tbEmail.Text = dsDB.Tables[0].Rows[0]["Correo"].ToString();
                }
                else
                {
                    tbNomApe.Text = this.pUser;
                    tbSector.Text = "sin especificar";
                    tbEmail.Text = "sin especificar";
                }
            }
        }

        /// <summary>
        /// Drops the characters cmd.exe treats specially (double quote, percent, ampersand, pipe,
        /// angle brackets, caret), e.g. "A&amp;B" becomes "AB"; null becomes an empty string.
        /// </summary>
        private static string CmdSafe(string value)
        {
            if (value == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                if ("\"%&|<>^".IndexOf(c) < 0)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        // Línea de makecert.exe del certificado personal del usuario, firmado por la Autoridad Certificante pAuto
        internal static string MakeCertCommand(string caUser, string caUserName, string caOu, string caEmail, string pStore, string pAuto)
        {
            // Every caller-supplied value passes through CmdSafe, so none can close the quoted
            // subject or chain another command; the country is fixed.
            string caCountry = "AR";
            string caSubject = " \"CN=" + CmdSafe(caUserName) + ", SERIALNUMBER=CUIL " + CmdSafe(caUser) + ", OU=" + CmdSafe(caOu) + ", E=" + CmdSafe(caEmail) + ", C=" + caCountry + "\" ";
            // The -m 24 validity in months lines up with the two-year date stored as fEmit in the
            // audit rows.
            string caInstalling = "-pe -ss my -sr " + CmdSafe(pStore) + " -sky exchange -m 24 -in";
            string pACrep = "";

            // The authority name is quoted because CN values commonly contain spaces.
            pACrep = " \"" + CmdSafe(pAuto) + "\" ";
            string caSigning = "-is root -ir " + CmdSafe(pStore) + " -a sha256 -eku 1.3.6.1.5.5.7.3.4,1.3.6.1.5.5.7.3.8,1.3.6.1.4.1.311.10.3.12 ";

            // Output is redirected to CreateCert.log, which is why the line runs under cmd /c;
            // ProcessCreateTrust reads that file to decide success.
            string caParams = "-n " + caSubject + caInstalling + pACrep + caSigning + " > c:\\MQ_CynoVo\\CreateCert.log";
            return "C:\\MQ_CynoVo\\makecert.exe " + caParams;
        }

        private void ProcessCreateTrust()
        {
            // Deleting the previous log comes first so the wait loop cannot read output from an
            // earlier run; if deletion fails, nothing is created.
            try {
                FileInfo t = new FileInfo("c:\\MQ_CynoVo\\CreateCert.log");
                if (t.Exists) {
                    t.Delete();
                }
            } catch (Exception ex) {
                System.Windows.MessageBox.Show("Hay problemas con el control LOG. " + ex.Message);
                return;
            }

            this.pServer = this.cbServer.Text;
            this.pDataBase = this.cbDataBase.Text;
            this.pFile = this.cbFile.Text;
            //autoridad certificante
            string pAuto = "";
            // cbAC holds plain strings, so SelectedValue is the authority name itself.
            this.pAC = this.cbAC.SelectedValue.ToString();
            pAuto = this.pAC;
            this.pStore = this.cbStore.Text;
            this.pUser = this.cbUser.SelectedValue.ToString();

            ProcessStartInfo makeCert = new ProcessStartInfo();

            // The installed UI culture later selects the local name of the all-users group for
            // winhttpcertcfg.
            string sLang = CultureInfo.InstalledUICulture.Name;

            Boolean execPS = true;
            string sNok = "";
            // create certificate
            const string CERT_CAPTION = "Certificado Personal";

            string caUser = this.pUser;
            string caUserName = tbNomApe.Text;
            string caOu = tbSector.Text;
            string caEmail = tbEmail.Text;
            string makeCertLine = MakeCertCommand(caUser, caUserName, caOu, caEmail, this.pStore, pAuto);

            makeCert = new ProcessStartInfo("cmd.exe", "/c " + makeCertLine);
            // hide console window
            makeCert.WindowStyle = ProcessWindowStyle.Hidden;
            // The runas verb requires shell execution, which also prevents capturing output
            // directly; declining elevation surfaces as a Win32Exception below.
            makeCert.UseShellExecute = true;
            makeCert.Verb = "runas";
            Process procCert = null;
            try
            {

                procCert = Process.Start(makeCert);

            }
            catch (System.ComponentModel.Win32Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "ERROR EJECUTANDO makecert.exe");
                sNok = e.Message;
                execPS = false;
            }



            // Polls until the log can be opened and fully read, retrying while it is missing or
            // locked; the loop ends without success only when the process has exited and no log
            // exists.
            Boolean logReady = false;

            while (!logReady && execPS)
            {
                try
                {
                    StreamReader sr0 = new StreamReader("c:\\MQ_CynoVo\\CreateCert.log");
                    sr0.ReadToEnd();
                    sr0.Close();
                    logReady = true;
                }
                catch (Exception ex)
                {
                    // makecert terminó sin dejar el log (p. ej. no existe c:\MQ_CynoVo): no se espera más
                    if (procCert != null && procCert.HasExited && !File.Exists("c:\\MQ_CynoVo\\CreateCert.log"))
                    {
                        sNok = ex.Message;
                        execPS = false;
                    }
                }
            }


            // control if "fail", do not record in sql
            if (execPS)
            {
                // The log is scanned for failure words; any match marks the run as failed, which
                // skips both audit inserts.
                StreamReader sr = new StreamReader("c:\\MQ_CynoVo\\CreateCert.log");
                    string strResult = sr.ReadToEnd();
                sr.Close();
                if (strResult.Contains("lost") | strResult.Contains("failed") | strResult.Contains("cannot") | strResult.Contains("No file matching"))
                {
                    System.Windows.MessageBox.Show("Se han detectado problemas, revise los permisos y el certificado de la Autoridad Certificante",CERT_CAPTION );
                    lbMsg.Content = "El proceso finalizó en forma anómala";
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Visibility = System.Windows.Visibility.Visible;
                    execPS = false;
                }
                else
                {
                    System.Windows.MessageBox.Show("El proceso de creación del certificado finalizó correctamente.", CERT_CAPTION);
                    lbMsg.Content = "El proceso finalizó en forma correcta";
                    lbMsg.Foreground = Brushes.Green;
                    lbMsg.Visibility = System.Windows.Visibility.Visible;
                    // After success, Accept and the bulk button are hidden and Cancel is moved, so
                    // the only action left is returning to the main page.
                    Canvas.SetLeft(buCancel, 686);
                    buAccept.Visibility = Visibility.Hidden;
                    buMassive.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                lbMsg.Content = "El proceso finalizó en forma anómala";
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Visibility = System.Windows.Visibility.Visible;
                execPS = false;
            }



            // A new start info grants the named group access to the key of the LOCAL_MACHINE\My
            // certificate whose subject matches pUser; it runs in both outcomes and is not waited
            // for.
            makeCert = new ProcessStartInfo();

            // hide console window
            makeCert.WindowStyle = ProcessWindowStyle.Hidden;

            if (sLang == "es-ES")
            {
                makeCert.Arguments = "-g -c LOCAL_MACHINE\\My -s " + "\"" + this.pUser + "\"" + " -a " + "\"" + "Todos" + "\"";
            }
            else
            {
                makeCert.Arguments = "-g -c LOCAL_MACHINE\\My -s " + "\"" + this.pUser + "\"" + " -a " + "\"" + "Everyone" + "\"";
            }
            makeCert.FileName = "C:\\MQ_CynoVo\\winhttpcertcfg.exe";
            makeCert.UseShellExecute = true;
            makeCert.Verb = "runas";
            try
            {
                Process.Start(makeCert);
            }
            catch (System.ComponentModel.Win32Exception a)
            {
                System.Windows.MessageBox.Show(a.Message, "ERROR EJECUTANDO winhttpcertcfg.exe");
                sNok = a.Message;
                execPS = false;
            }

            // Audit rows are written only when certificate creation and the access grant both
            // reported no error.
            if (execPS)
            {
               lbMsg.Visibility = System.Windows.Visibility.Visible;
                // pTime is yyyyMMdd followed by an unpadded hour and minute, e.g. 9 hours 5
                // minutes gives "9:5".
                string pTime = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString();
                // fEmit is today plus two years formatted yyyyMMdd, used as the expiry in both
                // audit rows.
                DateTime wAño = DateTime.Now.AddYears(2);
                string fEmit = wAño.Year.ToString() + wAño.Month.ToString().PadLeft(2, '0') + wAño.Day.ToString().PadLeft(2, '0');
                // Nine values in the column order Insert_Element expects; this row records
                // CERT_TRU by the logged-in operator for pUser, and it is what later hides the
                // user from the list.
                object[] auditParam = new object[9];
                auditParam[0] = this.acpCompany;
                auditParam[1] = pTime;
                auditParam[2] = "CERT_TRU";
                auditParam[3] = "A";
                auditParam[4] = lbLoginName.Content;
                auditParam[5] = this.pUser;
                auditParam[6] = fEmit;
                // The authority name is cut to 50 characters before being stored.
                if (pAuto.Length>50)
                {
                    pAuto = pAuto.Substring(0, 50);
                }
                auditParam[7] = pAuto;
                auditParam[8] = CERT_CAPTION;
                cmInsertElement_app insTA = new cmInsertElement_app();
                insTA.Insert_Element(this.acpConnStr, auditParam, "cynovo_TrustAudit", 9);

                // IMPORTAR CERTIFICADO
                X509Store sPublic = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                sPublic.Open(OpenFlags.ReadOnly);
                this.collection = sPublic.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                sPublic.Close();

                this.Data_Table = new string[collection.Count, 1];
                foreach (X509Certificate2 x509 in collection)
                {
                    this.Data_Table[collection.IndexOf(x509), 0] = x509.Subject;
                }

                this.kFound = 0;
                // A certificate matches when a SERIALNUMBER part ends with a space plus the user
                // id, e.g. "SERIALNUMBER=CUIL 123" matches "123"; if several match, the last index
                // wins.
                for (int i = 0; i < collection.Count; i++)
                {
                    try
                    {
                        string[] att = this.Data_Table[i, 0].Split(',');
                        for (var j = 0; j < att.Length; j++)
                        {
                            if (att[j].Contains("SERIALNUMBER") && att[j].Trim().EndsWith(" " + this.pUser.Trim()))
                            {
                                CertificateFound = true;
                                kFound = i;
                            }
                        }
                    }
                    catch (Exception) { }
                }
                string pSerial = "";
                if (CertificateFound)
                {
                    // With no match, pSerial stays empty and the second audit row is stored
                    // without a serial.
                    certSelected = new X509Certificate2(collection[kFound].Handle);
                   pSerial = certSelected.SerialNumber;
                }

                // The second row records SIGN_DEAL for the user with the certificate serial and an
                // email cut to 50 characters.
                pTime = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString();
                auditParam = new object[9];
                auditParam[0] = this.acpCompany;
                auditParam[1] = pTime;
                auditParam[2] = "SIGN_DEAL";
                auditParam[3] = "P";
                auditParam[4] = this.pUser;
                auditParam[5] = "Certificado por Confianza";
                auditParam[6] = fEmit;
                auditParam[7] = pSerial;
                auditParam[8] = tbEmail.Text;
                if (tbEmail.Text.Length>50)
                {
                    auditParam[8] = tbEmail.Text.Substring(0, 50);
                }
                cmInsertElement_app insTAa = new cmInsertElement_app();
                insTAa.Insert_Element(this.acpConnStr, auditParam, "cynovo_TrustAudit", 9);

            }
            else
            {
                lbMsg.Content = "No se pudo crear el certificado. " + sNok;
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Both exit handlers end the whole application, not just this page.
        /// </summary>
        private void buExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Cancel navigates back to the main page without changing anything.
        /// </summary>
        private void buCancel_Click(object sender, RoutedEventArgs e) {
            Uri pageHome = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(pageHome);
        }

        /// <summary>
        /// Opens the bulk issuing page in the same navigation frame.
        /// </summary>
        private void buMassive_Click(object sender, RoutedEventArgs e) {
            Page_MassiveByTrusted page_MassiveByTrusted = new Page_MassiveByTrusted();
            this.NavigationService.Navigate(page_MassiveByTrusted);
        }

    }
}
