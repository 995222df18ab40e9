using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace appServicesPKI
{
    /// <summary>
    /// Menú del programa: cada botón lleva a su página del módulo (Tag, /appServicesPKI;component/…), y cada página vuelve aquí
    /// </summary>
    public partial class Page_Principal : Page
    {
        public string acpSiteURL;
        public string acpVersion;

        public Page_Principal()
        {
            InitializeComponent();

            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];
            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpVersion = (string)Application.Current.Properties["acpVersion"];

            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;

            lbVersion.Content = acpVersion;
        }

        private void buPage_Click(object sender, RoutedEventArgs e)
        {
            Uri uri = new Uri((string)((Button)sender).Tag, UriKind.Relative);
            this.NavigationService.Navigate(uri);
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void buExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
