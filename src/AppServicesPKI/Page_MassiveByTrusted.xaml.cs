using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace appServicesPKI
{
    /// <summary>
    /// Certificado por Confianza masivo: crea, para cada usuario de secUsuarios sin certificado por confianza,
    /// el certificado personal firmado por la AC raíz elegida, como Page_CreateByTrusted lo hace para uno
    /// </summary>
    public partial class Page_MassiveByTrusted : Page
    {
        /// <summary>
        /// Parallel name/value arrays; Cant_Param tells the data layer how many leading slots to
        /// read.
        /// </summary>
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public int Cant_Param;
        public string strDB;
        public DataSet dsDB;
        public cmDB_app cmd;

        public string acpSiteURL;
        public string acpConnStr;
        public string acpVersion;
        public string acpCompany;
        public string pStore;
        public string pAC;
        public int Cant_Creados;
        public int Cant_Fallidos;

        const string CERT_CAPTION = "Certificado Personal";
        /// <summary>
        /// Same log path the group page uses; each run deletes it before starting makecert.
        /// </summary>
        const string CERT_LOG = "c:\\MQ_CynoVo\\CreateCert.log";

        public Page_MassiveByTrusted()
        {
            InitializeComponent();
            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];
            this.acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            this.acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            this.acpVersion = (string)Application.Current.Properties["acpVersion"];
            this.acpCompany = (string)Application.Current.Properties["acpCompanyCode"];

            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri((this.acpSiteURL + "LogoClienteServices.png"), UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;
            lbVersion.Content = this.acpVersion;

            InitializeVariable();
        }

        private void InitializeVariable()
        {
            lbMsg.Visibility = Visibility.Hidden;

            // Autoridades Certificantes: el CN de cada certificado raíz del usuario
            List<string> caNames = new List<string>();
            X509Store pStor = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            pStor.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 cert in pStor.Certificates)
            {
                foreach (string part in cert.Subject.Split(','))
                {
                    if (part.Contains("CN="))
                    {
                        // Every subject part containing "CN=" adds an entry, so duplicates are
                        // possible. The list is sorted so the combo box is alphabetical.
                        caNames.Add(part.Replace("CN=", "").Trim());
                    }
                }
            }
            pStor.Close();
            caNames.Sort();
            foreach (string caName in caNames)
            {
                cbAC.Items.Add(caName);
            }

            cbStore.Text = "CurrentUser";
        }

        private void buAccept_Click(object sender, RoutedEventArgs e)
        {
            if (cbAC.SelectedIndex == -1)
            {
                lbMsg.Content = "Debe seleccionar la Autoridad Certificante";
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Visibility = Visibility.Visible;
                return;
            }
            this.pAC = cbAC.SelectedValue.ToString();
            this.pStore = cbStore.Text;

            // Usuarios que no tienen certificación por confianza asociada
            cmd = new cmDB_app();
            Cant_Param = 0;
            // Cant_Param is 0, so both queries run without parameters.
            dsDB = cmd.dba_DataSet_Param(acpConnStr, "SELECT taSubject FROM cynovo_TrustAudit", Cant_Param, Str_Param, Obj_Param);
            List<string> trusted = new List<string>();
            foreach (DataRow row in dsDB.Tables[0].Rows)
            {
                trusted.Add(row[0].ToString().Trim());
            }
            dsDB = cmd.dba_DataSet_Param(acpConnStr, "SELECT idUser FROM secUsuarios", Cant_Param, Str_Param, Obj_Param);

            Cant_Creados = 0;
            Cant_Fallidos = 0;
            string sError = "";
            foreach (DataRow row in dsDB.Tables[0].Rows)
            {
                string pUser = row[0].ToString();
                // A user is skipped when its trimmed id equals any trimmed taSubject.
                // List.Contains compares case-sensitively.
                if (trusted.Contains(pUser.Trim()))
                {
                    continue;
                }
                bool creado;
                try
                {
                    creado = ProcessCreateTrust(pUser);
                }
                catch (Exception err)
                {
                    // La base no respondió: los datos o la auditoría del usuario
                    creado = false;
                    // Only the last error message is kept and shown in the summary.
                    sError = ". " + err.Message;
                }
                if (creado)
                {
                    Cant_Creados++;
                }
                else
                {
                    Cant_Fallidos++;
                }
            }

            // For example, 3 created and 1 failed shows "Certificados creados: 3. Con error: 1"
            // plus that last error. Any failure turns the text red.
            lbMsg.Content = "Certificados creados: " + Cant_Creados.ToString() + ". Con error: " + Cant_Fallidos.ToString() + sError;
            lbMsg.Foreground = Cant_Fallidos == 0 ? Brushes.Green : Brushes.Red;
            lbMsg.Visibility = Visibility.Visible;
            buAccept.Visibility = Visibility.Hidden;
            Canvas.SetLeft(buCancel, 686);
        }

        // El mismo certificado y las mismas dos filas de auditoría que Page_CreateByTrusted para un usuario
        private bool ProcessCreateTrust(string pUser)
        {
            strDB = "SELECT Correo, { fn CONCAT( {fn CONCAT(Apellido, ' ') }, Nombre) } as UserName, arNombre FROM secUsuarios A JOIN secUsrMail B "
                + "ON B.idUser = A.idUser JOIN secAreas C ON C.arCodArea = A.idArea WHERE A.idUser = @idUser";
            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@idUser";
            Obj_Param[0] = pUser;
            DataSet dsUser = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            string caUserName = pUser;
            string caOu = "sin especificar";
            string caEmail = "sin especificar";
            // If cmd.Cant is not positive, the certificate is made with the user id and the "sin
            // especificar" defaults.
            if (cmd.Cant > 0)
            {
                caUserName = dsUser.Tables[0].Rows[0]["UserName"].ToString();
                caOu = dsUser.Tables[0].Rows[0]["arNombre"].ToString();
                caEmail = dsUser.Tables[0].Rows[0]["Correo"].ToString();
            }

            string makeCertLine = Page_CreateByTrusted.MakeCertCommand(pUser, caUserName, caOu, caEmail, this.pStore, this.pAC);

            ProcessStartInfo makeCert = new ProcessStartInfo("cmd.exe", "/c " + makeCertLine);
            makeCert.WindowStyle = ProcessWindowStyle.Hidden;
            // Shell execution is needed for the "runas" elevation prompt.
            makeCert.UseShellExecute = true;
            makeCert.Verb = "runas";

            string strResult;
            try
            {
                FileInfo t = new FileInfo(CERT_LOG);
                if (t.Exists)
                {
                    t.Delete();
                }
                // Waits for each makecert run before moving to the next user. A cancelled prompt,
                // a missing log or any other exception counts as a failure and writes no audit
                // rows.
                Process.Start(makeCert).WaitForExit();
                using (StreamReader sr = new StreamReader(CERT_LOG))
                {
                    strResult = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return false;
            }
            // Case-sensitive substring test; any other log content is treated as success.
            if (strResult.Contains("lost") | strResult.Contains("failed") | strResult.Contains("cannot") | strResult.Contains("No file matching"))
            {
                return false;
            }

            // Same yyyyMMdd H:m format as the group page; the expiry recorded here is two years
            // ahead.
            string pTime = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString();
            DateTime wAño = DateTime.Now.AddYears(2);
            string fEmit = wAño.Year.ToString() + wAño.Month.ToString().PadLeft(2, '0') + wAño.Day.ToString().PadLeft(2, '0');
            object[] auditParam = new object[9];
            auditParam[0] = this.acpCompany;
            auditParam[1] = pTime;
            auditParam[2] = "CERT_TRU";
            auditParam[3] = "A";
            auditParam[4] = lbLoginName.Content;
            auditParam[5] = pUser;
            auditParam[6] = fEmit;
            // Truncated to 50 characters: a 60-character CA name keeps its first 50.
            auditParam[7] = this.pAC.Length > 50 ? this.pAC.Substring(0, 50) : this.pAC;
            auditParam[8] = CERT_CAPTION;
            cmInsertElement_app insTA = new cmInsertElement_app();
            // The CERT_TRU row is written before the serial lookup, so it exists even when no
            // serial is found.
            insTA.Insert_Element(this.acpConnStr, auditParam, "cynovo_TrustAudit", 9);

            // Número de serie del certificado creado
            string pSerial = "";
            X509Store sPublic = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            sPublic.Open(OpenFlags.ReadOnly);
            // Only currently valid certificates in CurrentUser\My are searched. The last subject
            // whose SERIALNUMBER ends in a space plus the user id wins, and pSerial stays empty if
            // none match.
            foreach (X509Certificate2 x509 in sPublic.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false))
            {
                foreach (string att in x509.Subject.Split(','))
                {
                    if (att.Contains("SERIALNUMBER") && att.Trim().EndsWith(" " + pUser.Trim()))
                    {
                        pSerial = x509.SerialNumber;
                    }
                }
            }
            sPublic.Close();

            auditParam = new object[9];
            auditParam[0] = this.acpCompany;
            auditParam[1] = pTime;
            auditParam[2] = "SIGN_DEAL";
            auditParam[3] = "P";
            auditParam[4] = pUser;
            auditParam[5] = "Certificado por Confianza";
            auditParam[6] = fEmit;
            auditParam[7] = pSerial;
            auditParam[8] = caEmail.Length > 50 ? caEmail.Substring(0, 50) : caEmail;
            cmInsertElement_app insTAa = new cmInsertElement_app();
            insTAa.Insert_Element(this.acpConnStr, auditParam, "cynovo_TrustAudit", 9);
            return true;
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            Uri pageHome = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(pageHome);
        }
    }
}
