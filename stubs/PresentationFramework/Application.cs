// Sustituto de WPF para Mono (stubs/PresentationFramework): sólo System.Windows.Application con lo que llaman
// el código del proyecto y sus pruebas (Current, Properties). No es WPF: no hay ventanas ni ciclo de mensajes.
using System.Collections;

namespace System.Windows
{
    public class Application
    {
        private readonly IDictionary properties = new Hashtable();

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public IDictionary Properties
        {
            get { return properties; }
        }
    }
}
