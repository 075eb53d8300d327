using System;
using System.Xml;
using XmlSigning;

namespace Example
{
    /// <summary>
    /// Signs an XML file with a certificate picked from the store, verifies it and reads the signer back.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // SignXml shows the certificate selection and overwrites args[0]. Any result other
            // than "1" is a cancel or error message.
            string result = XmlSignature.SignXml(args[0], false);
            Console.WriteLine(result);
            if (result != "1") return;
            Console.WriteLine(XmlSignature.VerifySignedXml(args[0]));

            XmlDocument doc = new XmlDocument();
            doc.Load(args[0]);
            // Reads the signer back from the X509Certificate element written into the signature.
            X509Certificate2Util.X509Certificate2Util signer = new X509Certificate2Util.X509Certificate2Util(GetCertificatFromSignedXML.getCertificateFromSignedXMLFile(doc));
            Console.WriteLine(signer.GetCertificateSubjectField("CN"));
            Console.WriteLine(signer.GetCertificateSerialNumber());
            Console.WriteLine(signer.GetCertificateExpiryDate());
        }
    }
}
