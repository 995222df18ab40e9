/*
 * Imports a password-protected PFX file into the current user's or local machine's certificate
 * store and records the import in the cynovo_TrustAudit table. The constructor reads login,
 * connection, version and company data from the application's shared properties and loads the
 * client logo from the site URL. The file picker fills filePathPFX. buImPFX_Click then checks the
 * path and password, loads the certificate, adds it to the chosen store and inserts a nine-value
 * audit row through cmInsertElement_app. The import button is hidden once the store write
 * succeeds, and the error handler reads that state to tell a failed import from a failed audit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace appServicesPKI
{
    /// <summary>
    /// Lógica de interacción para Page_CreateByImport.xaml
    /// </summary>
    public partial class Page_CreateByImport : Page
    {
        public int Cant_Param;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public string strDB;
        public System.Data.DataSet dsDB;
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
        /// Holds the certificate loaded by buImPFX_Click. Its Subject and Issuer feed the audit
        /// row.
        /// </summary>
        public X509Certificate2 certificate;

        public Page_CreateByImport()
        {
            InitializeComponent();

            // AGREGAR PARA LAS APPLICACIONES .NET
            lbLoginName.Content = (string)System.Windows.Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)System.Windows.Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)System.Windows.Application.Current.Properties["acpDataBase"];
            this.acpSiteURL = (string)System.Windows.Application.Current.Properties["acpSiteURL"];
            this.acpConnStr = (string)System.Windows.Application.Current.Properties["acpConnStr"];
            this.acpVersion = (string)System.Windows.Application.Current.Properties["acpVersion"];
            this.acpCompany = (string)System.Windows.Application.Current.Properties["acpCompanyCode"];

            System.Windows.Media.Imaging.BitmapImage logo = new System.Windows.Media.Imaging.BitmapImage();
            logo.BeginInit();
            // As on the other pages, acpSiteURL must be an absolute URI ending in a separator for
            // the appended file name to resolve.
            logo.UriSource = new System.Uri(this.acpSiteURL + "LogoClienteServices.png", System.UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;

            this.lbVersion.Content = this.acpVersion;
            this.CargaDDL = false;

            InitializeVariable();
        }

        private void InitializeVariable()
        {
            // The page starts with no message, no file and an empty password, all of which the
            // checks in buImPFX_Click reject.
            this.lbMsg.Visibility = Visibility.Hidden;
            filePathPFX.Text = "";
            tbPFXpassword.Password = "";
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        private void buImPFXcancel_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            Uri uri = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(uri);
        }

        private void filePickerPFX_Click(object sender, RoutedEventArgs e)
        {
            this.lbMsg.Content = "";
            // Only .pfx files are offered. Cancelling the dialog leaves the previous path in
            // place.
            var dlg = new OpenFileDialog
            {
                Filter = "pfx Files|*.pfx;*.PFX"
            };

            var result = dlg.ShowDialog();
            if (result == true)
            {
                filePathPFX.Text = dlg.FileName;
            }
        }

        private void buImPFX_Click(object sender, RoutedEventArgs e)
        {
            // The path is checked before the password, so an empty path reports the missing file
            // even when the password is also empty.
            if (this.filePathPFX.Text != "")
            {
                if (this.tbPFXpassword.Password != "")
                {
                    // A parameterless X509Store opens the current user's personal store. It is
                    // replaced when one of the location options is checked.
                    X509Store store = new X509Store();

                    if (rbStoreUserPFX.IsChecked.Value) {
                        store = new X509Store(StoreLocation.CurrentUser);
                    }
                    if (rbStoreLocalPFX.IsChecked.Value)
                    {
                        store = new X509Store(StoreLocation.LocalMachine);
                    }

                    try
                    {
                        // PersistKeySet keeps the private key stored after this object is gone,
                        // and the key set flag follows the chosen store so machine certificates
                        // get machine keys. A wrong password makes this constructor throw before
                        // anything is added.
                        certificate = new X509Certificate2(this.filePathPFX.Text, this.tbPFXpassword.Password,
                            X509KeyStorageFlags.PersistKeySet | (rbStoreLocalPFX.IsChecked.Value ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet));
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(certificate);
                        store.Close();

                        this.lbMsg.Visibility = Visibility.Visible;
                        this.lbMsg.Foreground = System.Windows.Media.Brushes.Green;
                        this.lbMsg.Content = "El Certificado se ha creado correctamente";
                        // Hiding the import button marks the certificate as stored. The catch
                        // block relies on this to tell an audit failure from an import failure.
                        this.buImPFX.Visibility = Visibility.Hidden;

                        // Crear la variable de auditoria (tabla cynovo_TrustAudit)
                        DateTime dtFecha = new DateTime(2099, 12, 31);
                        // The audit timestamp is yyyyMMdd plus unpadded hour and minute, so 9:05
                        // becomes "9:5".
                        string strFecha = System.DateTime.Now.Year.ToString() + System.DateTime.Now.Month.ToString().PadLeft(2, '0') + System.DateTime.Now.Day.ToString().PadLeft(2, '0') + " " + System.DateTime.Now.Hour.ToString() + ":" + System.DateTime.Now.Minute.ToString();

                        object[] cElement = new object[9];
                        cElement[0] = acpCompany;
                        cElement[1] = strFecha;
                        cElement[2] = "CERT_IMPO";
                        cElement[3] = "I";
                        cElement[4] = this.lbLoginName.Content;
                        cElement[5] = certificate.Subject;
                        // Subject is cut to 25 characters and Issuer to 50 before insertion.
                        if (certificate.Subject.Length > 25)
                        {
                            cElement[5] = certificate.Subject.Substring(0, 25);
                        }
                        // The seventh value is the fixed far-future date from dtFecha, in yyyyMMdd
                        // form.
                        cElement[6] = dtFecha.Year.ToString() + dtFecha.Month.ToString().PadLeft(2, '0') + dtFecha.Day.ToString().PadLeft(2, '0');
                        cElement[7] = certificate.Issuer;
                        if (certificate.Issuer.Length > 50)
                        {
                            cElement[7] = certificate.Issuer.Substring(0, 50);
                        }
                        cElement[8] = "Certificado por Importación";

                        cmInsertElement_app insElement = new cmInsertElement_app();
                        // Insert_Element receives the nine values in order plus the count 9, so
                        // adding a value means changing the array size and the count together.
                        insElement.Insert_Element(this.acpConnStr, cElement, "cynovo_TrustAudit", 9);
                    }
                    catch (Exception ex)
                    {
                        this.lbMsg.Visibility = Visibility.Visible;
                        this.lbMsg.Foreground = System.Windows.Media.Brushes.Red;
                        this.lbMsg.Content = "Error al guardar. La contraseña no es correcta o no tiene permisos para el almacén seleccionado";
                        // The button is hidden only after store.Add succeeded, so reaching this
                        // branch means the exception came from the audit insert.
                        if (this.buImPFX.Visibility == Visibility.Hidden)
                        {
                            // El certificado ya se importó: lo que falló es la auditoría
                            this.lbMsg.Content = "El Certificado se ha creado correctamente, pero no se registró la auditoría. " + ex.Message;
                        }
                    }
                }
                else
                {
                    this.lbMsg.Visibility = Visibility.Visible;
                    this.lbMsg.Foreground = System.Windows.Media.Brushes.Red;
                    this.lbMsg.Content = "Debe colocar la contraseña de protección";
                }
            }
            else
            {
                this.lbMsg.Visibility = Visibility.Visible;
                this.lbMsg.Foreground = System.Windows.Media.Brushes.Red;
                this.lbMsg.Content = "Debe seleccionar el archivo a importar";
            }
        }

        private void buExit_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            // Ends the whole application, like gfOut.
            System.Windows.Application.Current.Shutdown();
        }

    }
}
