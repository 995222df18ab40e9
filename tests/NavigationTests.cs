using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Security.Tests
{
    public class NavigationTests
    {
        // Las páginas (baml) que un ensamblado WPF guarda en sus recursos <nombre>.g.resources
        private static Dictionary<string, byte[]> Baml(string assemblyName)
        {
            Assembly asm = Assembly.Load(assemblyName);
            Dictionary<string, byte[]> pages = new Dictionary<string, byte[]>();
            // WPF compiles each XAML page into <assembly>.g.resources under a lower-cased .baml
            // key.
            using (ResourceReader reader = new ResourceReader(asm.GetManifestResourceStream(assemblyName + ".g.resources")))
            {
                foreach (DictionaryEntry entry in reader)
                {
                    System.IO.MemoryStream bytes = new System.IO.MemoryStream();
                    ((System.IO.Stream)entry.Value).CopyTo(bytes);
                    pages[(string)entry.Key] = bytes.ToArray();
                }
            }
            return pages;
        }

        // Las Uri relativas de WPF se resuelven contra el programa (pack://application:,,,/): Page_Principal está en el
        // programa, y cada botón del menú lleva a una página que está en el módulo
        [Fact]
        public void Menu_IsInTheProgram_AndEachButtonOpensAPageOfTheModule()
        {
            // Both assemblies must be loadable by name from the test output folder.
            Dictionary<string, byte[]> program = Baml("CAppServicesPKI");
            Dictionary<string, byte[]> module = Baml("appServicesPKI");

            Assert.Equal(new[] { "mainwindow.baml", "page_principal.baml" }, program.Keys.OrderBy(k => k));
            Assert.DoesNotContain("page_principal.baml", module.Keys);
            Assert.DoesNotContain("mainwindow.baml", module.Keys);

            // BAML keeps Uri strings as readable text, so decoding the bytes as UTF-8 is enough to
            // find the component paths with a regex.
            string principal = Encoding.UTF8.GetString(program["page_principal.baml"]);
            List<string> targets = Regex.Matches(principal, @"/appServicesPKI;component/(Page_\w+)\.xaml")
                .Cast<Match>().Select(m => m.Groups[1].Value.ToLowerInvariant() + ".baml").ToList();
            // Eleven menu targets are expected, and every one must be a page compiled into the
            // module.
            Assert.Equal(11, targets.Count);
            Assert.All(targets, target => Assert.Contains(target, module.Keys));
        }
    }
}
