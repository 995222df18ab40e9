/*
 * Collects a new web user's first and last name, user name, mail and company, then hands them to
 * another page. The constructor caches session values from Application.Current.Properties, and
 * InitializeVariable fills the company combo with the one company matching the session company
 * code. On update, the input is checked, the data is stored in application properties as a
 * semicolon-separated record plus the company and ID type, and Page_pkiUpDateDB is loaded by
 * reflection from a DLL and navigated to. Data reaches that page only through
 * Application.Current.Properties.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;


namespace appServicesPKI {
    public partial class Page_CreateUserToWeb : System.Windows.Controls.Page {
        public BackgroundWorker worker = new BackgroundWorker();
        public int Cant_Param;
        public string strDB;
        public DataSet dsDB;
        public cmDB_app cmd;
        /// <summary>
        /// Parallel arrays of parameter names and values, read up to Cant_Param entries.
        /// </summary>
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public string connStr_root;
        public string pSiteFTPaddress;
        public string pSiteFTPpath;
        public string pSiteFTPuser;
        public string pSiteFTPpassword;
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
        public int Cant_Firmados ;
        public int porc;
        public string UserLog ;
        public bool ConfigExist;
        public Object[] set_Document;
        public string pTSA;
        public string ResourceShare;

        public string acpSignReason ;
        public string acpSignLocation ;
        public string acpRole ;
        public string acpDataLocalHelper;

        public Page_CreateUserToWeb() {
            InitializeComponent();

            this.lbLoginName.Content = (String)System.Windows.Application.Current.Properties["acpLoginName"];
            this.lbLoginUserName.Content = (String)System.Windows.Application.Current.Properties["acpLoginUserName"];
            this.lbdbAccess.Content = (String)System.Windows.Application.Current.Properties["acpDataBase"];
            acpSiteURL= (String)System.Windows.Application.Current.Properties["acpSiteURL"];

            acpConnStr= (String)System.Windows.Application.Current.Properties["acpConnStr"];
            acpVersion= (String)System.Windows.Application.Current.Properties["acpVersion"];

            BitmapImage ClientImageLogo = new BitmapImage();
            ClientImageLogo.BeginInit();
            ClientImageLogo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            ClientImageLogo.EndInit();
            this.ImageClient.Source = ClientImageLogo;
            this.lbVersion.Content = acpVersion;

            acpSiteURL = (String)System.Windows.Application.Current.Properties["acpSiteURL"];
            acpConnStr = (String)System.Windows.Application.Current.Properties["acpConnStr"];
            acpVersion = (String)System.Windows.Application.Current.Properties["acpVersion"];
            // Each missing property key yields null.
            acpUserId = (String)System.Windows.Application.Current.Properties["acpUserId"];
            acpSiteFTPuser = (String)System.Windows.Application.Current.Properties["acpSiteFTPuser"];
            acpSiteFTPpassword = (String)System.Windows.Application.Current.Properties["acpSiteFTPpassword"];
            acpSiteFTPaddress = (String)System.Windows.Application.Current.Properties["acpSiteFTPaddress"];
            acpSiteFTPpath = (String)System.Windows.Application.Current.Properties["acpSiteFTPpath"];
            acpCompanyCode = (String)System.Windows.Application.Current.Properties["acpCompanyCode"];
            acpOfficeCode = (String)System.Windows.Application.Current.Properties["acpOfficeCode"];
            acpMDATA = (String)System.Windows.Application.Current.Properties["acpMDATA"];
            acpSignReason = (String)System.Windows.Application.Current.Properties["acpSignReason"];
            acpSignLocation = (String)System.Windows.Application.Current.Properties["acpSignLocation"];
            acpRole = (String)System.Windows.Application.Current.Properties["acpRole"];
            acpDataLocalHelper = (String)System.Windows.Application.Current.Properties["acpDataLocalHelper"];

            InitializeVariable();
        }

        private void InitializeVariable() {


            //***********************************************************************
            //                                                    Combo de Organizaciones
            //***********************************************************************
            strDB = "SELECT idEmpresa, Nombre FROM secEmpresa WHERE idEmpresa = @idEmpresa";

            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@idEmpresa";
            // A missing company code is sent as an empty string rather than null.
            Obj_Param[0] = acpCompanyCode ?? "";
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            DataTable dt = new DataTable();
            dt = dsDB.Tables[0];
            cbCompany.DisplayMemberPath = "Nombre";
            cbCompany.SelectedValuePath = "idEmpresa";

            DataView dataView = dt.DefaultView;
            // Sorting the view and copying it with ToTable gives the combo a name-ordered
            // snapshot.
            dataView.Sort = "Nombre";
            DataTable table = dataView.ToTable();

            cbCompany.ItemsSource = table.DefaultView;
            // Nothing is preselected, so the user must pick a company or buUpdate_Click reports
            // that all fields are required.
            cbCompany.SelectedIndex = -1;
            lbMsgMetadata.Content = "";
        }

        public void gfOut(Object sender, RoutedEventArgs e) {
            System.Windows.Application.Current.Shutdown();
        }

        private void buCancel_Click(object sender, RoutedEventArgs e) {
            Uri PrincipalPage = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(PrincipalPage);
        }

        private void buUpdate_Click(object sender, RoutedEventArgs e) {
            try {

                // The non-short-circuit '|' evaluates every field. Mail is only checked after all
                // fields are non-empty.
                if (tbForeName.Text == "" | tbLastName.Text == "" | tbUserName.Text == "" | tbMail.Text == "" | cbCompany.SelectedIndex == -1) {
                    lbMsgMetadata.Content = "Todos los datos son obligatorios";
                } else if (tbMail.Text.Contains("@") == false | tbMail.Text.Contains(".") == false) {
                    lbMsgMetadata.Content = "La sintaxis del correo electrónico no es correcta";
                }
                else {

                    // The selected company id is stored separately from the record for the next
                    // page.
                    Application.Current.Properties["acpCompanyCodeSelected"] = cbCompany.SelectedValue;
                    var Cadena = "A" + ";" + tbLastName.Text + ";" + tbForeName.Text + ";" + tbUserName.Text + ";" + tbMail.Text + ";" + cbCompany.SelectedValue + ";" + "W" + ";" + "9999";
                    System.Windows.Application.Current.Properties["textData"] = Cadena;

                    // The DLL must exist in the acpDataLocalHelper folder, or the load throws and
                    // the catch below reports it. If the type is not found, GetType returns null
                    // and nothing happens.
                    Type newPage = Assembly.LoadFrom(acpDataLocalHelper + "\\appServicesPKI.dll").GetType("appServicesPKI.Page_pkiUpDateDB");
                    if (newPage != null) {
                        // IdType is only written when a radio button is checked, so otherwise any
                        // earlier value stays.
                        if (rbCUIL.IsChecked == true) { System.Windows.Application.Current.Properties["IdType"] = "CUIL"; }
                        if (rbDNI.IsChecked == true) { System.Windows.Application.Current.Properties["IdType"] = "DNI"; }

                        // Activator.CreateInstance requires a public parameterless constructor on
                        // the loaded page type.
                        Page MyPage = (Page)Activator.CreateInstance(newPage);
                        this.NavigationService.Navigate(MyPage);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure from the checks, the assembly load or navigation is shown in a
                // stop-icon box, and the page stays put.
                MessageBox.Show("ERROR. " + ex.Message, "Control de Proceso CynoVo PKI", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
