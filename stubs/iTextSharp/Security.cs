// Reemplazo de iTextSharp 5 (stubs/iTextSharp): los tipos de iTextSharp.text.pdf.security que usa DeskTopSignerPDF.
// La firma la hace iTextSharp.LGPLv2.Core (MakeSignature.SignDetached); aquí sólo las interfaces de iText 5,
// los clientes que LGPL no tiene (PrivateKeySignature, CrlClientOnline, OcspClientBouncyCastle()) y los adaptadores.
extern alias lgpl;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using LgplSecurity = lgpl::iTextSharp.text.pdf.security;
using LgplPdf = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard
    {
        CADES
    }

    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    public interface ICrlClient
    {
        ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url);
    }

    public interface IOcspClient
    {
        byte[] GetEncoded(X509Certificate checkCert, X509Certificate rootCert, string url);
    }

    public interface ITSAClient
    {
        int GetTokenSizeEstimate();
        // imprint: el resumen (digest) de la firma a sellar
        byte[] GetTimeStampToken(byte[] imprint);
    }

    public class PrivateKeySignature : IExternalSignature
    {
        private readonly ICipherParameters pk;
        private readonly string hashAlgorithm;
        private readonly string encryptionAlgorithm;

        public PrivateKeySignature(ICipherParameters pk, string hashAlgorithm)
        {
            this.pk = pk;
            this.hashAlgorithm = hashAlgorithm;
            encryptionAlgorithm = pk is ECPrivateKeyParameters ? "ECDSA" : pk is DsaPrivateKeyParameters ? "DSA" : "RSA";
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            return encryptionAlgorithm;
        }

        public byte[] Sign(byte[] message)
        {
            ISigner signer = SignerUtilities.GetSigner(hashAlgorithm.Replace("-", "") + "with" + encryptionAlgorithm);
            signer.Init(true, pk);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }

    public class X509Certificate2Signature : IExternalSignature
    {
        private readonly LgplSecurity.X509Certificate2Signature inner;

        public X509Certificate2Signature(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string hashAlgorithm)
        {
            inner = new LgplSecurity.X509Certificate2Signature(certificate, hashAlgorithm);
        }

        public string GetHashAlgorithm()
        {
            return inner.GetHashAlgorithm();
        }

        public string GetEncryptionAlgorithm()
        {
            return inner.GetEncryptionAlgorithm();
        }

        public byte[] Sign(byte[] message)
        {
            return inner.Sign(message);
        }
    }

    // Descarga las CRL de las direcciones dadas; las que no son direcciones válidas o fallan se omiten
    public class CrlClientOnline : ICrlClient
    {
        private readonly List<Uri> urls = new List<Uri>();

        public CrlClientOnline(params string[] crls)
        {
            foreach (string crl in crls)
            {
                Uri uri;
                if (crl != null && Uri.TryCreate(crl, UriKind.Absolute, out uri))
                {
                    urls.Add(uri);
                }
            }
        }

        public ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url)
        {
            List<byte[]> encoded = new List<byte[]>();
            using (WebClient client = new WebClient())
            {
                foreach (Uri uri in urls)
                {
                    try
                    {
                        encoded.Add(client.DownloadData(uri));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return encoded;
        }
    }

    public class OcspClientBouncyCastle : IOcspClient
    {
        public byte[] GetEncoded(X509Certificate checkCert, X509Certificate rootCert, string url)
        {
            if (checkCert == null || rootCert == null)
            {
                return null;
            }
            try
            {
                return new LgplPdf.OcspClientBouncyCastle(checkCert, rootCert, url).GetEncoded();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly LgplPdf.TsaClientBouncyCastle inner;

        public TSAClientBouncyCastle(string url)
        {
            inner = new LgplPdf.TsaClientBouncyCastle(url);
        }

        public int GetTokenSizeEstimate()
        {
            return inner.GetTokenSizeEstimate();
        }

        public byte[] GetTimeStampToken(byte[] imprint)
        {
            return inner.GetTimeStampToken(null, imprint);
        }
    }

    public static class MakeSignature
    {
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain,
            ICollection<ICrlClient> crlList, IOcspClient ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            LgplSecurity.MakeSignature.SignDetached(sap.Inner, new SignatureAdapter(externalSignature), chain,
                crlList == null ? null : crlList.Select(c => (LgplSecurity.ICrlClient)new CrlAdapter(c)).ToList(),
                ocspClient == null ? null : new OcspAdapter(ocspClient, chain.ToArray()),
                tsaClient == null ? null : new TsaAdapter(tsaClient),
                estimatedSize, LgplSecurity.CryptoStandard.Cades);
            sap.Output.Close();
        }

        private class SignatureAdapter : LgplSecurity.IExternalSignature
        {
            private readonly IExternalSignature inner;
            public SignatureAdapter(IExternalSignature inner) { this.inner = inner; }
            public string GetHashAlgorithm() { return inner.GetHashAlgorithm(); }
            public string GetEncryptionAlgorithm() { return inner.GetEncryptionAlgorithm(); }
            public byte[] Sign(byte[] message) { return inner.Sign(message); }
        }

        private class CrlAdapter : LgplSecurity.ICrlClient
        {
            private readonly ICrlClient inner;
            public CrlAdapter(ICrlClient inner) { this.inner = inner; }
            public ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url) { return inner.GetEncoded(checkCert, url); }
        }

        // LGPL pide la respuesta OCSP sin argumentos: se consulta por el primer certificado de la cadena y su emisor
        private class OcspAdapter : LgplPdf.IOcspClient
        {
            private readonly IOcspClient inner;
            private readonly X509Certificate[] chain;
            public OcspAdapter(IOcspClient inner, X509Certificate[] chain) { this.inner = inner; this.chain = chain; }
            public byte[] GetEncoded() { return chain.Length < 2 ? null : inner.GetEncoded(chain[0], chain[1], null); }
        }

        private class TsaAdapter : LgplPdf.ITsaClient
        {
            private readonly ITSAClient inner;
            public TsaAdapter(ITSAClient inner) { this.inner = inner; }
            public int GetTokenSizeEstimate() { return inner.GetTokenSizeEstimate(); }
            public byte[] GetTimeStampToken(LgplPdf.PdfPkcs7 caller, byte[] imprint) { return inner.GetTimeStampToken(imprint); }
        }
    }
}
