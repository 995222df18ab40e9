// Sustituto de una Autoridad de Sellado de Tiempo (stubs/Tsa): no es una TSA real. Servidor RFC 3161 por HTTP en
// 127.0.0.1 que responde cada solicitud con un sello firmado por el generador de respuestas de BouncyCastle y un
// certificado de prueba propio, creado al iniciar ("CN=CynoVo TSA stand-in"). Uso: Tsa <puerto>
using System;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

public static class Program
{
    public static void Main(string[] args)
    {
        RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();

        X509Name name = new X509Name("CN=CynoVo TSA stand-in, C=AR");
        X509V3CertificateGenerator certificate = new X509V3CertificateGenerator();
        certificate.SetSerialNumber(BigInteger.One);
        certificate.SetIssuerDN(name);
        certificate.SetSubjectDN(name);
        certificate.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certificate.SetNotAfter(DateTime.UtcNow.AddYears(1));
        certificate.SetPublicKey(pair.Public);
        certificate.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
        X509Certificate tsaCertificate = certificate.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));

        TimeStampTokenGenerator tokens = new TimeStampTokenGenerator(pair.Private, tsaCertificate, TspAlgorithms.Sha256, "1.2.3.4.1");
        tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { tsaCertificate }));
        TimeStampResponseGenerator responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("TSA stand-in listening on http://127.0.0.1:" + args[0] + "/");
        for (long serial = 1; ; serial++)
        {
            HttpListenerContext context = listener.GetContext();
            MemoryStream request = new MemoryStream();
            context.Request.InputStream.CopyTo(request);
            TimeStampResponse response;
            try
            {
                response = responses.Generate(new TimeStampRequest(request.ToArray()), BigInteger.ValueOf(serial), DateTime.UtcNow);
            }
            catch (IOException)
            {
                response = responses.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, "solicitud mal formada");
            }
            byte[] reply = response.GetEncoded();
            context.Response.ContentType = "application/timestamp-reply";
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }
    }
}
