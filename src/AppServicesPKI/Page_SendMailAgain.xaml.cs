/*
 * Lets an operator find a user of the current company by part of the surname, check that user's
 * name, id and mail address, and then give the user a new random numeric password that is
 * announced by mail. When the page is built, it copies session values such as the connection
 * strings, company code and site URL from Application.Current.Properties. A search fills cbUser,
 * choosing an entry loads the user's details into the text boxes, and buUpdate_Click reads the
 * notice texts, stores the hashed password and queues the mail as one head row plus one item row,
 * linked by a timestamp code. Every query goes through cmDB_app and shares the Str_Param and
 * Obj_Param buffers, so each query refills them just before its call.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Prng;

using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;

using System.ComponentModel;
using System.Windows.Threading;

namespace appServicesPKI
{
    /// <summary>
    /// Interaction logic for Page_SendMailAgain.xaml
    /// </summary>
    public partial class Page_SendMailAgain : Page
    {
        // Global Variable Definitions

        public int Cant_Param;
        /// <summary>
        /// Parameter names for the next cmDB_app call. Only the first Cant_Param entries belong to
        /// that call, and entries left from an earlier query stay in the array, so each query sets
        /// Cant_Param and refills indexes 0 to Cant_Param-1 right before calling.
        /// </summary>
        public string[] Str_Param = new string[60];
        /// <summary>
        /// Parameter values that match Str_Param by index. With 60 slots, a query that needs more
        /// than 60 parameters would throw IndexOutOfRangeException.
        /// </summary>
        public object[] Obj_Param = new Object[60];
        public string strDB;
        public DataSet dsDB;
        public cmDB_app cmd;

        public string connStr_root;

        public string pSiteFTPaddress;
        public string pSiteFTPpath;
        public string pSiteFTPuser;
        public string pSiteFTPpassword;

        // Aplicación
        public string acpSiteURL;
        public string acpConnStr;
        public string acpVersion;
        public string acpIssuerName;

        public string acpUserId;
        public string acpSiteFTPuser;
        public string acpSiteFTPpassword;
        public string acpSiteFTPaddress;
        public string acpSiteFTPpath;
        public string acpCompanyCode;
        public string acpOfficeCode;
        public string acpMDATA;

        public bool CargaDDL;

        public Process process;
        public X509Certificate2 certSelected;
        public bool wSelectedCert;

        public string signIssuer;

        /// <summary>
        /// Only GetHash uses this, to pick the salt length; the salt bytes themselves come from
        /// RNGCryptoServiceProvider.
        /// </summary>
        private static readonly Random random = new Random();           

        public int Cant_Firmados;
        public int porc = 0;

        public string UserLog;
        public BackgroundWorker worker = new BackgroundWorker();

        public Boolean ConfigExist;
        public object[] set_Document;

        public string pTSA;
        public string ResourceShare;

        public string acpSignReason;
        public string acpSignLocation;
        public string acpRole;
        public string acpDataLocalHelper;


        /// <summary>
        /// Copies the session values into fields and shows the login, database and version labels.
        /// A key that was never set reads as null, because the Properties indexer returns null for
        /// a missing key.
        /// </summary>
        public Page_SendMailAgain()
        {
            InitializeComponent();

            lbLoginName.Content = (string)System.Windows.Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)System.Windows.Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)System.Windows.Application.Current.Properties["acpDataBase"];

            acpSiteURL = (string)System.Windows.Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)System.Windows.Application.Current.Properties["acpConnStr"];
            acpVersion = (string)System.Windows.Application.Current.Properties["acpVersion"];

            // Cargar Logo Cliente
            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            // The URI must be absolute, so acpSiteURL has to be a full URL; the file name is
            // appended directly with no separator added.
            logo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;

            lbVersion.Content = acpVersion;

            acpSiteURL = (string)System.Windows.Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)System.Windows.Application.Current.Properties["acpConnStr"];
            acpVersion = (string)System.Windows.Application.Current.Properties["acpVersion"];

            acpUserId = (string)System.Windows.Application.Current.Properties["acpUserId"];
            acpSiteFTPuser = (string)System.Windows.Application.Current.Properties["acpSiteFTPuser"];
            acpSiteFTPpassword = (string)System.Windows.Application.Current.Properties["acpSiteFTPpassword"];
            acpSiteFTPaddress = (string)System.Windows.Application.Current.Properties["acpSiteFTPaddress"];
            acpSiteFTPpath = (string)System.Windows.Application.Current.Properties["acpSiteFTPpath"];
            acpCompanyCode = (string)System.Windows.Application.Current.Properties["acpCompanyCode"];
            acpOfficeCode = (string)System.Windows.Application.Current.Properties["acpOfficeCode"];
            acpMDATA = (string)System.Windows.Application.Current.Properties["acpMDATA"];

            acpSignReason = (string)System.Windows.Application.Current.Properties["acpSignReason"];
            acpSignLocation = (string)System.Windows.Application.Current.Properties["acpSignLocation"];
            acpRole = (string)System.Windows.Application.Current.Properties["acpRole"];
            acpDataLocalHelper = (string)System.Windows.Application.Current.Properties["acpDataLocalHelper"];

            InitializeVariable();
        }

        /// <summary>
        /// Puts the page in its search state, with the confirmation panel and user combo hidden.
        /// buCancelEnd sits at 640,315 until cbUser_SelectionChanged moves it below the
        /// confirmation panel.
        /// </summary>
        private void InitializeVariable()
        {
            this.cConfirm.Visibility = Visibility.Hidden;
            this.cComboUser.Visibility = Visibility.Hidden;
            Canvas.SetTop(buCancelEnd, 315);
            Canvas.SetLeft(buCancelEnd, 640);
        }

        private void buAccept_Click(object sender, RoutedEventArgs e)
        {
            this.cComboUser.Visibility = Visibility.Visible;
            // Disabling the button after one search stops a second search from adding a duplicate
            // set of entries, since cbUser.Items is never cleared.
            this.buAccept.IsEnabled = false;

            this.strDB = "SELECT idUser, concat(apellido,' ', nombre) as Name FROM secUsuarios " +
                "WHERE idEmpresa = @idEmpresa AND apellido LIKE @apellido ORDER BY Name DESC";
            this.cmd = new cmDB_app();
            this.Cant_Param = 2;
            this.Str_Param[0] = "@idEmpresa";
            this.Obj_Param[0] = acpCompanyCode ?? "";
            this.Str_Param[1] = "@apellido";
            // The % signs on both sides match the text anywhere in the surname. An empty box gives
            // %%, which matches every non-null surname in the company.
            this.Obj_Param[1] = "%" + tbAroxName.Text + "%";
            this.dsDB = this.cmd.dba_DataSet_Param(acpConnStr, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
            foreach (DataRow dr in this.dsDB.Tables[0].Rows)
            {

                ComboBoxItem item = new ComboBoxItem();
                item.Content = dr["Name"].ToString();
                // The Tag keeps idUser, so cbUser_SelectionChanged looks the user up by key rather
                // than by the displayed name.
                item.Tag = dr["idUser"].ToString();
                cbUser.Items.Add(item);
            }

            this.lbMsg.Content = "";
        }

        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the page without writing anything and goes back to Page_Principal.xaml.
            Uri uri = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(uri);
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this page.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Loads the chosen user's details and reveals the confirmation panel. The combo is
        /// disabled first, so the choice cannot change after this point.
        /// </summary>
        private void cbUser_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try 
            { 
                this.cbUser.IsEnabled = false;
                this.cConfirm.Visibility = Visibility.Visible;
                Canvas.SetTop(buCancelEnd, 655);
                Canvas.SetLeft(buCancelEnd, 644);
                ComboBoxItem selectedItem = (ComboBoxItem)cbUser.SelectedItem;

                // The inner JOIN returns no row for a user without a secUsrMail entry. In that
                // case Rows[0] throws, and the catch disables buUpdate and reports the error. If
                // the user has several mail rows, only the first is shown.
                this.strDB = "SELECT A.idUser as CUIL, concat(apellido,' ', nombre) as Name, B.Correo as eMail FROM secUsuarios A " +
                    "JOIN secUsrMail B ON B.idUser = A.idUser WHERE A.iduser = @idUser";
                this.cmd = new cmDB_app();
                this.Cant_Param = 1;
                this.Str_Param[0] = "@idUser";
                this.Obj_Param[0] = selectedItem.Tag.ToString();
                this.dsDB = this.cmd.dba_DataSet_Param(acpConnStr, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
                DataTable dt = this.dsDB.Tables[0];
                tbLastName.Text = dt.Rows[0]["Name"].ToString();
                // tbCUIL receives idUser under the alias CUIL, and buUpdate_Click later uses this
                // text as the key for the password update.
                tbCUIL.Text = dt.Rows[0]["CUIL"].ToString();
                tbMail.Text = dt.Rows[0]["eMail"].ToString();
            } 
            catch (Exception ex) 
            {
                buUpdate.IsEnabled = false;
                MessageBox.Show("Error seleccionando usuario. " + ex.Message, "CynoVo PKI", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Returns Base64 of SHA-512 over the UTF-8 text followed by the salt, with the salt
        /// appended after the 64 hash bytes. A checker can therefore take the bytes after the first
        /// 64 as the salt, pass them back in, and compare the results. For example, a 5-byte salt
        /// gives 64 + 5 = 69 bytes, which Base64 encodes as 92 characters.
        /// </summary>
        public static string GetHash(string plainText, Byte[] saltBytes = null)
        {
            if (saltBytes == null)
            {
                int minSaltSize = 4;
                int maxSaltSize = 8;

                // Random.Next excludes its upper bound, so the salt is 4 to 7 bytes long.
                saltBytes = new byte[random.Next(minSaltSize, maxSaltSize)];

                RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

                // GetNonZeroBytes gives every salt byte a value from 1 to 255.
                rng.GetNonZeroBytes(saltBytes);
            }

            Byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            Byte[] plainTextWithSaltBytes = new byte[plainTextBytes.Length + saltBytes.Length];

            for (int i = 0; i < plainTextBytes.Length; i++)
            {
                plainTextWithSaltBytes[i] = plainTextBytes[i];
            }

            for (int i = 0; i < saltBytes.Length; i++)
            {
                plainTextWithSaltBytes[plainTextBytes.Length + i] = saltBytes[i];
            }

            SHA512Managed hash = new SHA512Managed();

            Byte[] hashBytes = hash.ComputeHash(plainTextWithSaltBytes);

            Byte[] hashWithSaltBytes = new byte[hashBytes.Length + saltBytes.Length];

            for (int i = 0; i < hashBytes.Length; i++)
            {
                hashWithSaltBytes[i] = hashBytes[i];
            }

            for (int i = 0; i < saltBytes.Length; i++)
            {
                hashWithSaltBytes[hashBytes.Length + i] = saltBytes[i];
            }

            string hashValue = Convert.ToBase64String(hashWithSaltBytes);

            return hashValue;

        }

        /// <summary>
        /// Writes the given value into Password exactly as received, and sets DiasCambioPass to 1
        /// in the same statement. The one call on this page passes the hash, not the plain number.
        /// </summary>
        public void CambiarPassUsuario(string idUser, string Password)
        {
            this.strDB = "UPDATE secUsuarios SET Password=@Password, DiasCambioPass=1 WHERE idUser=@idUser;";
            this.cmd = new cmDB_app();
            this.Cant_Param = 2;
            this.Str_Param[0] = "@Password";
            this.Obj_Param[0] = Password;
            this.Str_Param[1] = "@idUser";
            this.Obj_Param[1] = idUser;

            this.cmd.dba_NonQuery_Param(acpConnStr, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
        }

        /// <summary>
        /// Runs the reset in a fixed order: read the four notice texts, create and hash a random
        /// number, store the hash, then queue the head and item mail rows. Any failure to read a
        /// text returns before the password changes. The label shows green only if every step
        /// succeeded.
        /// </summary>
        private void buUpdate_Click(object sender, RoutedEventArgs e)
        {
            bool result = true;

            string connStr_cynovo = (string)System.Windows.Application.Current.Properties["acpConnStrMail"];

            // generar la fecha_hora_ser
            string prFecha_Hora_Seg = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') +
                 "-" + DateTime.Now.Hour.ToString().PadLeft(2, '0') + DateTime.Now.Minute.ToString().PadLeft(2, '0') + DateTime.Now.Second.ToString().PadLeft(2, '0');

            // Obtengo el subject
            string MailSubject = "";
            // The four notice texts are rows of idParam 801 for this company, told apart by
            // idOrden: 11 is the subject, 12 the sender name, 13 the subtitle and 14 the body.
            this.strDB = "SELECT Texto FROM secParam WHERE idParam = @idParam AND idOrden = @idOrden AND idEmpresa = @idEmpresa";
            this.cmd = new cmDB_app();
            this.Cant_Param = 3;
            this.Str_Param[0] = "@idParam";
            this.Obj_Param[0] = 801;
            this.Str_Param[1] = "@idOrden";
            this.Obj_Param[1] = 11;
            this.Str_Param[2] = "@idEmpresa";
            this.Obj_Param[2] = acpCompanyCode;
            try
            {
                // A failed read only clears result here; the check before the password change is
                // what stops the run. A DBNull value fails the string cast and also lands in this
                // catch.
                MailSubject = (string)this.cmd.dba_Escalar_Param(acpConnStr, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
            }
            catch (Exception)
            {
                result = false;
            }

            // Obtengo el FromName
            string MailFromName = "";
            this.strDB = "SELECT Texto FROM secParam WHERE idParam = @idParam AND idOrden = @idOrden AND idEmpresa = @idEmpresa";
            this.cmd = new cmDB_app();
            this.Cant_Param = 3;
            this.Str_Param[0] = "@idParam";
            this.Obj_Param[0] = 801;
            this.Str_Param[1] = "@idOrden";
            this.Obj_Param[1] = 12;
            this.Str_Param[2] = "@idEmpresa";
            this.Obj_Param[2] = acpCompanyCode;
            try
            {
                MailFromName = (string)this.cmd.dba_Escalar_Param(acpConnStr, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
            }
            catch (Exception)
            {
                result = false;
            }

            // Obtengo el Subtitulo
            string MailSubTitle = "";
            this.strDB = "SELECT Texto FROM secParam WHERE idParam = @idParam AND idOrden = @idOrden AND idEmpresa = @idEmpresa";
            this.cmd = new cmDB_app();
            this.Cant_Param = 3;
            this.Str_Param[0] = "@idParam";
            this.Obj_Param[0] = 801;
            this.Str_Param[1] = "@idOrden";
            this.Obj_Param[1] = 13;
            this.Str_Param[2] = "@idEmpresa";
            this.Obj_Param[2] = acpCompanyCode;
            try
            {
                MailSubTitle = (string)this.cmd.dba_Escalar_Param(acpConnStr, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
            }
            catch (Exception)
            {
                result = false;
            }

            byte[] numeroBytes = new byte[4];
            using (RNGCryptoServiceProvider rngNumero = new RNGCryptoServiceProvider())
            {
                rngNumero.GetBytes(numeroBytes);
            }
            // Masking with int.MaxValue clears the sign bit, so the new password is a number from
            // 0 to 2147483647. For example, bytes that read as -1 become 2147483647.
            int numero = BitConverter.ToInt32(numeroBytes, 0) & int.MaxValue;

            // Only this hash goes into secUsuarios. The plain number appears only in this method
            // and in the mail body built below.
            string passToken = LogicaDeNegocio.PasswordUtil.GetHash(numero.ToString());

            // Obtengo el Mensaje
            string MailMessage = "";
            this.strDB = "SELECT Texto FROM secParam WHERE idParam = @idParam AND idOrden = @idOrden AND idEmpresa = @idEmpresa";
            this.cmd = new cmDB_app();
            this.Cant_Param = 3;
            this.Str_Param[0] = "@idParam";
            this.Obj_Param[0] = 801;
            this.Str_Param[1] = "@idOrden";
            this.Obj_Param[1] = 14;
            this.Str_Param[2] = "@idEmpresa";
            this.Obj_Param[2] = acpCompanyCode;
            try
            {
                MailMessage = (string)this.cmd.dba_Escalar_Param(acpConnStr, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
            }
            catch (Exception)
            {
                result = false;
            }

            // Sin los textos del aviso el correo no llevaría la clave nueva: la clave no se cambia
            if (!result || MailSubject == null || MailFromName == null || MailSubTitle == null || MailMessage == null)
            {
                this.lbMsg.Foreground = Brushes.Red;
                this.lbMsg.Content = "El proceso ha finalizado con errores: no se pudieron leer los textos del aviso (secParam 801), la clave no se cambió";
                return;
            }
            // From here on the new password is stored; the mail inserts below do not undo it if
            // they fail.
            CambiarPassUsuario(tbCUIL.Text, passToken);
            // The placeholder XXXXXXXX in the body text is replaced by the plain number. A body
            // without the placeholder reaches the user with no password in it, yet the change
            // above still takes place.
            MailMessage = MailMessage.Replace("XXXXXXXX", numero.ToString());

            // Inserto en HeadSendingMails
            this.strDB = "INSERT INTO cynovo_HeadSendingMails (hsmProcessCode, hsmCompany, hsmSubject, hsmFromName, hsmSubTitle, hsmMessage, hsmURLlogo, hsmStatus) " +
                "VALUES (@hsmProcessCode, @hsmCompany, @hsmSubject, @hsmFromName, @hsmSubTitle, @hsmMessage, @hsmURLlogo, @hsmStatus)";
            cmDB_app cmd2 = new cmDB_app();
            this.Cant_Param = 8;
            this.Str_Param[0] = "@hsmProcessCode";
            // The same timestamp code goes into the item row as ismProcessCode, and that code is
            // what links the two rows.
            this.Obj_Param[0] = prFecha_Hora_Seg;
            this.Str_Param[1] = "@hsmCompany";
            this.Obj_Param[1] = Convert.ToDecimal(acpCompanyCode);
            this.Str_Param[2] = "@hsmSubject";
            this.Obj_Param[2] = MailSubject;
            this.Str_Param[3] = "@hsmFromName";
            this.Obj_Param[3] = MailFromName;
            this.Str_Param[4] = "@hsmSubTitle";
            this.Obj_Param[4] = MailSubTitle;
            this.Str_Param[5] = "@hsmMessage";
            this.Obj_Param[5] = MailMessage + "<br /><br /><a href=" + acpSiteURL + ">presione aquí para ingresar</a>";
            this.Str_Param[6] = "@hsmURLlogo";
            BitmapImage logo = new BitmapImage();
            try
            {
                logo.BeginInit();
                // The company code is left-padded to six digits, so code 42 gives LogoE000042.png.
                // If building the image throws, the catch stores the path of LogoE000000.png
                // instead.
                logo.UriSource = new Uri(acpSiteURL + "/Contexto/Images/LogoE" + acpCompanyCode.PadLeft(6, '0') + ".png", UriKind.Absolute);
                logo.EndInit();
                this.Obj_Param[6] = acpSiteURL + "/Contexto/Images/LogoE" + acpCompanyCode.PadLeft(6, '0') + ".png";
            }
            catch (Exception)
            {
                logo.BeginInit();
                logo.UriSource = new Uri(acpSiteURL + "/Contexto/Images/LogoE000000.png", UriKind.Absolute);
                logo.EndInit();
                this.Obj_Param[6] = acpSiteURL + "/Contexto/Images/LogoE000000.png";
            }
            this.Str_Param[7] = "@hsmStatus";
            this.Obj_Param[7] = "N";
            try
            {
                // The mail rows go to the database named by acpConnStrMail, not to acpConnStr,
                // which holds the users and the notice texts.
                cmd2.dba_NonQuery_Param(connStr_cynovo, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
            }
            catch (Exception ex)
            {
                result = false;
                MessageBox.Show("Error HeadSendingMails. " + ex.Message, "CynoVo PKI Reenvío de aviso para firma de documentos", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Inserto en ItemSendingMails, si se insertó su cabecera
            if (result)
            try
            {
                // result can only be false here when the head insert failed, because every earlier
                // failure returned before the password change.
                this.strDB = "INSERT INTO cynovo_ItemSendingMails (ismProcessCode, ismName, ismMail) " +
                   "VALUES (@ismProcessCode, @ismName, @ismMail)";
                cmDB_app cmd3 = new cmDB_app();
                this.Cant_Param = 3;
                this.Str_Param[0] = "@ismProcessCode";
                this.Obj_Param[0] = prFecha_Hora_Seg;
                this.Str_Param[1] = "@ismName";
                this.Obj_Param[1] = tbLastName.Text;
                this.Str_Param[2] = "@ismMail";
                this.Obj_Param[2] = tbMail.Text;

                cmd3.dba_NonQuery_Param(connStr_cynovo, this.strDB, this.Cant_Param, this.Str_Param, this.Obj_Param);
            }
            catch (Exception ex)
            {
                result = false;
                MessageBox.Show("Error ItemSendingMails. " + ex.Message + " Empresa: " + acpCompanyCode + " Cliente: " + tbCUIL.Text, "CynoVo PKI Reenvío de aviso para firma de documentos", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // buUpdate is hidden whatever the outcome, so this page cannot repeat the change for
            // the same selection.
            this.buUpdate.Visibility = Visibility.Hidden;

            Canvas.SetLeft(buCancelEnd, 460);
            if (result)
            {
                this.lbMsg.Foreground = Brushes.Green;
                this.lbMsg.Content = "El proceso ha finalizado correctamente";
            }
            else
            {
                this.lbMsg.Foreground = Brushes.Red;
                this.lbMsg.Content = "El proceso ha finalizado con errores";
            }
        }
    }
}
