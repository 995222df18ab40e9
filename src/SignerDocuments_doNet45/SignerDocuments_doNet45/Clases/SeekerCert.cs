/*
 * Finds a signing certificate in the Windows personal store and checks it against its published
 * CRL. Seek_Certificate picks one of four searches depending on whether a user and an issuer name
 * are given. With no user, the person picks from a dialog; with a user, the subject's SERIALNUMBER
 * is matched by IsUserSerialNumber. The chosen certificate then goes through RevokeAnalize, which
 * downloads and verifies the CRL. It is returned only if it is not found revoked (or seekRevoke is
 * false) and it has a private key.
 */
using System.Linq ; //Provee clases y interfaces que admiten consultas
using System.Windows ; //Proporciona clases y miembros para elementos comunes del sistema operativo Windows(tipos, interfaces)
using System.Security.Cryptography.X509Certificates ; //Clases para importar, exportar, almacenar y administrar certificados digitales X.509.
using System ; //Tipos fundamentales, eventos y manejadores de eventos, interfaces, atributos y excepciones de tiempo en tiempo de ejecución.
using System.IO ; //FileStream, Clase que admite la lectura y escritura en archivos y otros objetos de flujo de bytes.
using Org.BouncyCastle.Utilities.Encoders;
using System.Text;
using Org.BouncyCastle.Asn1;
using System.Security.Cryptography;
using System.Windows.Forms;
using Org.BouncyCastle.X509;
using System.Net;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;

namespace SignerDocuments
{
    public class SeekerCert
    {
        /// <summary>
        /// These fields hold the results of the last Seek_Certificate call: the chosen certificate,
        /// whether a match was found, and, for the user searches, the candidate collection with its
        /// subjects in Data_Table at the same indexes.
        /// </summary>
        public X509Certificate2 certSelected;
        public bool CertificateFound;
        /// <summary>
        /// Used only by the search that has a user and no issuer. The user-and-issuer search keeps
        /// its match index in a local variable instead.
        /// </summary>
        public int kFound;
        public string[,] Data_Table;
        public X509Certificate2Collection collection;

        /// <summary>
        /// pObjCert is non-null only when pStatus is "OK". Any other outcome is reported as a
        /// Spanish status text.
        /// </summary>
        public void Seek_Certificate(string pUser, string pIssuerName, string pStoreCert, bool seekRevoke, out X509Certificate2 pObjCert, out string pStatus)
        {
            pObjCert = null;
            pStatus = "";
            CertificateFound = false;

            // Searches the My store of the current user, or of the machine when pStoreCert is
            // "Local".
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            if (pStoreCert == "Local")
            {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            }

            // With non-null arguments, exactly one of the four blocks runs, since each tests a
            // different empty/non-empty combination of pUser and pIssuerName.
            if (pUser == "" & pIssuerName != "")
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly true keeps only certificates that are currently valid and chain to a
                // trusted root. Issuer matching is by name.
                X509Certificate2Collection issuerCerts = store.Certificates.Find(X509FindType.FindByIssuerName, pIssuerName, true);
                // A Windows selection dialog is shown. Cancelling it leaves an empty selection and
                // the "No hay certificados para esa AC" status.
                X509Certificate2Collection selection = X509Certificate2UI.SelectFromCollection(issuerCerts, "Seleccionar el Certificado para Firmar", "Pulse en Propiedades para ver el Titular", X509SelectionFlag.SingleSelection);

                if (selection.Count > 0)
                {
                    try
                    {
                        X509Certificate2Enumerator enumerator = selection.GetEnumerator();
                        enumerator.MoveNext();
                        certSelected = enumerator.Current;

                        bool revocado = RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData()));

                        // The revocation check always runs and downloads the CRL. seekRevoke only
                        // decides whether a revoked or uncheckable result blocks the certificate.
                        // Because RevokeAnalize returns true on any failure, a missing or
                        // unreachable CRL also gives "Certificado revocado" when seekRevoke is
                        // true.
                        if (!revocado | !seekRevoke)
                        {
                            if (certSelected.HasPrivateKey)
                            {
                                CertificateFound = true;
                                pObjCert = certSelected;
                                pStatus = "OK";
                            }
                            else
                            {
                                pStatus = "Certificado sin clave privada";
                            }
                        }
                        else
                        {
                            pStatus = "Certificado revocado";
                        }

                    }
                    catch (Exception ex)
                    {
                        pStatus = "No pudo recuperarse el certificado";
                    }
                }
                else
                {
                    pStatus = "No hay certificados para esa AC";
                }
            }
            // No dialog here. The issuer's certificates are searched for a subject whose
            // SERIALNUMBER is the user.
            if (pUser != "" & pIssuerName != "")
            {
                store.Open(OpenFlags.ReadOnly);
                collection = store.Certificates.Find(X509FindType.FindByIssuerName, pIssuerName, true);
                X509Certificate2Enumerator enumerator = collection.GetEnumerator();
                Data_Table = new string[collection.Count, 1];
                while (enumerator.MoveNext())
                {
                    X509Certificate2 current = enumerator.Current;
                    Data_Table[collection.IndexOf(current), 0] = current.Subject;
                }
                // Each match overwrites kFoundOne, so when several certificates match, the last
                // one in collection order is used.
                int kFoundOne = 0;
                for (int k = 0; k < collection.Count; k++)
                {
                    string[] subjectParts = Data_Table[k, 0].Split(',');
                    for (int i = 0; i < subjectParts.Length; i++)
                    {
                        if (IsUserSerialNumber(subjectParts[i], pUser))
                        {
                            CertificateFound = true;
                            kFoundOne = k;
                        }
                    }
                }
                if (CertificateFound)
                {
                    certSelected = new X509Certificate2(collection[kFoundOne]);

                    bool revocado = RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData()));

                    if (!revocado | !seekRevoke)
                    {
                        if (certSelected.HasPrivateKey)
                        {
                            CertificateFound = true;
                            pObjCert = certSelected;
                            pStatus = "OK";
                        }
                        else
                        {
                            pStatus = "Certificado sin clave privada";
                        }
                    }
                    else
                    {
                        pStatus = "Certificado revocado";
                    }
                }
                else
                {
                    pStatus = "No hay un certificado para ese usuario y esa AC";
                }
            }
            // No filter is given, so every currently valid certificate with a trusted chain is
            // offered in the dialog.
            if (pUser == "" & pIssuerName == "")
            {
                store.Open(OpenFlags.ReadOnly);
                collection = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                var selection = X509Certificate2UI.SelectFromCollection(collection, "Seleccionar el Certificado para Firmar", "Pulse en Propiedades para ver el Titular", X509SelectionFlag.SingleSelection);
                if (selection.Count > 0)
                {
                    try
                    {
                        X509Certificate2Enumerator enumerator = selection.GetEnumerator();
                        enumerator.MoveNext();
                        certSelected = enumerator.Current;
                        bool revocado = RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData()));

                        if (!revocado | !seekRevoke)
                        {
                            if (certSelected.HasPrivateKey)
                            {
                                CertificateFound = true;
                                pObjCert = certSelected;
                                pStatus = "OK";
                            }
                            else
                            {
                                pStatus = "Certificado sin clave privada";
                            }
                        }
                        else
                        {
                            pStatus = "Certificado revocado";
                        }
                    }
                    catch (Exception ex)
                    {
                        pStatus = "No pudo recuperarse el certificado";
                    }
                }
                else
                {
                    pStatus = "No hay certificados vigentes";
                }
            }
            if (pUser != "" & pIssuerName == "")
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false here, unlike the search without a user. Expired or untrusted
                // certificates are included in the user match, and the last match in collection
                // order wins.
                collection = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                Data_Table = new string[collection.Count, 1];
                X509Certificate2Enumerator enumerator = collection.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 current = enumerator.Current;
                    Data_Table[collection.IndexOf(current), 0] = current.Subject;
                }
                kFound = 0;
                for (int k = 0; k < collection.Count; k++)
                {
                    string[] subjectParts = Data_Table[k, 0].Split(',');
                    for (int i = 0; i < subjectParts.Length; i++)
                    {
                        if (IsUserSerialNumber(subjectParts[i], pUser))
                        {
                            CertificateFound = true;
                            kFound = k;
                        }
                    }
                }
                if (CertificateFound)
                {
                    certSelected = new X509Certificate2(collection[kFound]);

                    bool revocado = RevokeAnalize(new X509CertificateParser().ReadCertificate(certSelected.GetRawCertData()));

                    if (!revocado | !seekRevoke)
                    {
                        if (certSelected.HasPrivateKey)
                        {
                            CertificateFound = true;
                            pObjCert = certSelected;
                            pStatus = "OK";
                        }
                        else
                        {
                            pStatus = "Certificado sin clave privada";
                        }
                    }
                    else
                    {
                        pStatus = "Certificado revocado";
                    }
                }
                else
                {
                    pStatus = "No hay un certificado para ese usuario";
                }
            }
            // Closes the store opened by whichever search block ran.
            store.Close();
        }
        
        // El SERIALNUMBER del sujeto es el del usuario: "SERIALNUMBER=<usuario>" o "SERIALNUMBER=CUIL <usuario>"
        private static bool IsUserSerialNumber(string subjectPart, string pUser)
        {
            // Subject parts keep the space that follows each comma, hence the Trim. With pUser
            // "123", both " SERIALNUMBER=123" and " SERIALNUMBER=ID 123" match, but "
            // SERIALNUMBER=1234" does not.
            return subjectPart.Contains("SERIALNUMBER") && (subjectPart.Trim() == "SERIALNUMBER=" + pUser.Trim() || subjectPart.Trim().EndsWith(" " + pUser.Trim()));
        }

        //REVOCAR/REVOKE  -------- 
        static private bool RevokeAnalize(Org.BouncyCastle.X509.X509Certificate certi)
        {
            bool revocado = false;
            try
            {
                DerObjectIdentifier oid = new DerObjectIdentifier("2.5.29.31");
                Asn1OctetString obj = certi.GetExtensionValue(oid); //MI OID es el "2.5.29.31"
                byte[] oidc = obj.GetEncoded();
                string url = System.Text.Encoding.UTF8.GetString(oidc); //Directorio que contiene URL de publicaion de CRL                
                // The URL runs from the first "http" through the end of the first ".crl"; the +4
                // is the length of ".crl". For example, with "http" at index 10 and ".crl" at 40,
                // 34 characters are taken. If either marker is missing, Substring throws and the
                // result is revoked.
                int start = url.IndexOf("http");
                int last = url.IndexOf(".crl") - start + 4;
                url = url.Substring(start, last);

                byte[] data;
                using (WebClient webClient = new WebClient())
                {
                    // The CRL is downloaded synchronously each time. A network error ends in the
                    // catch.
                    data = webClient.DownloadData(url);
                }
                var crl = new X509CrlParser().ReadCrl(data);

                // La CRL vale si la firmó el emisor del certificado (el mismo, si es autofirmado)
                X509Chain chain = new X509Chain();
                // NoCheck stops the chain build from doing its own revocation lookup. The chain is
                // built only to find the issuer, and the Build result itself is ignored.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(new X509Certificate2(certi.GetEncoded()));
                // Element 1 is the issuer. A chain with a single element, whether from a
                // self-signed certificate or an issuer that was not found, verifies against the
                // certificate itself.
                X509Certificate2 issuer = chain.ChainElements[chain.ChainElements.Count > 1 ? 1 : 0].Certificate;
                // Verify throws when the CRL signature does not match the issuer key, which counts
                // as revoked.
                crl.Verify(DotNetUtilities.FromX509Certificate(issuer).GetPublicKey());

                revocado = crl.IsRevoked(certi);
            }
            catch (Exception ex)
            {
                // Sin CRL que leer y verificar no se puede dar el certificado por vigente
                revocado = true;
            }
            return revocado;
        }


    }
}
