// Ejemplo de host del módulo appServicesPKI: hace la parte del programa que carga el módulo.
// Copia los ajustes acp* de App.config en Application.Current.Properties y muestra la ventana del módulo,
// cuyo Frame abre Page_Principal.
using System;
using System.Configuration;
using System.Windows;

namespace Host
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application app = new Application();
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                app.Properties[key] = ConfigurationManager.AppSettings[key];
            }
            app.Run(new appServicesPKI.MainWindow());
        }
    }
}
