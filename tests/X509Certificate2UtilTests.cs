using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Security.Tests
{
    public class X509Certificate2UtilTests
    {
        public static byte[] Data(string name)
        {
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));
        }

        [Fact]
        public void ReadsTheDetailsFromDerBytesAndFromACertificate()
        {
            byte[] der = Data("signer.cer");
            foreach (X509Certificate2Util.X509Certificate2Util util in new[] { new X509Certificate2Util.X509Certificate2Util(der), new X509Certificate2Util.X509Certificate2Util(new X509Certificate2(der)) })
            {
                Assert.Equal("Test Signer", util.GetCertificateSubjectField("CN"));
                Assert.Equal("Security Ltd", util.GetCertificateSubjectField("O"));
                Assert.Equal("Pune", util.GetCertificateSubjectField("L"));
                Assert.Equal("Maharashtra", util.GetCertificateSubjectField("S"));
                Assert.Equal("IN", util.GetCertificateSubjectField("C"));
                Assert.Equal("signer@example.com", util.GetCertificateSubjectField("E"));
                Assert.Equal("1CF1A5B2A54CCF7124B6B75728139C2D2512E3CF", util.GetCertificateSerialNumber());
                Assert.Equal(new DateTime(2070, 1, 1), DateTime.Parse(util.GetCertificateExpiryDate()).ToUniversalTime());
                Assert.Equal(der, X509Certificate2Util.X509Certificate2Util.GetCertificateData(util.GetX509Certificate2()));
            }
        }

        [Fact]
        public void RejectsAnEmptyAttributeAFieldTheSubjectLacksAndNoCertificate()
        {
            X509Certificate2Util.X509Certificate2Util util = new X509Certificate2Util.X509Certificate2Util(Data("signer.cer"));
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
            Assert.Throws<CryptographicException>(() => util.CompareX509Certificate(new X509Certificate2(Data("expired.der"))));
        }

        [Fact]
        public void ChecksTheValidityPeriod()
        {
            X509Certificate2Util.X509Certificate2Util.CheckValidity(new X509Certificate2(Data("signer.cer")));
            Assert.Equal("The Certificate has expired", Assert.Throws<CryptographicException>(() => X509Certificate2Util.X509Certificate2Util.CheckValidity(new X509Certificate2(Data("expired.der")))).Message);
            Assert.Equal("The Certificate is not yet valid", Assert.Throws<CryptographicException>(() => X509Certificate2Util.X509Certificate2Util.CheckValidity(new X509Certificate2(Data("future.der")))).Message);
        }
    }
}
