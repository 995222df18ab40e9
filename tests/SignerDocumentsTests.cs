extern alias lgpl;

using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using IndiSetClass.activityLog;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using SignerDocuments;
using Xunit;
using LgplPdfReader = lgpl::iTextSharp.text.pdf.PdfReader;

namespace Security.Tests
{
    public class SignerDocumentsTests
    {
        /// <summary>
        /// SignHashed reads Application.Current.Properties. Only one WPF Application may exist per
        /// AppDomain, so one is created only when none exists yet.
        /// </summary>
        public SignerDocumentsTests()
        {
            if (System.Windows.Application.Current == null)
            {
                new System.Windows.Application();
            }
        }

        private static string SignPdf(string source, string place, int page = 0, int position = 0)
        {
            string target = TestData.NewTempFile(".pdf");
            string status = new DeskTopSignerPDF().SignHashed(source, target, TestData.SignerCertificate(), "", "",
                "Prueba", "Buenos Aires", place, "", "S/TSA", page, position, position, position, position);
            Assert.Equal("OK", status);
            return target;
        }

        // { página, izquierda, abajo, derecha, arriba } de cada firma, tras verificarla
        private static float[][] VerifiedSignatures(string pdf)
        {
            using (LgplPdfReader reader = new LgplPdfReader(pdf))
            {
                var fields = reader.AcroFields;
                var names = fields.GetSignatureNames();
                float[][] positions = new float[names.Count][];
                for (int i = 0; i < names.Count; i++)
                {
                    // Each signature must verify before its position is trusted.
                    Assert.True(fields.VerifySignature(names[i]).Verify());
                    positions[i] = fields.GetFieldPositions(names[i]);
                }
                return positions;
            }
        }

        [Fact]
        public void SignHashed_SignsLastPageAtBottomRight()
        {
            float[][] signatures = VerifiedSignatures(SignPdf(TestData.File("sample.pdf"), "A4BR"));

            // Page 0 means the last page, here page 2 of sample.pdf. A4BR puts the box at 340,5 to
            // 600,150.
            Assert.Equal(new float[] { 2, 340, 5, 600, 150 }, Assert.Single(signatures));
        }

        [Theory]
        [InlineData("A4TL", 1, 0, 1, 50, 750, 300, 900)]
        [InlineData("A4BL", 0, 1, 2, 40, 5, 300, 150)]   // Page_SigningPDF, inferior izquierda: posición 1, 1, 1, 1
        public void SignHashed_PlacesTheSignatureWhereAsked(string place, int page, int position, float signedPage, float left, float bottom, float right, float top)
        {
            float[][] signatures = VerifiedSignatures(SignPdf(TestData.File("sample.pdf"), place, page, position));

            Assert.Equal(new[] { signedPage, left, bottom, right, top }, Assert.Single(signatures));
        }

        [Fact]
        public void SignHashed_A4BL_PlacesEachNewSignatureInTheNextSlot()
        {
            string once = SignPdf(TestData.File("sample.pdf"), "A4BL");
            float[][] signatures = VerifiedSignatures(SignPdf(once, "A4BL"));

            Assert.Equal(2, signatures.Length);
            // Each A4BL slot is 100 points wide and the next one starts 5 points later: 5 to 105,
            // then 110 to 210.
            Assert.Equal(new float[] { 2, 5, 5, 105, 170 }, signatures[0]);
            Assert.Equal(new float[] { 2, 110, 5, 210, 170 }, signatures[1]);
        }

        // La URL de la TSA que SignHashed lee de secParam (2002, 1), en la base de acpConnStr; null: sin fila
        private static void SetTsaParameter(string url)
        {
            System.Windows.Application.Current.Properties["acpConnStr"] = TestData.ConnStr;
            cmDB_app cmd = new cmDB_app();
            // A parameter count of 0 with null name and value arrays runs the statement without
            // parameters.
            cmd.dba_NonQuery_Param(TestData.ConnStr, "DELETE secParam WHERE idParam = 2002", 0, null, null);
            if (url != null)
            {
                cmd.dba_NonQuery_Param(TestData.ConnStr, "INSERT secParam (idEmpresa, idParam, idOrden, Nombre, Numerico, Texto, Fecha, Logico) VALUES (1, 2002, 1, 'URL de la TSA', 0, @Texto, null, null)",
                    1, new[] { "@Texto" }, new object[] { url });
            }
        }

        private static TimeStampToken VerifiedTimestamp(string pdf)
        {
            using (LgplPdfReader reader = new LgplPdfReader(pdf))
            {
                var pkcs7 = reader.AcroFields.VerifySignature(Assert.Single(reader.AcroFields.GetSignatureNames()));
                Assert.True(pkcs7.Verify());
                // The timestamp imprint is checked only when a token is present. The test without
                // a TSA expects none.
                Assert.True(pkcs7.TimeStampToken == null || pkcs7.VerifyTimestampImprint());
                return pkcs7.TimeStampToken;
            }
        }

        [Fact]
        public void SignHashed_WithTsaParameter_EmbedsTheTsaTimestamp()
        {
            SetTsaParameter(TestData.TsaUrl);
            try
            {
                TimeStampToken token = VerifiedTimestamp(SignPdf(TestData.File("sample.pdf"), "A4BR"));

                Assert.NotNull(token);
                // The TSA certificate must be among the certificates embedded in the token and
                // identified by its SignerID.
                Org.BouncyCastle.X509.X509Certificate tsa = Assert.Single(token.GetCertificates().EnumerateMatches(token.SignerID));
                Assert.Equal("CN=CynoVo TSA stand-in,C=AR", tsa.SubjectDN.ToString());
                token.Validate(tsa);
            }
            finally
            {
                SetTsaParameter(null);
            }
        }

        [Fact]
        public void SignHashed_WhenTheTsaCannotBeReached_ReportsTheErrorAndReleasesTheTarget()
        {
            // A free port with nothing listening makes the TSA request fail.
            SetTsaParameter("http://127.0.0.1:" + TestData.FreePort() + "/");
            try
            {
                string target = TestData.NewTempFile(".pdf");
                string status = new DeskTopSignerPDF().SignHashed(TestData.File("sample.pdf"), target, TestData.SignerCertificate(), "", "",
                    "Prueba", "Buenos Aires", "A4BR", "", "S/TSA", 0, 0, 0, 0, 0);

                Assert.StartsWith("ERROR.", status);
                // Opening with FileShare.None throws if SignHashed still holds the target file
                // open after the error.
                new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            }
            finally
            {
                SetTsaParameter(null);
            }
        }

        [Fact]
        public void SignHashed_WithoutTsaParameter_SignsWithoutTimestamp()
        {
            SetTsaParameter(null);

            Assert.Null(VerifiedTimestamp(SignPdf(TestData.File("sample.pdf"), "A4BR")));
        }

        [Fact]
        public void SignNow7_WritesDetachedPkcs7ThatVerifies()
        {
            string source = TestData.File("sample.pdf");
            string target = TestData.NewTempFile(".p7s");
            string msg;

            Assert.True(new SignerDoc().SignNow7(TestData.SignerCertificate(), source, target, out msg));

            // Detached: the content is supplied separately, so the .p7s holds only the signature.
            SignedCms cms = new SignedCms(new ContentInfo(File.ReadAllBytes(source)), true);
            cms.Decode(File.ReadAllBytes(target));
            cms.CheckSignature(true);
            Assert.Equal(TestData.SignerCertificate().Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
        }

        [Fact]
        public void SignNow7_WithoutPrivateKey_ReturnsFalseAndTheMessage()
        {
            // RawData carries only the public certificate, so this copy has no private key.
            X509Certificate2 publicOnly = new X509Certificate2(TestData.SignerCertificate().RawData);
            string msg;

            Assert.False(new SignerDoc().SignNow7(publicOnly, TestData.File("sample.pdf"), TestData.NewTempFile(".p7s"), out msg));
            Assert.False(string.IsNullOrEmpty(msg));
        }

        [Fact]
        public void SignNowXML_WritesEnvelopedSignatureThatVerifies()
        {
            string source = TestData.NewTempFile(".xml");
            File.WriteAllText(source, "<factura><numero>1</numero><total>100.00</total></factura>");
            string target = TestData.NewTempFile(".xml");
            string msg;

            Assert.True(new SignerDoc().SignNowXML(TestData.SignerCertificate(), source, target, out msg));

            // PreserveWhitespace must stay true, because dropping whitespace changes the canonical
            // form and CheckSignature would fail.
            XmlDocument signed = new XmlDocument { PreserveWhitespace = true };
            signed.Load(target);
            SignedXml signedXml = new SignedXml(signed);
            signedXml.LoadXml((XmlElement)signed.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            Assert.True(signedXml.CheckSignature());
        }

        [Fact]
        public void Seek_Certificate_ByUser_FindsItOrSaysThereIsNone()
        {
            X509Certificate2 cert;
            string status;
            SeekerCert seeker = new SeekerCert();

            seeker.Seek_Certificate(TestData.SignerUser, "", "User", false, out cert, out status);
            Assert.Equal("OK", status);
            Assert.Contains("SERIALNUMBER=CUIL " + TestData.SignerUser, cert.Subject);
            Assert.True(cert.HasPrivateKey);

            seeker.Seek_Certificate("99999999999", "", "User", false, out cert, out status);
            Assert.Equal("No hay un certificado para ese usuario", status);
            Assert.Null(cert);

            // Un usuario cuyo número está dentro del de otro no toma el certificado de ése
            seeker.Seek_Certificate(TestData.SignerUser.Substring(1), "", "User", false, out cert, out status);
            Assert.Equal("No hay un certificado para ese usuario", status);
        }

        [Fact]
        public void Seek_Certificate_ByUser_SkipsAnExpiredCertificate()
        {
            AsymmetricCipherKeyPair keys;
            // The validity ended a year ago, so the lookup must skip it even though it is in the
            // store.
            Org.BouncyCastle.X509.X509Certificate expired = TestData.NewCertificate("27000000001", DateTime.UtcNow.AddYears(-3), DateTime.UtcNow.AddYears(-1), null, out keys);

            TestData.InStore(expired, () =>
            {
                X509Certificate2 cert;
                string status;
                new SeekerCert().Seek_Certificate("27000000001", "", "User", false, out cert, out status);
                Assert.Equal("No hay un certificado para ese usuario", status);
            });
        }

        // Busca con revocación un certificado del usuario (guardado sin clave privada) cuya CRL, firmada por su emisor
        // (él mismo), sirve un servidor local; lo revoca o no
        private static string SeekWithServedCrl(string user, bool revoked)
        {
            // The same free-port URL serves as the certificate's CRL distribution point and as the
            // listener prefix.
            string url = "http://127.0.0.1:" + TestData.FreePort() + "/";
            AsymmetricCipherKeyPair keys;
            Org.BouncyCastle.X509.X509Certificate cert = TestData.NewCertificate(user, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1), url + "cynovo.crl", out keys);
            X509V2CrlGenerator crlGenerator = new X509V2CrlGenerator();
            crlGenerator.SetIssuerDN(cert.SubjectDN);
            crlGenerator.SetThisUpdate(DateTime.UtcNow.AddMinutes(-1));
            crlGenerator.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            if (revoked)
            {
                // The entry revokes the certificate's own serial. Reason 0 is unspecified.
                crlGenerator.AddCrlEntry(cert.SerialNumber, DateTime.UtcNow.AddMinutes(-1), 0);
            }
            byte[] crl = crlGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private)).GetEncoded();

            HttpListener server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // Serves one request only. Closing the server in finally also ends a GetContext that
            // never receives one.
            Task.Run(() =>
            {
                HttpListenerContext context = server.GetContext();
                context.Response.OutputStream.Write(crl, 0, crl.Length);
                context.Response.Close();
            });
            string status = null;
            try
            {
                TestData.InStore(cert, () =>
                {
                    X509Certificate2 found;
                    new SeekerCert().Seek_Certificate(user, "", "User", true, out found, out status);
                });
            }
            finally
            {
                server.Close();
            }
            return status;
        }

        [Fact]
        public void Seek_Certificate_WithRevocationCheck_RejectsWhatTheCrlRevokesOrWhatCannotBeChecked()
        {
            // A certificate that is not revoked gets past the revocation check and only then fails
            // for lacking a private key. This shows the CRL is checked first.
            Assert.Equal("Certificado sin clave privada", SeekWithServedCrl("27000000002", false));
            Assert.Equal("Certificado revocado", SeekWithServedCrl("27000000003", true));

            // Sin punto de distribución de CRL (el certificado de prueba) no hay cómo comprobarlo
            X509Certificate2 cert;
            string status;
            new SeekerCert().Seek_Certificate(TestData.SignerUser, "", "User", true, out cert, out status);
            Assert.Equal("Certificado revocado", status);
        }
    }
}
