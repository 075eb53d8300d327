/*
 * Installs a signing certificate with its private key into the current user's personal store via
 * the certmgr tool, marks it trusted, and finds its position in the store. Tests then feed that
 * position, or an empty line, to the certificate selection dialog through Console.SetIn, so the
 * chosen certificate or no certificate comes back. The collection definition makes xUnit build one
 * fixture for every class marked "Signer in store", so the certificate is installed once, and
 * Dispose takes it out of the stores after those tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using XmlSigning;

namespace Security.Tests
{
    /// <summary>
    /// Puts the signer with its key into the current user's personal store and trusts it, and takes both out again.
    /// </summary>
    public class SignerInStore : IDisposable
    {
        /// <summary>
        /// Loaded from DER bytes without a key, so it serves only to match thumbprints and to name
        /// the certificate for removal.
        /// </summary>
        public readonly X509Certificate2 Signer = new X509Certificate2(X509Certificate2UtilTests.Data("signer.cer"));

        // the signer's number in the selection dialog's list
        public readonly string Choice;

        public SignerInStore()
        {
            // The bare file names resolve against the data folder that Certmgr sets as the working
            // directory.
            Certmgr("-importKey -c -p test My signer.pfx");
            Certmgr("-add -c My signer.cer");
            Certmgr("-add -c Trust signer.cer");
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Counting from 1 matches the numbers the selection dialog prints; if the signer is
            // not found, Choice stays null.
            for (int i = 0; i < store.Certificates.Count; i++)
            {
                if (store.Certificates[i].Thumbprint == Signer.Thumbprint) Choice = (i + 1).ToString();
            }
            store.Close();
        }

        static void Certmgr(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("certmgr", arguments);
            info.WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process certmgr = Process.Start(info);
            // Draining the redirected output before WaitForExit keeps the child process from
            // blocking on a full output pipe.
            certmgr.StandardOutput.ReadToEnd();
            certmgr.WaitForExit();
        }

        public void Dispose()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Removes the certificate from the personal store and the root store, each opened
            // read-write.
            store.Remove(Signer);
            store.Close();
            X509Store trust = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            trust.Open(OpenFlags.ReadWrite);
            trust.Remove(Signer);
            trust.Close();
        }
    }

    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which matters because Console.SetIn
    /// swaps a process-wide input.
    /// </summary>
    [CollectionDefinition("Signer in store")]
    public class SignerInStoreCollection : ICollectionFixture<SignerInStore>
    {
    }

    [Collection("Signer in store")]
    public class StoreTests
    {
        readonly SignerInStore store;

        public StoreTests(SignerInStore store)
        {
            this.store = store;
        }

        [Fact]
        public void PicksTheChosenCertificateAndNoneOnCancel()
        {
            // The dialog reads one line; with an empty reader ReadLine returns null, TryParse
            // fails, and nothing is selected, so the method returns null.
            Console.SetIn(new StringReader(store.Choice));
            Assert.Equal(store.Signer.Thumbprint, X509Certificate2Util.X509Certificate2Util.GetCertificateFromStore().Thumbprint);
            Console.SetIn(new StringReader(""));
            Assert.Null(X509Certificate2Util.X509Certificate2Util.GetCertificateFromStore());
        }

        [Fact]
        public void SignsAFileWithTheChosenCertificateAndCancels()
        {
            string fileName = XmlSignatureTests.UnsignedFile();
            Console.SetIn(new StringReader(store.Choice));
            // "1" is the success result, while a cancelled selection returns "Action Cancel".
            Assert.Equal("1", XmlSignature.SignXml(fileName, false));
            Assert.True(XmlSignature.VerifySignedXml(XmlSignatureTests.Load(fileName)));
            Console.SetIn(new StringReader(""));
            Assert.Equal("Action Cancel", XmlSignature.SignXml(XmlSignatureTests.UnsignedFile(), false));
        }
    }
}
