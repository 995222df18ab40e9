/*
 * Signs an XML file chosen by the user with a certificate from the current-user or local-machine
 * store. As soon as a file is picked, the output path is set to the same folder with _Signed
 * inserted before the extension. buSign_Click looks up the certificate and calls
 * SignerDoc.SignNowXML. On success it records a SIGN_XML row in the trust audit table, built the
 * same way as on the PDF page. Almost the whole sign handler runs inside one try, so unexpected
 * exceptions end in a single message box titled FIRMA DE ARCHIVO XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.IO;
using System.Data;

namespace appServicesPKI
{
    /// <summary>
    /// Lógica de interacción para Page_SigningXML.xaml
    /// </summary>
    public partial class Page_SigningXML : Page
    {
        // Para SQL y cConectarSQL
        public int Cant_Param;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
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
        public string acpCompany;
        public bool CargaDDL;

        /// <summary>
        /// Full output path. It is set only by filePickerButton_Click, and buSign_Click uses it
        /// unchanged.
        /// </summary>
        public string FileSigned;

        public Page_SigningXML()
        {
            this.InitializeComponent();
            
            // Application
            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];

            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            acpVersion = (string)Application.Current.Properties["acpVersion"];
            acpCompany = (string)Application.Current.Properties["acpCompanyCode"];

            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;

            lbVersion.Content = acpVersion;

            CargaDDL = false;

            InitializeVariable();
        }

        /// <summary>
        /// Hides the message, clears both path boxes and preselects the current-user certificate
        /// store.
        /// </summary>
        private void InitializeVariable()
        {
            lbMsg.Visibility = System.Windows.Visibility.Hidden;

            filePathTextBox.Text = "";
            filePathTextBox_1.Text = "";

            rbStoreUser.IsChecked = true;
        }

        private void filePickerButton_Click(object sender, RoutedEventArgs e)
        {
            lbMsg.Content = "";

            // The dialog is local here, because the output path is worked out right away instead
            // of later in buSign_Click.
            OpenFileDialog openPicker = new OpenFileDialog();
            openPicker.Filter = "xml Files|*.xml;*.XML";
            if (openPicker.ShowDialog() == true)
            {
                filePathTextBox.Text = openPicker.FileName;

                FileSigned = openPicker.FileName;

                // FileInfo.Extension includes the dot, so its length is removed from both the bare
                // name and the full path before _Signed is appended. For example, pedido.xml
                // becomes pedido_Signed.xml in the same folder.
                FileInfo ArchPath = new FileInfo(FileSigned);
                string Extension = ArchPath.Extension;

                int NameLength = openPicker.SafeFileName.Length;
                int ExtensionLength = Extension.Length;
                filePathTextBox_1.Text = openPicker.SafeFileName.Remove(NameLength - ExtensionLength, ExtensionLength) + "_Signed" + Extension;

                int fDirLength = openPicker.FileName.Length;
                FileSigned = openPicker.FileName.Remove(fDirLength - ExtensionLength, ExtensionLength) + "_Signed" + Extension;
            }
        }



        /// <summary>
        /// Requires a chosen file, looks up a certificate in the selected store, signs the file,
        /// and on success shows the result and writes the audit row. Any exception not caught
        /// further in is reported by the outer catch.
        /// </summary>
        private void buSign_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string certStore = "User";
                if(filePathTextBox.Text != "")
                {
                    if (rbStoreLocal.IsChecked == true)
                    {
                        certStore = "Local";
                    }

                    SeekerCert sc = new SeekerCert();
                    SignerDoc signXML = new SignerDoc();

                    X509Certificate2 cert = null;
                    string retMsg = "";

                    // Unlike the PDF page, an exception from the lookup is not caught here. It
                    // goes to the outer catch and skips the status label.
                    sc.Seek_Certificate("", "", certStore, false, out cert, out retMsg);

                    if (retMsg == "OK")
                    {
                        string SignMsg = "";

                        // SignNowXML returns true on success and gives a message in SignMsg either
                        // way. That message is shown in green on success and in red on failure.
                        if(signXML.SignNowXML(cert, filePathTextBox.Text, FileSigned, out SignMsg) == true)
                        {
                            // The audit insert shares this try with the screen updates, so a
                            // database error is shown in a message box after the success message
                            // is already on screen.
                            try
                            {
                                lbMsg.Content = SignMsg;
                                lbMsg.Foreground = Brushes.Green;
                                lbMsg.Visibility = System.Windows.Visibility.Visible;

                                buSign.Visibility = System.Windows.Visibility.Hidden;
                                buCancel.Visibility = System.Windows.Visibility.Visible;
                                // The return button takes the Sign button's place at left offset
                                // 471.
                                Canvas.SetLeft(buCancel, 471);

                                #region Inserta en cynovo_TrustAudit de la BD
                                // Same formats as the PDF page: yyyyMMdd plus hour and minute
                                // without padding, and an end date five years ahead.
                                string fValidFrom = DateTime.Now.Year.ToString() + 
                                                    DateTime.Now.Month.ToString().PadLeft(2, '0') + 
                                                    DateTime.Now.Day.ToString().PadLeft(2, '0') + " " +
                                                    DateTime.Now.Hour.ToString() + ":" + 
                                                    DateTime.Now.Minute.ToString();

                                DateTime dValidTo = DateTime.Now.AddYears(5);
                                string fValidTo = dValidTo.Year.ToString() +
                                                    dValidTo.Month.ToString().PadLeft(2, '0') + 
                                                    dValidTo.Day.ToString().PadLeft(2, '0');

                                Object[] Valores = new Object[9];
                                {
                                    Valores[0] = acpCompany;
                                    Valores[1] = fValidFrom;
                                    Valores[2] = "SIGN_XML";
                                    Valores[3] = "A";  //Aplicación de PKI
                                    Valores[4] = lbLoginName.Content;

                                    // Keeps the value of the last subject part containing CN=, or
                                    // the whole subject if there is none, then cuts it to 25
                                    // characters.
                                    Valores[5] = cert.Subject;
                                    string[] subArr = cert.Subject.Split(',');
                                    for (int i = 0; i < subArr.Length; i++)
                                    {
                                        if (subArr[i].Contains("CN="))
                                        {
                                            Valores[5] = subArr[i].Replace("CN=", "").Trim();
                                        }
                                    }
                                    if (Valores[5].ToString().Length > 25)
                                    {
                                        Valores[5] = Valores[5].ToString().Substring(0, 25);
                                    }

                                    Valores[6] = fValidTo;
                                    Valores[7] = cert.Issuer;
                                    if (cert.Issuer.Length > 50)
                                    {
                                        Valores[7] = cert.Issuer.Substring(0, 50);
                                    }

                                    // Keeps the last 50 characters of the source path so the file
                                    // name is preserved.
                                    Valores[8] = filePathTextBox.Text;
                                    if (filePathTextBox.Text.Length > 50)
                                    {
                                        Valores[8] = filePathTextBox.Text.Substring(filePathTextBox.Text.Length - 50, 50);
                                    }
                                }

                                cmInsertElement_app geb = new cmInsertElement_app();
                                geb.Insert_Element(acpConnStr, Valores, "cynovo_TrustAudit", 9);
                                #endregion
                            }
                            catch (Exception err)
                            {
                                System.Windows.MessageBox.Show("ERROR. " + err.Message);
                            }
                        }
                        else
                        {
                            lbMsg.Content = SignMsg;
                            lbMsg.Foreground = Brushes.Red;
                            lbMsg.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                    else
                    {
                        lbMsg.Content = retMsg;
                        lbMsg.Foreground = Brushes.Red;
                        lbMsg.Visibility = System.Windows.Visibility.Visible;

                        // A failed certificate lookup hides the Sign button.
                        buSign.Visibility = System.Windows.Visibility.Hidden;
                    }
                }
                else
                {
                    lbMsg.Content = "Debe seleccionar un documento para firmar";
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch (Exception err)
            {
                System.Windows.MessageBox.Show("Se ha producido un error de proceso. " + err.Message, "FIRMA DE ARCHIVO XML");
            }
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this page.
            Application.Current.Shutdown();
        }

        // Return a Home Window
        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            // Navigates the hosting frame back to the main page using a relative XAML URI.
            Uri resourceLocator = new Uri("Page_Principal.xaml", UriKind.Relative);
            NavigationService.Navigate(resourceLocator);
        }

        private void buExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
