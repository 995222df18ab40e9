using System;
using System.Data;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace appServicesPKI{
    /// <summary>
    /// Lógica de interacción para Page_MassiveImport.xaml
    /// </summary>
    public partial class Page_MassiveImport : Page{
        public int Cant_Param = 0;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];

        public string strDB;	            // Nombre de la Base de Datos MSSql Server
        public DataSet dsDB;		        // DataSet 
        public cmDB_app cmd;        	    // Acceso a la base de datos cmDB

        public string connStr_root;         // Cadena de conexión a SQL SERVER con la instancia
        public string pSiteFTPaddress;      // Dirección del sitio FTP (id) en AppServices
        public string pSiteFTPpath;         // Aplicación FTP del sitio FTP en AppServices
        public string pSiteFTPuser;         // Usuario en FTP del sitio FTP en AppServices
        public string pSiteFTPpassword;     // Clave en FTP del sitio FTP en AppServices
        public string acpSiteURL;           // Dirección del sitio FTP (url) en AppServices
        public string acpConnStr;           // Cadena de conexión a SQL SERVER sobre la Base de Datos
        public string acpVersion;           // Versión de la Aplicación
        public string acpCompany;
        public bool CargaDDL;               // Control de recarga de DDLs

        // PKI Helper
        public X509Certificate2 cert;

        public Page_MassiveImport(){
            InitializeComponent();
            // Nombre del Usuario Logoneado
            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];
            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            acpVersion = (string)Application.Current.Properties["acpVersion"];
            acpCompany = (string)Application.Current.Properties["acpCompanyCode"];

            BitmapImage logo = new BitmapImage();
            // BitmapImage.UriSource must be in a BeginInit/EndInit block.
            logo.BeginInit();
            logo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            logo.EndInit();
            // Set the image source.
            ImageClient.Source = logo;

            lbVersion.Content = acpVersion;

            CargaDDL = false;

            // inicializa los controles
            InitializeVariable();

        }

        private void InitializeVariable(){
            lbMsg.Visibility    = Visibility.Hidden;
            lb43.Visibility     = Visibility.Hidden;
            lb44.Visibility     = Visibility.Hidden;
            lb45.Visibility     = Visibility.Hidden;
            lb44_nro.Visibility = Visibility.Hidden;
            lb45_nro.Visibility = Visibility.Hidden;

            tbDir.Text = "";
            tbPassword.Password = "";
        }

        private void buImport_Click(object sender, RoutedEventArgs e){
            // The trailing separator lets file names be appended directly to dir.
            string dir = tbDir.Text + @"\";
            var folder = new DirectoryInfo(dir);

            if (tbDir.Text==""){
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "Debe definir un directorio de Entrada.";
                return;
            }
            if (!folder.Exists){
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "No existe el directorio de Entrada especificado.";
                return;
            }
            if (tbPassword.Password==""){
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "Debe colocar la contraseña con la que está protegida la Clave Privada.";
                return;
            }

            int countOK = 0;
            int countBad = 0;
            string strPassword = tbPassword.Password;

            // The parameterless store is the current user's personal store, which is used when
            // neither radio is checked.
            X509Store store = new X509Store();
            if (rb_IStoreUser.IsChecked == true){
                // Open the personal store for the current user.
                store = new X509Store(StoreLocation.CurrentUser);
            }
            if (rb_IStoreLocal.IsChecked == true){
                // Open the personal store for the current machine.
                store = new X509Store(StoreLocation.LocalMachine);
            }
            store.Open(OpenFlags.ReadOnly);

            var directory = new DirectoryInfo(dir);
            // Every file is tried whatever its extension; a non-PFX file or a wrong password
            // raises CryptographicException and is counted as failed.
            foreach(FileInfo file in directory.GetFiles("*.*")){
                try{
                    X509Certificate2Collection collection = new X509Certificate2Collection();
                    // Exportable lets the key be exported again later. PersistKeySet keeps the
                    // private key after the collection is gone, so the store entry keeps its key.
                    // MachineKeySet or UserKeySet places the key to match the target store.
                    collection.Import(dir + file.Name, tbPassword.Password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet |
                        (rb_IStoreLocal.IsChecked == true ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet));
                    int count = collection.Count;

                    // Only the last certificate in the file is added; any other certificates in
                    // the same PFX are not.
                    cert = collection[count-1];

                    // Each file reopens the store read-write just for its Add and closes it again.
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                    store.Close();
                    countOK++;
                }
                catch (System.Security.Cryptography.CryptographicException){
                    countBad++;
                }
            }
            store.Close();

            // The total counts every file in the folder, since each one ends as either a success
            // or a failure.
            int total = countOK + countBad;
            lbMsg.Foreground = Brushes.Green;
            lbMsg.Visibility = Visibility.Visible;
            lbMsg.Content = total.ToString() + " Certificados Procesados";
            buImport.Visibility = Visibility.Hidden;
            lb44_nro.Content = countOK.ToString();
            lb45_nro.Content = countBad.ToString();
            lb44_nro.Visibility = Visibility.Visible;
            lb45_nro.Visibility = Visibility.Visible;
            lb43.Visibility = Visibility.Visible;
            lb44.Visibility = Visibility.Visible;
            lb45.Visibility = Visibility.Visible;

            //Guardar logs
            DateTime FechaMaxima = new DateTime(2099, 12, 31);
            // The format is yyyyMMdd followed by " H:m", with hour and minute unpadded, e.g. "9:5"
            // for 9:05.
            string FechaNow = System.DateTime.Now.Year.ToString() + System.DateTime.Now.Month.ToString().PadLeft(2, '0') + System.DateTime.Now.Day.ToString().PadLeft(2, '0') + " " + System.DateTime.Now.Hour.ToString() + ":" + System.DateTime.Now.Minute.ToString();
            object[] Audit_Row = new object[9];
            Audit_Row[0] = acpCompany;
            Audit_Row[1] = FechaNow;
            Audit_Row[2] = "CERT_IMASS";
            Audit_Row[3] = "I";
            Audit_Row[4] = lbLoginName.Content;
            Audit_Row[5] = store.Location.ToString();
            if (store.Location.ToString().Length > 25)
                Audit_Row[5] = store.Location.ToString().Substring(0, 25);
            Audit_Row[6] = FechaMaxima.Year.ToString() + FechaMaxima.Month.ToString().PadLeft(2, '0') + FechaMaxima.Day.ToString().PadLeft(2, '0');
            // The issuer comes from the last file that parsed; it is empty when no file did.
            Audit_Row[7] = cert != null ? cert.Issuer : "";
            if (cert != null && cert.Issuer.Length > 50)
                Audit_Row[7] = cert.Issuer.Substring(0, 50);
            Audit_Row[8] = "Importación Masiva de Certificados";

            cmInsertElement_app cmI = new cmInsertElement_app();
            try{
            // A failed audit insert is only shown; the imported certificates stay in the store.
            cmI.Insert_Element(acpConnStr, Audit_Row, "cynovo_TrustAudit", 9);
            }
            catch (Exception err){
                MessageBox.Show("ERROR. " + err.Message);
            }

        }

        public void gfOut(object sender, RoutedEventArgs e){
            Application.Current.Shutdown();
        }

        private void buCancel_Click(object sender, RoutedEventArgs e){
            Uri destino = new Uri("Page_Principal.xaml", UriKind.Relative);
            NavigationService.Navigate(destino);
        }

        private void buExit_Click(object sender, RoutedEventArgs e){
            Application.Current.Shutdown();
        }
    }
}
