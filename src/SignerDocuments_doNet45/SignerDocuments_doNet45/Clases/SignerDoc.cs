using System;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace SignerDocuments
{
    public class SignerDoc
    {
        #region PKCS#7 MENSAJE DETACHED FIRMA VS 2048
        /// Procedimientoo para firmar cualquier tipo de archivo.
        public bool SignNow7(X509Certificate2 certSelected, string filePathTextBox, string FileSigned, out string msg)
        {
            bool flag2 = false;
            try
            {
                BinaryReader binaryReader = new BinaryReader(new FileStream(filePathTextBox, FileMode.Open, FileAccess.Read));
                long num1 = new FileInfo(filePathTextBox).Length;
                byte[] numArray = binaryReader.ReadBytes((int)num1);
                binaryReader.Close();
                ContentInfo contentInfo = new ContentInfo(numArray);
                SignedCms signedCm = new SignedCms(contentInfo, true);
                CmsSigner issuerAndSerialNumber = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certSelected);

                issuerAndSerialNumber.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));

                signedCm.ComputeSignature(issuerAndSerialNumber, false);
                byte[] encodedMessage = signedCm.Encode();
                flag2 = true;

                using (Stream stream = File.Create(FileSigned))
                {
                    stream.Write(encodedMessage, 0, (int)encodedMessage.Length);
                    msg = "El componente resultó OK";
                }
            }
            catch (CryptographicException cryptographicException1)
            {
                CryptographicException cryptographicException = cryptographicException1;
                msg = cryptographicException.Message;
                flag2 = false;

            }
            return flag2;
        }
        #endregion

        #region Procedimiento que procesa firma de archivos XML
        //Procedimiento que procesa firma de archivos XML

        public bool SignNowXML(X509Certificate2 certSelected, string filePathTextBox, string FileSigned, out string mensaje)
        {
            bool flag;
            XmlDocument xmlDocument = new XmlDocument()
            {
                PreserveWhitespace = true
            };
            xmlDocument.Load(filePathTextBox);
            try
            {
                X509Certificate2 x509Certificate2 = new X509Certificate2(certSelected);
                X509Certificate2 x509Certificate21 = new X509Certificate2(x509Certificate2);
                SignedXml signedXml = new SignedXml(xmlDocument)
                {
                    SigningKey = x509Certificate21.PrivateKey
                };
                Reference reference = new Reference()
                {
                    Uri = ""
                };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(x509Certificate21, X509IncludeOption.WholeChain));
                KeyInfoX509Data keyInfoX509Datum = new KeyInfoX509Data(x509Certificate21);
                keyInfoX509Datum.AddSubjectName(x509Certificate21.SubjectName.Name);
                signedXml.KeyInfo.AddClause(keyInfoX509Datum);
                signedXml.ComputeSignature();
                XmlElement xml = signedXml.GetXml();
                xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(xml, true));
                xmlDocument.Save(FileSigned);
                flag = true;
                mensaje = "El componente resultó OK";
            }
            catch (CryptographicException cryptographicException1)
            {
                CryptographicException cryptographicException = cryptographicException1;
                mensaje = cryptographicException.Message;
                flag = false;
            }
            return flag;
        }
        #endregion
    }
}
