/*
 * Adds a visible signature to a copy of a PDF using iText and BouncyCastle. SignHashed first reads
 * a timestamp-server address from the secParam table, then opens the source for incremental
 * signing. It builds the stamp text from the certificate's CN and subject alternative names,
 * places the stamp by a named page position, and signs as a CAdES detached signature. CRL, OCSP
 * and timestamp clients are added where they could be built. Failures in the final signing step
 * come back in the returned status string, not as exceptions.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Security.Cryptography.X509Certificates ; //Provee clases para importar, exportar, almacenar y administrar certificados digitales X.509.

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Data;
using IndiSetClass.activityLog;

namespace SignerDocuments          
{
   public class DeskTopSignerPDF
    {
        /// <summary>
        /// Parameter buffers for cmDB_app. Only the first Cant_Param slots are bound on each call.
        /// </summary>
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];

#region SIGN HASHED PDF FILE. Metodo de Firmar   
        public int Cant_Param;
        public string strDB;
        public string acpConnStr;
        public string wStatus;
        public DataSet dsDB;
        public cmDB_app cmd;

        /// <summary>
        /// Returns "OK" or "ERROR. " followed by the signing exception message. The TSA argument is
        /// always replaced, either by the database value or by "S/TSA", so the value passed in is
        /// never used.
        /// </summary>
        public string SignHashed(
          string Source,
          string Target,
          X509Certificate2 CertSelected,
          string pathFilePFX,
          string passwordFilePFX,
          string pReason,
          string pLocation,
          string Place,
          string Leyenda,
          string TSA,
          int PageSign,
          int posLeft,
          int posBottom,
          int posRight,
          int posTop
          )
        {
            strDB = "SELECT * " +
                    "FROM secParam " +
            "WHERE idParam = @idParam AND idOrden = @idOrden";

            cmd = new cmDB_app();
            Cant_Param = 2;
            Str_Param[0] = "@idParam";
            Obj_Param[0] = 2002;
            Str_Param[1] = "@idOrden";
            Obj_Param[1] = 1;

            try
            {
                // The connection string comes from the WPF application properties. A missing key,
                // a query failure or an empty result all land in the catch and set the "S/TSA"
                // marker, which later turns timestamping off.
                acpConnStr = (string)Application.Current.Properties["acpConnStr"];
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                TSA = dsDB.Tables[0].Rows[0]["Texto"].ToString();
            }
            catch (Exception ex)
            {
                TSA = "S/TSA";
            }

            wStatus = "OK";

            // This lets PdfReader open PDFs that carry an owner password.
            PdfReader.unethicalreading = true;
            // Errors opening Source or creating Target happen outside any try and reach the
            // caller.
            PdfReader reader = new PdfReader(Source);
            FileStream fout = new FileStream(Target, FileMode.Create, FileAccess.Write);
            // Append mode (last argument true) writes the signature as an incremental update, so
            // earlier revisions and signatures in the file are kept. '\0' keeps the PDF version of
            // the source.
            PdfStamper stamper = PdfStamper.CreateSignature(reader, fout, '\0', null, true);
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            
            // With gmt set to 0, the stamp uses local time unchanged.
            int gmt = 0;
            var date = System.DateTime.Now;
            date = date.AddHours(gmt);
            string datos = "Sin Datos";
            // The subject is split on commas and the last part containing CN= wins. For
            // "CN=Signer, O=Org" the result is "Signer". If no part has CN=, the text stays "Sin
            // Datos".
            string[] subjectParts = CertSelected.Subject.Split(',');
            for (int i = 0; i < subjectParts.Length; i++)
            {
                if (subjectParts[i].Contains("CN="))
                {
                    datos = subjectParts[i].Replace("CN=", "").Trim();
                }
            }
            string RazonSocial = "";
            string Cargo = "";
            string refInfo = "";
            // Index 0 of the SAN values is shown as the person and index 2 as the position. With
            // fewer than three values, tSubject[2] throws, and the catch keeps refInfo holding
            // only the person line set just before.
            List<string> tSubject = GetSubjectAlternativeName(CertSelected);
            if (tSubject.Count > 0)
            {
                try
                {
                    RazonSocial = "\nPersona Física: " + tSubject[0].ToUpper();
                    refInfo = RazonSocial;
                    Cargo = "\nCargo: " + tSubject[2].ToUpper();
                    refInfo = RazonSocial + Cargo;
                }
                catch (Exception ex)
                {

                }
            }
            else
            {
                // A certificate with no SAN values shows the reason instead of person and
                // position.
                refInfo = "\nRazón: " + pReason.ToUpper();
            }

            appearance.Layer2Font = new Font(Font.FontFamily.HELVETICA, 10, Font.NORMAL);
            // The date is formatted by hand as dd/MM/yyyy HH:mm, with the day, month, hour and
            // minute zero-padded to two digits.
            string layerText = Leyenda.ToUpper() 
                + "\nFirmado por: " + datos.ToUpper()
                + "\nFecha y Hora: " + date.Day.ToString().PadLeft(2, '0') + "/" + date.Month.ToString().PadLeft(2, '0') + "/" + date.Year.ToString() + " " + date.Hour.ToString().PadLeft(2, '0') + ":" + date.Minute.ToString().PadLeft(2, '0')
                + refInfo
                + "\nLugar: " + pLocation.ToUpper();
            appearance.Layer2Text = layerText;
            // A page number of 0 means the last page of the document.
            if (PageSign==0)
            {
                PageSign = reader.NumberOfPages;
            }
            
            // Empty Place or A4BR puts the stamp at the bottom right, at (340,5)-(600,150). Only
            // when all four coordinates are 0 is that default used; otherwise the caller's
            // rectangle is used. A Place value not handled here gets no visible rectangle.
            if (Place== "" | Place == "A4BR")
            {
                if (posLeft == 0 & posBottom == 0 & posRight == 0 & posTop == 0)
                {
                    appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(340, 5, 600, 150), PageSign, null);
                }
                else
                {
                    appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(posLeft, posBottom, posRight, posTop), PageSign, null);
                }
            }
            if (Place == "A4TL") { appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(50, 750, 300, 900), PageSign, null); }
            if (Place == "A4TR") { appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(350, 750, 600, 900), PageSign, null); }
            // With no coordinates given, A4BL picks one of six bottom-left slots from the number
            // of signatures already in the file. With 0 signatures the stamp goes at x 5–105, with
            // 1 at x 110–210, and so on. With six or more, no rectangle is set. If any coordinate
            // is non-zero, the fixed rectangle (40,5,300,150) is used and the given coordinates
            // are not.
            if (Place == "A4BL")
            {
                if (posLeft == 0 & posBottom == 0 & posRight == 0 & posTop == 0)
                {
                    int countSign = reader.AcroFields.GetSignatureNames().Count;
                    if (countSign == 0) { appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(5, 5, 105, 170), PageSign, null); }
                    if (countSign == 1) { appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(110, 5, 210, 170), PageSign, null); }
                    if (countSign == 2) { appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(215, 5, 325, 170), PageSign, null); }
                    if (countSign == 3) { appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(330, 5, 430, 170), PageSign, null); }
                    if (countSign == 4) { appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(435, 5, 535, 170), PageSign, null); }
                    if (countSign == 5) { appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(540, 5, 640, 170), PageSign, null); }
                }
                else
                {
                    appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(40, 5, 300, 150), PageSign, null);
                }
            }

            appearance.Reason = pReason;
            appearance.Location = pLocation;
            // DESCRIPTION draws only the Layer2 text, with no graphic.
            appearance.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
            IExternalSignature Signature = null;

            // The first attempt converts the certificate's .NET private key into a BouncyCastle
            // key. If that conversion throws, signing goes through X509Certificate2Signature,
            // which uses the certificate's own key. Both paths use SHA-256.
            try
            {
                AsymmetricKeyParameter keyParams = Org.BouncyCastle.Security.DotNetUtilities.GetKeyPair(CertSelected.PrivateKey).Private;
                Signature = new PrivateKeySignature(keyParams, "SHA-256");
            }
            catch (Exception ex)
            {
                Signature = new X509Certificate2Signature(CertSelected, "SHA-256");
            }

            X509CertificateParser cp = new X509CertificateParser();
            // The chain passed to the signer holds only the signing certificate.
            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(CertSelected.RawData) }; //Enlazar certificado X509 a cadena X509
            List<ICrlClient> crlList = new List<ICrlClient>();

            // If the certificate has no CRL Distribution Points extension, obj is null and the
            // catch sets crlList to null, so signing proceeds without CRL data. Otherwise the
            // extension's encoded bytes are read as a UTF-8 string and given to CrlClientOnline as
            // its only entry.
            try
            {
                string[] crls = new string[5];
                Org.BouncyCastle.X509.X509Certificate cert = new X509CertificateParser().ReadCertificate(CertSelected.GetRawCertData());
                Asn1OctetString obj = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
                byte[] oid = obj.GetEncoded();
                string enc = Encoding.UTF8.GetString(oid);
                crls[0] = enc;
                crlList.Add(new CrlClientOnline(crls));
            }
            catch (Exception ex)
            {
                crlList = null;
            }

            // An OCSP client is always supplied, whatever happened with the CRL.
            IOcspClient ocspClient = new OcspClientBouncyCastle();

            ITSAClient tsaClient = null;
            // Timestamping is used only when a TSA address was read. If the client cannot be
            // constructed, the signature goes out without a timestamp.
            if (TSA != "S/TSA")
            {
                try
                {
                    tsaClient = new TSAClientBouncyCastle(TSA);
                }
                catch (Exception ex)
                {
                    tsaClient = null;
                }
            }

            // An estimated size of 0 lets iText choose the space reserved for the signature. Any
            // signing failure is turned into the returned status, and the finally block closes the
            // output file and reader in both cases.
            try
            {
                // Sign the container
                MakeSignature.SignDetached(appearance, Signature, chain, crlList, ocspClient, tsaClient, 0, CryptoStandard.CADES);
            }
            catch (Exception ex)
            {
                wStatus = "ERROR. " + ex.Message;
            }
            finally
            {
                fout.Close();
                reader.Close();
            }

            return wStatus;
        }
        #endregion


        #region OTRAS FUNCIONES
        private static List<string> GetSubjectAlternativeName(X509Certificate2 cert)
        {
            List<string> list = new List<string>();
            try
            {
                // Format(true) renders the extension as one entry per line. Only the first
                // extension with this OID is used.
                var applicationProperties = cert.Extensions.Cast<System.Security.Cryptography.X509Certificates.X509Extension>().Where(n => n.Oid.Value == "2.5.29.17").Select(n => new System.Security.Cryptography.AsnEncodedData(n.Oid, n.RawData)).Select(n => n.Format(true)).FirstOrDefault();

                if (applicationProperties != null)
                {
                    string[] words = applicationProperties.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    foreach (string word in words)
                    {
                        // The greedy first group runs to the last '=', so "A=B=C" yields "C". A
                        // line with no '=' does not match; its group 2 is empty and the line is
                        // skipped.
                        Regex regex = new Regex(@"^(.*)=(.*)");
                        GroupCollection groups = regex.Match(word).Groups;
                        if (groups.Count > 0 && !string.IsNullOrEmpty(groups[2].Value))
                        {
                            list.Add(groups[2].Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return list;
        }
        #endregion
    }
    
}
