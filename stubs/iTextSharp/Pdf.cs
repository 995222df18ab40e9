// Reemplazo de iTextSharp 5 (stubs/iTextSharp): los tipos de iTextSharp.text.pdf que usa DeskTopSignerPDF,
// cada uno delegando en el tipo del mismo nombre de iTextSharp.LGPLv2.Core.
extern alias lgpl;

using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        public static bool unethicalreading;

        internal readonly lgpl::iTextSharp.text.pdf.PdfReader Inner;

        public PdfReader(string filename)
        {
            lgpl::iTextSharp.text.pdf.PdfReader.AllowOpenWithFullPermissions = unethicalreading;
            Inner = new lgpl::iTextSharp.text.pdf.PdfReader(filename);
        }

        public int NumberOfPages
        {
            get { return Inner.NumberOfPages; }
        }

        public AcroFields AcroFields
        {
            get { return new AcroFields(Inner.AcroFields); }
        }

        public void Close()
        {
            Inner.Close();
        }
    }

    public class AcroFields
    {
        private readonly lgpl::iTextSharp.text.pdf.AcroFields inner;

        internal AcroFields(lgpl::iTextSharp.text.pdf.AcroFields inner)
        {
            this.inner = inner;
        }

        public List<string> GetSignatureNames()
        {
            return inner.GetSignatureNames().ToList();
        }
    }

    public class PdfStamper
    {
        private PdfSignatureAppearance appearance;

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            lgpl::iTextSharp.text.pdf.PdfStamper stamper = lgpl::iTextSharp.text.pdf.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append);
            return new PdfStamper { appearance = new PdfSignatureAppearance(stamper.SignatureAppearance, os) };
        }

        public PdfSignatureAppearance SignatureAppearance
        {
            get { return appearance; }
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode
        {
            DESCRIPTION
        }

        internal readonly lgpl::iTextSharp.text.pdf.PdfSignatureAppearance Inner;
        // iText 5 cierra la salida al cerrar la firma; LGPL sólo la vacía
        internal readonly Stream Output;

        internal PdfSignatureAppearance(lgpl::iTextSharp.text.pdf.PdfSignatureAppearance inner, Stream output)
        {
            Inner = inner;
            Inner.Acro6Layers = true;
            Output = output;
        }

        public Font Layer2Font
        {
            set { Inner.Layer2Font = value.Inner; }
        }

        public string Layer2Text
        {
            get { return Inner.Layer2Text; }
            set { Inner.Layer2Text = value; }
        }

        public string Reason
        {
            get { return Inner.Reason; }
            set { Inner.Reason = value; }
        }

        public string Location
        {
            get { return Inner.Location; }
            set { Inner.Location = value; }
        }

        public RenderingMode SignatureRenderingMode
        {
            // The value is ignored and Description is always set. The stub's enum has only
            // DESCRIPTION, while iText 5 also offers name, graphic and graphic-plus-description
            // modes.
            set { Inner.Render = lgpl::iTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.Description; }
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        }
    }
}

namespace iTextSharp.text.pdf.parser
{
    // Page_SendMailAgain importa este espacio de nombres sin usar ninguno de sus tipos
    internal static class NamespaceMarker
    {
    }
}
