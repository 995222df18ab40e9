using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace appServicesPKI
{
    /// <summary>
    /// Actualiza la base con el usuario que Page_CreateUserToWeb deja en Properties:
    /// textData = "A;Apellido;Nombre;Usuario;Correo;Empresa;W;9999" (operación A: alta), IdType y acpCompanyCodeSelected
    /// </summary>
    public partial class Page_pkiUpDateDB : Page
    {
        public int Cant_Param;
        public string strDB;
        public cmDB_app cmd;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public string acpSiteURL;
        public string acpConnStr;
        public string acpVersion;

        public Page_pkiUpDateDB()
        {
            InitializeComponent();

            this.lbLoginName.Content = (String)Application.Current.Properties["acpLoginName"];
            this.lbLoginUserName.Content = (String)Application.Current.Properties["acpLoginUserName"];
            this.lbdbAccess.Content = (String)Application.Current.Properties["acpDataBase"];
            acpSiteURL = (String)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (String)Application.Current.Properties["acpConnStr"];
            acpVersion = (String)Application.Current.Properties["acpVersion"];

            BitmapImage ClientImageLogo = new BitmapImage();
            ClientImageLogo.BeginInit();
            ClientImageLogo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            ClientImageLogo.EndInit();
            this.ImageClient.Source = ClientImageLogo;
            this.lbVersion.Content = acpVersion;

            string[] textData = ((String)Application.Current.Properties["textData"]).Split(';');
            if (textData[0] == "A")
            {
                AltaUsuario(textData);
            }
        }

        private void AltaUsuario(string[] textData)
        {
            lbUser.Content = textData[3] + " - " + textData[1] + ", " + textData[2];
            try
            {
                strDB = "INSERT INTO secUsuarios (idUser, Apellido, Nombre, idEmpresa, idArea, TipoUsuario, TipoDocumento) " +
                        "VALUES (@idUser, @Apellido, @Nombre, @idEmpresa, @idArea, @TipoUsuario, @TipoDocumento)";
                cmd = new cmDB_app();
                Cant_Param = 7;
                Str_Param[0] = "@idUser";
                Obj_Param[0] = textData[3];
                Str_Param[1] = "@Apellido";
                Obj_Param[1] = textData[1];
                Str_Param[2] = "@Nombre";
                Obj_Param[2] = textData[2];
                Str_Param[3] = "@idEmpresa";
                Obj_Param[3] = Application.Current.Properties["acpCompanyCodeSelected"];
                Str_Param[4] = "@idArea";
                Obj_Param[4] = Convert.ToInt32(textData[7]);
                Str_Param[5] = "@TipoUsuario";
                Obj_Param[5] = textData[6];
                Str_Param[6] = "@TipoDocumento";
                Obj_Param[6] = (String)Application.Current.Properties["IdType"];
                cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

                strDB = "INSERT INTO secUsrMail (idUser, Correo) VALUES (@idUser, @Correo)";
                Cant_Param = 2;
                Str_Param[1] = "@Correo";
                Obj_Param[1] = textData[4];
                cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

                lbMsg.Foreground = Brushes.Green;
                lbMsg.Content = "El usuario se ha creado correctamente";
            }
            catch (Exception ex)
            {
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Content = "Error al crear el usuario. " + ex.Message;
            }
        }

        public void gfOut(Object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            Uri PrincipalPage = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(PrincipalPage);
        }
    }
}
