/*
 * Signs fresh temp files holding a small invoice with a key-bearing signer, then checks the added
 * elements and the returned key, verification of both a path and a loaded document, rejection of a
 * changed amount, and reading the signing certificate back. The class joins the "Signer in store"
 * collection, so it runs with the fixture installed and never in parallel with the tests that
 * redirect standard input.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;
using XmlSigning;

namespace Security.Tests
{
    [Collection("Signer in store")]
    public class XmlSignatureTests
    {
        /// <summary>
        /// The PFX carries the private key that signing needs.
        /// </summary>
        public static readonly X509Certificate2 Signer = new X509Certificate2(X509Certificate2UtilTests.Data("signer.pfx"), "test");

        public static string UnsignedFile()
        {
            // GetTempFileName creates an empty file, and the invoice text then overwrites it.
            string fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "<Invoice><Amount>100</Amount></Invoice>");
            return fileName;
        }

        static string SignedFile()
        {
            string fileName = UnsignedFile();
            // The result is ignored here, and callers check the signature themselves.
            XmlSignature.SignXml(fileName, Signer, false);
            return fileName;
        }

        public static XmlDocument Load(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            return doc;
        }

        [Fact]
        public void ValidatesTheSignersChainOffline()
        {
            Assert.True(XmlSignature.ValidateCert(Signer, false));
            Assert.False(XmlSignature.ValidateCert(new X509Certificate2(X509Certificate2UtilTests.Data("other.der")), false));
        }

        [Fact]
        public void SignsAFileWithAGivenCertificate()
        {
            string fileName = UnsignedFile();
            // On success SignXml returns the signer's public key as an XML string.
            Assert.Equal(Signer.PublicKey.Key.ToXmlString(false), XmlSignature.SignXml(fileName, Signer, false));
            XmlDocument doc = Load(fileName);
            // Signing adds SignedBy, CertificateExpiredOn and SignedOn elements plus a Signature
            // element in the XML-DSig namespace.
            Assert.Equal(Signer.Subject, doc.DocumentElement["SignedBy"].InnerText);
            Assert.Equal(Signer.GetExpirationDateString(), doc.DocumentElement["CertificateExpiredOn"].InnerText);
            Assert.NotNull(doc.DocumentElement["SignedOn"]);
            Assert.NotNull(doc.DocumentElement["Signature", "http://www.w3.org/2000/09/xmldsig#"]);
            // A null certificate yields a message string, not an exception.
            Assert.Equal("Certificate is not Selected", XmlSignature.SignXml(fileName, null, false));
        }

        [Fact]
        public void VerifiesASignedFileAndDocumentAndRejectsAChangedOne()
        {
            string fileName = SignedFile();
            Assert.True(XmlSignature.VerifySignedXml(fileName));
            Assert.True(XmlSignature.VerifySignedXml(Load(fileName)));

            XmlDocument doc = Load(fileName);
            // Changing the signed amount from 100 to 1000 must make both the file and the document
            // overloads return false.
            doc.DocumentElement["Amount"].InnerText = "1000";
            doc.Save(fileName);
            Assert.False(XmlSignature.VerifySignedXml(fileName));
            Assert.False(XmlSignature.VerifySignedXml(doc));

            // A document from the data folder that this signer never signed must fail
            // verification.
            fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "stranger.xml");
            Assert.False(XmlSignature.VerifySignedXml(fileName));
            Assert.False(XmlSignature.VerifySignedXml(Load(fileName)));
        }

        [Fact]
        public void ReadsTheSigningCertificateFromAFileAndADocument()
        {
            string fileName = SignedFile();
            // The file overload's result exposes GetRawCertData and the document overload's
            // exposes RawData, both equal to the signer's DER; a missing file gives null instead
            // of throwing.
            Assert.Equal(Signer.RawData, GetCertificatFromSignedXML.getCertificateFromSignedXMLFile(fileName).GetRawCertData());
            Assert.Equal(Signer.RawData, GetCertificatFromSignedXML.getCertificateFromSignedXMLFile(Load(fileName)).RawData);
            Assert.Null(GetCertificatFromSignedXML.getCertificateFromSignedXMLFile(fileName + ".missing"));
        }
    }
}
