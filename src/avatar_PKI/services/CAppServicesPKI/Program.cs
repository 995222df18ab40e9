// Inicio del programa CynoVo PKI: copia los ajustes acp* de App.config en Application.Current.Properties,
// fija la cultura para la que está escrito el módulo (fechas dd/MM/yyyy) y muestra MainWindow,
// cuyo Frame abre Page_Principal.
using System;
using System.Configuration;
using System.Globalization;
using System.Windows;

namespace appServicesPKI
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("es-AR");
            Application app = new Application();
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                app.Properties[key] = ConfigurationManager.AppSettings[key];
            }
            app.Run(new MainWindow());
        }
    }
}
