/*
 * Signs files with a certificate's private key in two formats. SignNow7 writes a detached
 * CMS/PKCS#7 signature for a file of any type to a separate output file. SignNowXML adds an
 * enveloped XML-DSig signature to an XML document and saves the result to a new file. Both return
 * true with "El componente resultó OK" on success, or false with the cryptographic error message.
 */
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
        /// Procedimiento para firmar cualquier tipo de archivo.
        public bool SignNow7(X509Certificate2 certSelected, string filePathTextBox, string FileSigned, out string msg)
        {
            bool signed = false;
            try
            {
                // The whole file is read into memory before signing.
                BinaryReader binaryReader = new BinaryReader(new FileStream(filePathTextBox, FileMode.Open, FileAccess.Read));
                long fileLength = new FileInfo(filePathTextBox).Length;
                byte[] fileBytes = binaryReader.ReadBytes((int)fileLength);
                binaryReader.Close();
                ContentInfo contentInfo = new ContentInfo(fileBytes);
                // Detached mode (true) leaves the content out of the output, so checking the
                // signature needs the original file as well.
                SignedCms signedCms = new SignedCms(contentInfo, true);
                CmsSigner cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certSelected);

                // The local signing time is added as a signed attribute, so it is covered by the
                // signature.
                cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));

                // silent false allows Windows to show a prompt, such as a PIN request, when the
                // key needs one.
                signedCms.ComputeSignature(cmsSigner, false);
                byte[] encodedMessage = signedCms.Encode();
                signed = true;

                using (Stream stream = File.Create(FileSigned))
                {
                    stream.Write(encodedMessage, 0, encodedMessage.Length);
                    msg = "El componente resultó OK";
                }
            }
            catch (CryptographicException cryptographicException)
            {
                // Only cryptographic errors are caught. File read and write errors reach the
                // caller.
                msg = cryptographicException.Message;
                signed = false;

            }
            return signed;
        }
        #endregion

        #region Procedimiento que procesa firma de archivos XML
        //Procedimiento que procesa firma de archivos XML

        public bool SignNowXML(X509Certificate2 certSelected, string filePathTextBox, string FileSigned, out string mensaje)
        {
            bool signed;
            // Whitespace is preserved so the saved document keeps the exact text that was
            // digested.
            XmlDocument xmlDocument = new XmlDocument()
            {
                PreserveWhitespace = true
            };
            // Load runs outside the try, so a missing file or malformed XML throws to the caller.
            xmlDocument.Load(filePathTextBox);
            try
            {
                X509Certificate2 signingCert = new X509Certificate2(certSelected);
                SignedXml signedXml = new SignedXml(xmlDocument)
                {
                    SigningKey = signingCert.PrivateKey
                };
                // An empty Uri references the whole document. The enveloped transform removes the
                // Signature element from the digest, because that element is appended into the
                // same document.
                Reference reference = new Reference()
                {
                    Uri = ""
                };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo = new KeyInfo();
                // KeyInfo gets two X509Data clauses: the whole certificate chain, and the signing
                // certificate together with its subject name.
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(signingCert, X509IncludeOption.WholeChain));
                KeyInfoX509Data keyInfoX509Data = new KeyInfoX509Data(signingCert);
                keyInfoX509Data.AddSubjectName(signingCert.SubjectName.Name);
                signedXml.KeyInfo.AddClause(keyInfoX509Data);
                signedXml.ComputeSignature();
                XmlElement xml = signedXml.GetXml();
                // The signature is appended as the last child of the root element.
                xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(xml, true));
                xmlDocument.Save(FileSigned);
                signed = true;
                mensaje = "El componente resultó OK";
            }
            catch (CryptographicException cryptographicException)
            {
                mensaje = cryptographicException.Message;
                signed = false;
            }
            return signed;
        }
        #endregion
    }
}
