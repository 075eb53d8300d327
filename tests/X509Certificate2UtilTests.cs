/*
 * Checks the certificate wrapper against fixed certificates from the data folder next to the test
 * assembly: subject fields, serial number, expiry and raw bytes, errors for bad input, comparison,
 * and validity checks. For the limits of the validity period, which fixed files cannot pin to the
 * current time, BouncyCastle builds fresh self-signed certificates whose windows start or end one
 * second from now.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    public class X509Certificate2UtilTests
    {
        public static byte[] Data(string name)
        {
            // All fixture files, such as signer.cer, other.der, expired.der and future.der, are
            // read from the data folder beside the test assembly.
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));
        }

        // a self-signed certificate valid from notBefore to notAfter
        static X509Certificate2 Certificate(DateTime notBefore, DateTime notAfter)
        {
            // The issuer equals the subject and the certificate is signed with its own private
            // key, so it is self-signed with serial 1.
            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(new X509Name("CN=Today"));
            generator.SetSubjectDN(new X509Name("CN=Today"));
            generator.SetNotBefore(notBefore);
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(pair.Public);
            // GetEncoded yields the DER bytes that X509Certificate2 loads, and the private key is
            // not attached.
            return new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private)).GetEncoded());
        }

        [Fact]
        public void ReadsTheDetailsFromDerBytesAndFromACertificate()
        {
            byte[] der = Data("signer.cer");
            // Running the same assertions over the byte-array and the X509Certificate2
            // constructors requires that both give identical results.
            foreach (X509Certificate2Util.X509Certificate2Util util in new[] { new X509Certificate2Util.X509Certificate2Util(der), new X509Certificate2Util.X509Certificate2Util(new X509Certificate2(der)) })
            {
                Assert.Equal("Test Signer", util.GetCertificateSubjectField("CN"));
                Assert.Equal("Security Ltd", util.GetCertificateSubjectField("O"));
                Assert.Equal("Pune", util.GetCertificateSubjectField("L"));
                Assert.Equal("Maharashtra", util.GetCertificateSubjectField("S"));
                Assert.Equal("IN", util.GetCertificateSubjectField("C"));
                Assert.Equal("signer@example.com", util.GetCertificateSubjectField("E"));
                Assert.Equal("1CF1A5B2A54CCF7124B6B75728139C2D2512E3CF", util.GetCertificateSerialNumber());
                // The expiry string is parsed as local time, and converting it to UTC makes the
                // check independent of the machine's time zone.
                Assert.Equal(new DateTime(2070, 1, 1), DateTime.Parse(util.GetCertificateExpiryDate()).ToUniversalTime());
                // Round trip: the raw data of the wrapped certificate must equal the original DER
                // bytes.
                Assert.Equal(der, X509Certificate2Util.X509Certificate2Util.GetCertificateData(util.GetX509Certificate2()));
            }
        }

        [Fact]
        public void RejectsAnEmptyAttributeAFieldTheSubjectLacksAndNoCertificate()
        {
            X509Certificate2Util.X509Certificate2Util util = new X509Certificate2Util.X509Certificate2Util(Data("signer.cer"));
            // An empty attribute throws ArgumentNullException, while a field the subject lacks
            // throws a plain Exception; Assert.Throws matches the exact type, so a subclass would
            // fail.
            Assert.Throws<ArgumentNullException>(() => util.GetCertificateSubjectField(""));
            Assert.Equal("Attribute not found in csertificate.", Assert.Throws<Exception>(() => util.GetCertificateSubjectField("OU")).Message);
            Assert.Throws<Exception>(() => X509Certificate2Util.X509Certificate2Util.GetCertificateData(null));
        }

        [Fact]
        public void ComparesTheSameCertificateTrueAnotherFalseAndRejectsAnExpiredOne()
        {
            X509Certificate2Util.X509Certificate2Util util = new X509Certificate2Util.X509Certificate2Util(Data("signer.cer"));
            Assert.True(util.CompareX509Certificate(new X509Certificate2(Data("signer.cer"))));
            Assert.False(util.CompareX509Certificate(new X509Certificate2(Data("other.der"))));
            // An expired certificate makes the comparison throw instead of returning false.
            Assert.Throws<CryptographicException>(() => util.CompareX509Certificate(new X509Certificate2(Data("expired.der"))));
        }

        [Fact]
        public void ChecksTheValidityPeriod()
        {
            X509Certificate2Util.X509Certificate2Util.CheckValidity(new X509Certificate2(Data("signer.cer")));
            // Both messages are asserted word for word, so changing their text breaks these tests.
            Assert.Equal("The Certificate has expired", Assert.Throws<CryptographicException>(() => X509Certificate2Util.X509Certificate2Util.CheckValidity(new X509Certificate2(Data("expired.der")))).Message);
            Assert.Equal("The Certificate is not yet valid", Assert.Throws<CryptographicException>(() => X509Certificate2Util.X509Certificate2Util.CheckValidity(new X509Certificate2(Data("future.der")))).Message);

            // valid since a second ago, and expired a second ago
            X509Certificate2Util.X509Certificate2Util.CheckValidity(Certificate(DateTime.UtcNow.AddSeconds(-1), DateTime.UtcNow.AddDays(1)));
            // The first window opened one second ago and the second closed one second ago, so both
            // sit just past their limits at the time of the check.
            Assert.Equal("The Certificate has expired", Assert.Throws<CryptographicException>(() => X509Certificate2Util.X509Certificate2Util.CheckValidity(Certificate(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddSeconds(-1)))).Message);
        }
    }
}
