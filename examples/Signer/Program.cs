// Ejemplo de SignerDocuments e IndiSetClass: lo que hacen Page_SigningPDF y Page_SigningXML, sin pantallas.
// Uso: Signer "<SERIALNUMBER del certificado>" <entrada> <salida> [razón] [lugar]
// Firma un .pdf (SignHashed), un .xml (SignNowXML) o cualquier otro archivo (SignNow7, PKCS#7 separado)
// y registra la operación en la bitácora y en cynovo_TrustAudit.
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using IndiSetClass.activityLog;
using SignerDocuments;

namespace Signer
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string user = args[0];
            string source = args[1];
            string target = args[2];
            string reason = args.Length > 3 ? args[3] : "Firma de documento";
            string location = args.Length > 4 ? args[4] : "CynoVo PKI";
            string acpConnStr = ConfigurationManager.AppSettings["acpConnStr"];
            string acpCompany = ConfigurationManager.AppSettings["acpCompanyCode"];
            new System.Windows.Application().Properties["acpConnStr"] = acpConnStr;

            X509Certificate2 cert;
            string status;
            new SeekerCert().Seek_Certificate(user, "", "User", false, out cert, out status);
            if (status != "OK")
            {
                Console.WriteLine(status);
                return 1;
            }

            string extension = Path.GetExtension(source).ToLowerInvariant();
            string appCode;
            string functionCode;
            if (extension == ".pdf")
            {
                appCode = "SIGN_PDF";
                functionCode = "CYNOVO PKI SIGN PDF";
                status = new DeskTopSignerPDF().SignHashed(source, target, cert, "", "", reason, location, "A4BR", "", "S/TSA", 0, 0, 0, 0, 0);
            }
            else
            {
                string msg;
                bool signed;
                if (extension == ".xml")
                {
                    appCode = "SIGN_XML";
                    functionCode = "CYNOVO PKI SIGN XML";
                    signed = new SignerDoc().SignNowXML(cert, source, target, out msg);
                }
                else
                {
                    appCode = "SIGN_P7";
                    functionCode = "CYNOVO PKI SIGN PKCS7";
                    signed = new SignerDoc().SignNow7(cert, source, target, out msg);
                }
                status = signed ? "OK" : msg;
            }
            Console.WriteLine(status);
            if (status != "OK")
            {
                return 1;
            }

            new cmActivityLog().Insert_ActivityLog(acpConnStr, acpCompany, "0", DateTime.Now, "PKI_User", functionCode, Path.GetFileName(source), "CynoVo PKI. Firma de " + Path.GetFileName(source));

            string cn = cert.GetNameInfo(X509NameType.SimpleName, false);
            object[] audit = new object[9];
            audit[0] = acpCompany;
            audit[1] = DateTime.Now.ToString("yyyyMMdd H:m");
            audit[2] = appCode;
            audit[3] = "A";
            audit[4] = ConfigurationManager.AppSettings["acpLoginName"];
            audit[5] = cn.Length > 25 ? cn.Substring(0, 25) : cn;
            audit[6] = DateTime.Now.AddYears(5).ToString("yyyyMMdd");
            audit[7] = cert.Issuer.Length > 50 ? cert.Issuer.Substring(0, 50) : cert.Issuer;
            audit[8] = source.Length > 50 ? source.Substring(source.Length - 50) : source;
            new cmInsertElement_app().Insert_Element(acpConnStr, audit, "cynovo_TrustAudit", 9);
            return 0;
        }
    }
}
