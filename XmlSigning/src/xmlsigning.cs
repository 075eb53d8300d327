/*
 * Signs an XML file with an X.509 certificate chosen from the current user's personal store, and
 * checks such signatures. SignXml loads the file and appends signing-date, signer and expiry
 * elements to the root. It then signs the whole document with an enveloped XML-DSig signature that
 * carries the key value and the certificate, and overwrites the file. It reports status as strings
 * rather than exceptions. VerifySignedXml reads the embedded certificate back out through
 * GetCertificatFromSignedXML and then checks the signature and the certificate together. The
 * file-based extraction also shows the certificate in the Windows dialog, through the P/Invoke
 * declarations and struct below.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace XmlSigning
{
    /// <summary>
    /// Summary description for XmlSignature.
    /// </summary>
    public class XmlSignature
    {
        /// <summary>
        /// Returns the first selected certificate as Base64 of its raw encoded bytes, or a status
        /// text in its place. Cancelling leaves the collection empty, so certs[0] throws
        /// ArgumentOutOfRangeException and the method returns "Action Cancel". Any other exception
        /// returns its message.
        /// </summary>
        private static string getCertificateString()
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certs =
                    X509Certificate2UI.SelectFromCollection(
                    store.Certificates,
                    "Digital Certificates available",
                    "Select your digital certificate",
                    X509SelectionFlag.MultiSelection);
                // MultiSelection lets the user choose several certificates, but only the first of
                // the returned collection is used.
                X509Certificate2 cert = certs[0];
                if (cert != null) return Convert.ToBase64String(cert.GetRawCertData());
                else return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                return "Action Cancel";
            }
            catch (Exception exMsg)
            {
                return exMsg.Message;
            }
        }
        /// <summary>
        /// Uses the same Base64 encoding as the dialog overload, but for a supplied certificate; a
        /// null certificate gives null.
        /// </summary>
        private static string getCertificateString(X509Certificate2 cert1)
        {
            if (cert1 != null) return Convert.ToBase64String(cert1.GetRawCertData());
            else return null;
        }
        /// <summary>
        /// Shows the same selection dialog and returns the first chosen certificate. Only
        /// CryptographicException is turned into null here. An empty selection's
        /// ArgumentOutOfRangeException from certs[0] reaches the caller, and SignXml maps it to
        /// "Action Cancel".
        /// </summary>
        public static X509Certificate2 getCertificate()
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certs =
                    X509Certificate2UI.SelectFromCollection(
                    store.Certificates,
                    "Selection",
                    "Select a certificate",
                    X509SelectionFlag.MultiSelection);
                X509Certificate2 cert = certs[0];
                if (cert != null) return cert;
                else return null;
            }
            catch (CryptographicException)
            {
                return (null);
            }
        }
        /// <summary>
        /// Builds an RSA provider bound to a named CSP and key container, using the container's
        /// signature key pair rather than its exchange pair.
        /// </summary>
        private static RSACryptoServiceProvider GenCsp()
        {
            //cspparams
            CspParameters csp = new CspParameters();
            csp.ProviderName = "Datakey RSA CSP";
            csp.KeyNumber = (int)KeyNumber.Signature;
            csp.KeyContainerName = "MY";
            return new RSACryptoServiceProvider(csp);
        }

        /// <summary>
        /// Check whether the signing certificate is valid or not
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="revocationModeOnline"></param>
        /// <returns></returns>
        public static bool ValidateCert(X509Certificate2 certificate, bool revocationModeOnline)
        {
            X509Chain chain = new X509Chain();

            // check the entire certificate chain for revocation
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;

            // online or offline revocation verification
            if (revocationModeOnline)
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            else
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;

            // wait no more than 30 seconds for download to complete
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);

            // set no verification flags (ignore no chain errors)
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            // Build returns true only when the chain validates with no errors. The per-element
            // status details are discarded, so callers see only the boolean.
            return chain.Build(certificate);
        }

        /// <summary>
        /// Sign xml and return "1" on success.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string SignXml(string fileName, bool revocationModeOnline)
        {
            // Every outcome is reported as a string: "1" means the file was signed, and anything
            // else is a status text or an exception message.
            try
            {
                // Cancelling this picker surfaces below as ArgumentOutOfRangeException, which the
                // method turns into "Action Cancel".
                X509Certificate2 myCert = getCertificate();
                if (!ValidateCert(myCert, revocationModeOnline))
                {
                    return "Certificate is Not Valid";
                }

                XmlDocument doc = new XmlDocument();

                // The file is read fully and its stream closed first, because the same path is
                // reopened with FileMode.Create at the end.
                using (FileStream rdr = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    doc.Load(rdr);
                    rdr.Close();
                }

                //Add signed date element
                XmlElement signedDateElem = doc.CreateElement("SignedOn");
                // These three elements are appended before the signature is computed, so they are
                // part of the signed content. The date uses local time in the current culture's
                // long format. Editing any of them afterward makes verification fail.
                signedDateElem.InnerText = DateTime.Now.ToLongDateString();
                doc.DocumentElement.AppendChild(signedDateElem);

                //Add signer element
                XmlElement signedByElem = doc.CreateElement("SignedBy");
                signedByElem.InnerText = myCert.Subject;
                doc.DocumentElement.AppendChild(signedByElem);

                //Add expiry date element
                XmlElement certExpiryDateElem = doc.CreateElement("CertificateExpiredOn");
                certExpiryDateElem.InnerText = myCert.GetExpirationDateString();
                doc.DocumentElement.AppendChild(certExpiryDateElem);

                // The cast needs the certificate's private key to be exposed as an
                // RSACryptoServiceProvider. Any other key type throws InvalidCastException, and
                // the general catch returns its message.
                RSACryptoServiceProvider key = (RSACryptoServiceProvider)myCert.PrivateKey;

                SignedXml signedXml = new SignedXml(doc);

                // Add the key to the SignedXml document. 
                signedXml.SigningKey = key;

                // Set key canonicalization simple
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;

                // Create a reference to be signed. 
                Reference reference = new Reference(String.Empty);

                // An empty URI references the whole document. The enveloped transform drops the
                // Signature element from the digest, so appending that element to the root below
                // does not change what was signed.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

                signedXml.AddReference(reference);

                // Create a new KeyInfo object
                KeyInfo keyInfo = new KeyInfo();

                // Load the certificate into the KeyInfoX509Data object.
                KeyInfoX509Data keyInfoData = new KeyInfoX509Data(myCert);

                // add the public key value of the signing key
                RSAKeyValue keyValue = new RSAKeyValue(key);

                // KeyInfo carries both the RSA public key value and the full certificate.
                // Verification later reads the certificate back from the X509Certificate element
                // added here.
                keyInfo.AddClause(keyValue);

                // supply signing certificate to keyInfo
                keyInfo.AddClause(keyInfoData);

                // attach keyinfo with the signature
                signedXml.KeyInfo = keyInfo;

                //calculate signature
                signedXml.ComputeSignature();

                //get the signature related xml element
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                //append at the end of xml document
                doc.DocumentElement.AppendChild(xmlDigitalSignature);

                // FileMode.Create truncates the original, so the signed document replaces the
                // unsigned one at the same path.
                using (FileStream rdr = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    doc.Save(rdr);
                    rdr.Close();
                }
                return "1";
            }
            catch (ArgumentOutOfRangeException)
            {
                return "Action Cancel";
            }
            catch (Exception exMsg)
            {
                return exMsg.Message;
            }
        }

        /// <summary>
        /// Runs the same signing steps as the overload above, but for a certificate supplied by the
        /// caller. On success it returns the signing key's public part as XML instead of "1". A
        /// null certificate returns "Certificate is not Selected" without touching the file.
        /// </summary>
        public static string SignXml(string fileName, X509Certificate2 myCert, bool revocationModeOnline)
        {
            try
            {
                if (myCert != null)
                {
                    if (!ValidateCert(myCert, revocationModeOnline))
                    {
                        return "Certificate is Not Valid";
                    }

                    XmlDocument doc = new XmlDocument();

                    using (FileStream rdr = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        doc.Load(rdr);
                        rdr.Close();
                    }

                    //Add signed date element
                    XmlElement signedDateElem = doc.CreateElement("SignedOn");
                    signedDateElem.InnerText = DateTime.Now.ToLongDateString();
                    doc.DocumentElement.AppendChild(signedDateElem);

                    //Add signer element
                    XmlElement signedByElem = doc.CreateElement("SignedBy");
                    signedByElem.InnerText = myCert.Subject;
                    doc.DocumentElement.AppendChild(signedByElem);

                    //Add expiry date element
                    XmlElement certExpiryDateElem = doc.CreateElement("CertificateExpiredOn");
                    certExpiryDateElem.InnerText = myCert.GetExpirationDateString();
                    doc.DocumentElement.AppendChild(certExpiryDateElem);

                    RSACryptoServiceProvider key = (RSACryptoServiceProvider)myCert.PrivateKey;

                    SignedXml signedXml = new SignedXml(doc);

                    // Add the key to the SignedXml document. 
                    signedXml.SigningKey = key;

                    // Set key canonicalization simple
                    signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;

                    // Create a reference to be signed. 
                    Reference reference = new Reference(String.Empty);

                    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

                    signedXml.AddReference(reference);

                    // Create a new KeyInfo object
                    KeyInfo keyInfo = new KeyInfo();

                    // Load the certificate into the KeyInfoX509Data object.
                    KeyInfoX509Data keyInfoData = new KeyInfoX509Data(myCert);

                    // add the public key value of the signing key
                    RSAKeyValue keyValue = new RSAKeyValue(key);

                    keyInfo.AddClause(keyValue);

                    // supply signing certificate to keyInfo
                    keyInfo.AddClause(keyInfoData);

                    // attach keyinfo with the signature
                    signedXml.KeyInfo = keyInfo;

                    //calculate signature
                    signedXml.ComputeSignature();

                    //get the signature related xml element
                    XmlElement xmlDigitalSignature = signedXml.GetXml();

                    //append at the end of xml document
                    doc.DocumentElement.AppendChild(xmlDigitalSignature);

                    using (FileStream rdr = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                    {
                        doc.Save(rdr);
                        rdr.Close();
                    }
                    // Passing false to ToXmlString leaves out the private parameters, so only the
                    // modulus and exponent are returned.
                    return (signedXml.SigningKey.ToXmlString(false));
                }
                else
                {
                    return "Certificate is not Selected";
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                return "Action Cancel";
            }
            catch (Exception exMsg)
            {
                return exMsg.Message;
            }
        }

        /// <summary>
        /// Reads the file twice: once here into the document, and again inside
        /// getCertificateFromSignedXMLFile, which also opens a modal certificate dialog. Any
        /// exception while loading, extracting the certificate or parsing the signature returns
        /// false.
        /// </summary>
        public static bool VerifySignedXml(String fileName)
        {
            SignedXml signedXml;
            X509Certificate2 xc;
            try
            {
                XmlDocument doc = new XmlDocument();
                using (FileStream rdr = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    doc.Load(rdr);
                    rdr.Close();
                }
                xc = new X509Certificate2(GetCertificatFromSignedXML.getCertificateFromSignedXMLFile(fileName));
                signedXml = new SignedXml(doc);
                // Only the first Signature element in the XML-DSig namespace is loaded, even if
                // the document holds more.
                XmlNode sigNode = doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")[0];
                signedXml.LoadXml((XmlElement)sigNode);
            }
            catch
            {
                return false;
            }
            // Passing false checks the certificate as well as the signature. A signature over
            // unchanged content still fails when the embedded certificate does not validate.
            return signedXml.CheckSignature(xc, false);
        }

        /// <summary>
        /// Runs the same check on a document that is already loaded, using the extraction overload
        /// that shows no dialog.
        /// </summary>
        public static bool VerifySignedXml(XmlDocument xmldoc)
        {
            SignedXml signedXml;
            X509Certificate2 xc;
            try
            {
                xc = new X509Certificate2(GetCertificatFromSignedXML.getCertificateFromSignedXMLFile(xmldoc));
                signedXml = new SignedXml(xmldoc);
                XmlNode sigNode = xmldoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")[0];
                signedXml.LoadXml((XmlElement)sigNode);
            }
            catch
            {
                return false;
            }
            return signedXml.CheckSignature(xc, false);
        }
    }

    /// <summary>
    /// Summary description for Win32.
    /// </summary>
    class Win32
    {
        /// <summary>
        /// Each non-zero context returned by CertCreateCertificateContext has to be released with
        /// CertFreeCertificateContext, as showCertGUI does.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CertCreateCertificateContext(
            uint dwCertEncodingType,
            byte[] pbCertEncoded,
            uint cbCertEncoded);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto)]
        public static extern bool CertFreeCertificateContext(
            IntPtr pCertContext);

        [DllImport("cryptui.dll", SetLastError = true)]
        public static extern bool CryptUIDlgViewCertificate(
            ref PCCRYPTUI_VIEWCERTIFICATE_STRUCT pCertViewInfo,
            ref bool pfPropertiesChanged);
    }

    /// <summary>
    /// Summary description for GetCertificateFromSignedXML.
    /// </summary>
    public class GetCertificatFromSignedXML
    {
        /// <summary>
        /// Returns the certificate from the first X509Certificate element, or null when the file is
        /// missing, no element exists or the element cannot be decoded. Every path inside the loop
        /// returns, so only the first element is ever examined. A successful parse also opens a
        /// modal dialog before returning.
        /// </summary>
        public static X509Certificate getCertificateFromSignedXMLFile(string signedXmlFile)
        {
            if (!System.IO.File.Exists(signedXmlFile))
            {
                Console.WriteLine("File {0} not found", signedXmlFile);
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(signedXmlFile);
            // Matches on the element's qualified name with no namespace, so a prefixed name such
            // as ds:X509Certificate would not match.
            XmlNodeList l = doc.GetElementsByTagName("X509Certificate");
            byte[] cert = null;
            for (int i = 0; i < l.Count; i++)
            {
                String x509CertBase64 = l[i].InnerXml;
                Console.WriteLine("---- X509 Certificates in xigned XML document '{0}' ----\n", signedXmlFile);
                try
                {
                    cert = Convert.FromBase64String(x509CertBase64);
                    X509Certificate x509cert = new X509Certificate(cert);
                    showCertGUI(cert);
                    return x509cert;
                }
                catch (FormatException e)
                {
                    Console.WriteLine(e.Message);
                    return null;
                }
                catch (CryptographicException e)
                {
                    Console.WriteLine(e.Message);
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Performs the same first-element extraction from an already loaded document, returns
        /// X509Certificate2, and shows no dialog.
        /// </summary>
        public static X509Certificate2 getCertificateFromSignedXMLFile(XmlDocument doc)
        {
            XmlNodeList l = doc.GetElementsByTagName("X509Certificate");
            byte[] cert = null;
            for (int i = 0; i < l.Count; i++)
            {
                String x509CertBase64 = l[i].InnerXml;
                Console.WriteLine("---- X509 Certificates in xigned XML document '{0}' ----\n");
                try
                {
                    cert = Convert.FromBase64String(x509CertBase64);
                    X509Certificate2 x509cert = new X509Certificate2(cert);
                    return x509cert;
                }
                catch (FormatException e)
                {
                    Console.WriteLine(e.Message);
                    return null;
                }
                catch (CryptographicException e)
                {
                    Console.WriteLine(e.Message);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Shows the certificate in the Windows view-certificate dialog, which blocks until the
        /// user closes it. The native context is built from the raw bytes and freed afterward.
        /// </summary>
        private static void showCertGUI(byte[] x509cert)
        {
            IntPtr pCertContext = IntPtr.Zero;
            uint CERT_ENCODING_TYPE = 1u | 65536u;
            // Create a Win32 certificate context from the raw data.
            pCertContext = Win32.CertCreateCertificateContext(
                CERT_ENCODING_TYPE, x509cert, (uint)x509cert.Length);

            // A zero handle means crypt32 could not build a context from the bytes, so no dialog
            // is shown and nothing needs freeing.
            if (pCertContext != IntPtr.Zero)
            {
                PCCRYPTUI_VIEWCERTIFICATE_STRUCT s = new PCCRYPTUI_VIEWCERTIFICATE_STRUCT();

                // dwSize must hold the marshalled size of the struct so the native side knows
                // which layout it received.
                s.dwSize = (uint)Marshal.SizeOf(s);
                s.pCertContext = pCertContext;
                s.szTitle = "KeyPal Certificate Display";
                s.nStartPage = 0;
                bool propsChanged = false;

                // The return value and propsChanged are ignored, so a dialog failure passes
                // silently.
                Win32.CryptUIDlgViewCertificate(ref s, ref propsChanged);
            }
            if (pCertContext != IntPtr.Zero)
                // Free the certificate context. Windows might have modified it.
                Win32.CertFreeCertificateContext(pCertContext);

        }
    }

    #region Structures for Win32

    /// <summary>
    /// A struct is laid out sequentially by default, so these fields must keep the native order and
    /// sizes. Fields left unset stay zero.
    /// </summary>
    internal struct PCCRYPTUI_VIEWCERTIFICATE_STRUCT
    {
        #region Constructors

        #endregion //Constructors
        #region Properties

        public UInt32 dwSize;
        public IntPtr hwndParent;
        public UInt32 dwFlags;
        /// <summary>
        /// The title is marshalled as a pointer to a null-terminated UTF-16 string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szTitle;
        public IntPtr pCertContext;
        public IntPtr rgszPurposes;
        /// <summary>
        /// These private fields are never set from managed code, but they must stay so that
        /// nStartPage and the other fields keep their native offsets.
        /// </summary>
        UInt32 cPurposes;
        IntPtr hWVTStateData;
        /// <summary>
        /// A bool field marshals by default as a 4-byte Win32 BOOL, which matches the native flag's
        /// size.
        /// </summary>
        bool fpCryptProviderDataTrustedUsage;
        UInt32 idxSigner;
        UInt32 idxCert;
        bool fCounterSigner;
        UInt32 idxCounterSigner;
        UInt32 cStores;
        IntPtr rghStores;
        UInt32 cPropSheetPages;
        IntPtr rgPropSheetPages;
        public UInt32 nStartPage;

        #endregion //Properties
        #region Methods

        #endregion //Methods
    }

    #endregion Structures for Win32
}
