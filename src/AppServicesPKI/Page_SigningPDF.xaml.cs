/*
 * Signs a PDF chosen by the user with a certificate from the current-user or local-machine store,
 * and writes the result to a new file. The constructor copies login, connection, site, version and
 * company values from Application.Current.Properties into labels and fields, and loads the client
 * logo from the site URL. buSign_Click relies on filePickerButtonPDF_Click having filled
 * openPicker, because it takes the source name and folder from that dialog rather than from the
 * text box. It checks the naming and folder choices, looks up the certificate, and calls
 * DeskTopSignerPDF.SignHashed. After a successful signature it writes an activity-log entry and a
 * nine-value trust audit row, then replaces the Sign button with the return button.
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
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Windows.Media.TextFormatting;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.X509;

namespace appServicesPKI
{
    /// <summary>
    /// Lógica de interacción para Page_SigningPDF.xaml
    /// </summary>
    public partial class Page_SigningPDF : Page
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
        /// Holds the output name. It starts as a bare file name and, once buSign_Click has chosen a
        /// folder, becomes the full output path passed to SignHashed.
        /// </summary>
        public string FileSigned;

        /// <summary>
        /// Kept as a field so buSign_Click can reuse FileName and SafeFileName from the last PDF
        /// selection made through the RoutedEventArgs click handler.
        /// </summary>
        public OpenFileDialog openPicker;

        public Page_SigningPDF()
        {
            this.InitializeComponent();
            
            // Application
            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];

            // Each value is cast to string, so a missing key gives null and a non-string value
            // throws InvalidCastException.
            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            acpVersion = (string)Application.Current.Properties["acpVersion"];
            acpCompany = (string)Application.Current.Properties["acpCompanyCode"];

            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            // The file name is appended directly to acpSiteURL, so the stored URL must end with a
            // slash for the logo address to be well formed.
            logo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;

            lbVersion.Content = acpVersion;

            CargaDDL = false;

            InitializeVariable();
        }

        /// <summary>
        /// Resets the page to its starting state: the message label is hidden, all three path boxes
        /// are emptied and the current-user certificate store is preselected.
        /// </summary>
        private void InitializeVariable()
        {
            lbMsg.Visibility = System.Windows.Visibility.Hidden;

            filePathSigned.Text = "";
            filePathTextBox.Text = "";
            filePathTextBox_Signed.Text = "";

            rbStoreUser.IsChecked = true;
        }

        private void filePickerButtonPDF_Click(object sender, EventArgs e)
        {
            // Shows a Windows Forms folder browser. A cancelled dialog leaves SelectedPath empty,
            // and the whitespace check then keeps the existing text.
            var m_Dialog = new System.Windows.Forms.FolderBrowserDialog();
            m_Dialog.ShowDialog();
            if (!string.IsNullOrWhiteSpace(m_Dialog.SelectedPath))
            {
                filePathTextBox.Text = m_Dialog.SelectedPath;
            }
        }

        // Select Directory Output
        private void buSignedSel_Click(object sender, EventArgs e)
        {
            // A cancelled dialog returns an empty SelectedPath, which the whitespace check ignores
            // so the folder chosen earlier is kept.
            var m_Dialog = new System.Windows.Forms.FolderBrowserDialog();
            m_Dialog.ShowDialog();
            if (!string.IsNullOrWhiteSpace(m_Dialog.SelectedPath))
            {
                filePathSigned.Text = m_Dialog.SelectedPath;
            }
        }

        private void filePickerButtonPDF_Click(object sender, RoutedEventArgs e)
        {
            lbMsg.Content = "";

            // A new dialog replaces any earlier one in openPicker, so buSign_Click always sees the
            // most recent PDF chosen here.
            openPicker = new OpenFileDialog();
            openPicker.Filter = "PDF Files|*.pdf;*.PDF";
            if (openPicker.ShowDialog() == true)
            {
                filePathTextBox.Text = openPicker.FileName;
            }
        }

        /// <summary>
        /// Checks the naming and folder options and builds the output path in FileSigned. Only when
        /// ok ends up true does it look up a certificate, sign the file and record the audit rows.
        /// </summary>
        private void buSign_Click(object sender, RoutedEventArgs e)
        {
            bool ok = false;
            if (filePathTextBox.Text != "")
            {
                // Agregado 2021-05-01 -----------------------------
                string FileSelectedName = openPicker.SafeFileName;
                string FileSelectedPath = openPicker.FileName;

                int DirLength = openPicker.FileName.Length;
                int NameLength = FileSelectedName.Length;

                // Cuts the bare file name off the end of the full path, which leaves the folder
                // with its trailing separator. For example, C:\Docs\a.pdf minus a.pdf gives
                // C:\Docs\.
                string FileSelectedDir = openPicker.FileName.Remove(DirLength - NameLength, NameLength);
                // -------------------------------------------------

                if (rbSameName.IsChecked == true && rbSameDirectory.IsChecked == true)
                {
                    // Keeping the same name in the same folder would make the output path equal to
                    // the input path, so this combination is rejected before any path is built.
                    lbMsg.Content = "Si el nombre es el mismo, debe elegir otro directorio de destino";
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    if (rbSignedName.IsChecked == true)
                    {
                        // Drops the last four characters, taken to be the .pdf extension, and
                        // appends _Signed.PDF. For example, contrato.pdf becomes
                        // contrato_Signed.PDF.
                        FileSigned = openPicker.SafeFileName.Remove(NameLength - 4, 4) + "_Signed.PDF";
                        filePathTextBox_Signed.Text = openPicker.SafeFileName.Remove(NameLength - 4, 4) + "_Signed.PDF";

                    }
                    else
                    {
                        FileSigned = FileSelectedName;
                        filePathTextBox_Signed.Text = FileSelectedName;
                    }

                    if (rbOtherDirectory.IsChecked == true)
                    {
                        // An output folder must be given and must exist. If either check fails, ok
                        // stays false and nothing is signed.
                        if (filePathSigned.Text != "")
                        {
                            DirectoryInfo dir = new DirectoryInfo(filePathSigned.Text);

                            if (!dir.Exists)
                            {
                                lbMsg.Content = "No existe el directorio especificado";
                                lbMsg.Foreground = Brushes.Red;
                                lbMsg.Visibility = System.Windows.Visibility.Visible;
                            }
                            else
                            {
                                FileSigned = filePathSigned.Text + "\\" + FileSigned;
                                ok = true;
                            }
                        }
                        else
                        {
                            lbMsg.Content = "Debe especificar un directorio de salida";
                            lbMsg.Foreground = Brushes.Red;
                            lbMsg.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                    else
                    {
                        // In the same-directory case the output goes next to the source file.
                        FileSigned = FileSelectedDir + "\\" + FileSigned;
                        ok = true;
                    }
                }

                if (ok)
                {
                    // Placement values passed to SignHashed. They stay zero for every location
                    // except A4BL, which sets all four to 1.
                    int Page_X = 0;
                    int Page_Y = 0;
                    int Width_mm = 0;
                    int Height_mm = 0;

                    string pdfLocation = "";
                    string certStore = "User";

                    // Each location radio button maps to a code. If none is checked, pdfLocation
                    // stays empty.
                    if (rbLocation1.IsChecked == true) { pdfLocation = "A4TL"; }
                    if (rbLocation2.IsChecked == true) { pdfLocation = "A4TR"; }
                    if(rbLocation3.IsChecked == true) 
                    { 
                        pdfLocation = "A4BL"; 
                        Page_X = 1;
                        Page_Y = 1;
                        Width_mm = 1;
                        Height_mm = 1;
                    }
                    if (rbLocation4.IsChecked == true) { pdfLocation = "A4BR"; }

                    if (filePathTextBox_Signed.Text != "")
                    {
                        if (rbStoreLocal.IsChecked == true)
                        {
                            certStore = "Local";
                        }

                        SeekerCert sc = new SeekerCert();

                        DeskTopSignerPDF signer = new DeskTopSignerPDF();
                        X509Certificate2 cert = null;
                        string retMsg = "";

                        try
                        {
                            // The certificate is looked up with empty filter arguments in the
                            // chosen store. Exceptions are shown in a message box, and signing
                            // goes ahead only if retMsg reads OK afterwards.
                            sc.Seek_Certificate("", "", certStore, false, out cert, out retMsg);
                        }
                        catch (Exception err)
                        {
                            System.Windows.MessageBox.Show("ERROR. " + err.Message, "Firma Electrónica", MessageBoxButton.OK, MessageBoxImage.Error);
                        }

                        if (retMsg == "OK")
                        {
                            string signStatus = "";

                            try
                            {
                                // Reads the source PDF from filePathTextBox.Text and writes
                                // FileSigned. The reason and location text boxes go through
                                // together with the location code and placement values. Only the
                                // returned string OK counts as success.
                                signStatus = signer.SignHashed(filePathTextBox.Text, FileSigned, cert, "", "",
                                                               tbReason.Text, tbLocation.Text, pdfLocation, "", "S/TSA", 0,
                                                               Page_X, Page_Y, Width_mm, Height_mm);
                            }
                            catch (Exception err)
                            {
                                MessageBox.Show("signStatus: " + signStatus);
                                // An exception becomes a status text, so the failure is shown in
                                // lbMsg through the non-OK branch.
                                signStatus = "Error firmando. " + err.Message;
                            }

                            if (signStatus == "OK")
                            {
                                #region Insert Audit
                                // Insert Audit
                                cmActivityLog actLog = new cmActivityLog();
                                // A failure here is only shown in a message box. The trust audit
                                // insert below still runs.
                                try
                                {
                                actLog.Insert_ActivityLog(acpConnStr, acpCompany, "0", DateTime.Now,
                                                        "PKI_User", "CYNOVO PKI SIGN PDF", FileSelectedName, 
                                                        "CynoVo PKI. Firma de Archivo PDF");
                                }
                                catch (Exception err)
                                {
                                    MessageBox.Show("ERROR. " + err.Message);
                                }
                                #endregion

                                #region Inserta en cynovo_TrustAudit de la BD
                                lbMsg.Content = "El archivo se firmó correctamente";
                                lbMsg.Foreground = Brushes.Green;
                                lbMsg.Visibility = System.Windows.Visibility.Visible;

                                // Hiding Sign prevents a second signature from this page. The
                                // return button is shown and moved to left offset 446.
                                buSign.Visibility = System.Windows.Visibility.Hidden;
                                buCancel.Visibility = System.Windows.Visibility.Visible;
                                Canvas.SetLeft(buCancel, 446);

                                // The date part is yyyyMMdd, but hour and minute are not
                                // zero-padded. For example, 9:05 is written as 9:5 after the date.
                                string fValidFrom = DateTime.Now.Year.ToString() + 
                                                    DateTime.Now.Month.ToString().PadLeft(2, '0') + 
                                                    DateTime.Now.Day.ToString().PadLeft(2, '0') + " " +
                                                    DateTime.Now.Hour.ToString() + ":" + 
                                                    DateTime.Now.Minute.ToString();

                                // fValidTo is the date five years ahead, in yyyyMMdd form with no
                                // time part.
                                DateTime dValidTo = DateTime.Now.AddYears(5);
                                string fValidTo = dValidTo.Year.ToString() +
                                                    dValidTo.Month.ToString().PadLeft(2, '0') + 
                                                    dValidTo.Day.ToString().PadLeft(2, '0');

                                // Nine values passed by position to Insert_Element together with
                                // the count 9, so the array length and that count must agree.
                                Object[] Valores = new Object[9];
                                {
                                    Valores[0] = acpCompany;
                                    Valores[1] = fValidFrom;
                                    Valores[2] = "SIGN_PDF";
                                    Valores[3] = "A";  //Aplicación de PKI
                                    Valores[4] = lbLoginName.Content;

                                    Valores[5] = cert.Subject;
                                    // Takes the CN value from the comma-separated subject. For
                                    // example, CN=Signer, O=Org gives Signer. If several parts
                                    // contain CN=, the last one wins; if none does, the whole
                                    // subject is kept.
                                    string[] subArr = cert.Subject.Split(',');
                                    for (int i = 0; i < subArr.Length; i++)
                                    {
                                        if (subArr[i].Contains("CN="))
                                        {
                                            Valores[5] = subArr[i].Replace("CN=", "").Trim();
                                        }
                                    }
                                    // The subject value is cut to its first 25 characters.
                                    if (Valores[5].ToString().Length > 25)
                                    {
                                        Valores[5] = Valores[5].ToString().Substring(0, 25);
                                    }

                                    Valores[6] = fValidTo;
                                    Valores[7] = cert.Issuer;
                                    // The issuer is cut to its first 50 characters.
                                    if (cert.Issuer.Length > 50)
                                    {
                                        Valores[7] = cert.Issuer.Substring(0, 50);
                                    }

                                    Valores[8] = filePathTextBox.Text;
                                    // The source path keeps its last 50 characters, so the file
                                    // name survives truncation. For example, a 70-character path
                                    // loses its first 20.
                                    if (filePathTextBox.Text.Length > 50)
                                    {
                                        Valores[8] = filePathTextBox.Text.Substring(filePathTextBox.Text.Length - 50, 50);
                                    }
                                }

                                cmInsertElement_app geb = new cmInsertElement_app();
                                try
                                {
                                geb.Insert_Element(acpConnStr, Valores, "cynovo_TrustAudit", 9);
                                }
                                catch (Exception err)
                                {
                                    MessageBox.Show("ERROR. " + err.Message);
                                }
                                #endregion
                            }
                            else
                            {
                                // Mensaje 1 marks a signing failure; Mensaje 2 below marks a
                                // failed certificate lookup.
                                lbMsg.Content = "Mensaje 1. " + signStatus;
                                lbMsg.Foreground = Brushes.Red;
                                lbMsg.Visibility = System.Windows.Visibility.Visible;
                            }
                        }
                        else
                        {
                            lbMsg.Content = "Mensaje 2. " + retMsg;
                            lbMsg.Foreground = Brushes.Red;
                            lbMsg.Visibility = System.Windows.Visibility.Visible;

                            // Unlike a signing failure, a failed certificate lookup also hides the
                            // Sign button.
                            buSign.Visibility = System.Windows.Visibility.Hidden;
                        }
                    }
                }
            }
            else
            {
                lbMsg.Content = "Debe seleccionar un archivo para firmar";
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Visibility = System.Windows.Visibility.Visible;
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
