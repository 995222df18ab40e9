// Reemplazo de iTextSharp 5 (stubs/iTextSharp): los tipos de iTextSharp.text que usa DeskTopSignerPDF,
// cada uno delegando en el tipo del mismo nombre de iTextSharp.LGPLv2.Core.
extern alias lgpl;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly lgpl::iTextSharp.text.Rectangle Inner;

        public Rectangle(float llx, float lly, float urx, float ury)
        {
            Inner = new lgpl::iTextSharp.text.Rectangle(llx, lly, urx, ury);
        }
    }

    public class Font
    {
        /// <summary>
        /// Only Helvetica here; iText 5 has several families.
        /// </summary>
        public enum FontFamily
        {
            HELVETICA = lgpl::iTextSharp.text.Font.HELVETICA
        }

        public const int NORMAL = lgpl::iTextSharp.text.Font.NORMAL;

        internal readonly lgpl::iTextSharp.text.Font Inner;

        public Font(FontFamily family, float size, int style)
        {
            Inner = new lgpl::iTextSharp.text.Font((int)family, size, style);
        }
    }
}
