/*
 * Wraps one X.509 certificate in two forms: a .NET X509Certificate2 and a one-element BouncyCastle
 * array parsed from the same DER bytes. It reads the subject fields, serial number, expiry text
 * and raw bytes. Subject fields come from splitting the Subject string on commas and then on
 * equals signs. Comparison first requires both certificates to be inside their validity window,
 * then counts six matching properties. Static helpers pick a certificate from the current user's
 * personal store through a dialog, and check a certificate's validity window.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.OpenSsl;


namespace X509Certificate2Util
{
	public class X509Certificate2Util
	{
		#region private members
		private Org.BouncyCastle.X509.X509Certificate[] chain;
		private X509Certificate2 card;
		
		#endregion
		#region constructors
		public X509Certificate2Util(X509Certificate2 Certificate)
		{
			card = new X509Certificate2(Certificate);
			// Parsed from RawData, so both fields describe the same DER encoding.
			chain = new Org.BouncyCastle.X509.X509Certificate[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(Certificate.RawData) };
		}
		
		public X509Certificate2Util(byte[] CertificateData)
		{
			card = new X509Certificate2(CertificateData);
			chain = new Org.BouncyCastle.X509.X509Certificate[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(CertificateData) };
		}
		#endregion
		#region public methods

		//Method to read the individaul Parameters -> CN,O,L,S,C,E,OU
	    public string GetCertificateSubjectField(string Attribute)
        {
            // Looks the field up in the wrapped certificate's subject, so it throws when the field
            // is absent.
            return GetCertificateSubjectFieldAttributes(card, Attribute);
        }

        public static byte[] GetCertificateData(X509Certificate2 cert)
        {
	        if (cert == null)
	        {
		        // A null certificate ends here with an exception, instead of a null reference on
		        // RawData.
		        throw new Exception("Certificate cannot be null");
	        }
	        return cert.RawData;
        }
		
		public string GetCertificateExpiryDate(){
			return card.GetExpirationDateString();
		}

		public string GetCertificateSerialNumber(){
			return card.SerialNumber;
		}
		public X509Certificate2 GetX509Certificate2()
		{
			return card;
		}
		public static X509Certificate2 GetCertificateFromStore()
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			X509Certificate2Collection theCertificateCollection = store.Certificates;
			X509Certificate2 theCertificate = null;
			// Shows a dialog listing every certificate in the store; with SingleSelection the
			// result holds the user's one pick, or nothing if the dialog is cancelled.
			X509Certificate2Collection theCertificateCollectionWithPrivateKey = X509Certificate2UI.SelectFromCollection(theCertificateCollection, "Certificates", "Select one to sign", X509SelectionFlag.SingleSelection);

			// A cancelled dialog leaves the count at zero, so the method returns null.
			if (theCertificateCollectionWithPrivateKey.Count > 0)
			{
				X509Certificate2Enumerator en = theCertificateCollectionWithPrivateKey.GetEnumerator();
				en.MoveNext();
				theCertificate = en.Current;
			}
			store.Close();
			return theCertificate;
		}
		//check if two X509 certificates are same or not by comparing the following CN, SerialNumber, Thumbprint, Validity, Publickey, RawData
		public bool CompareX509Certificate(X509Certificate2 certificate)
		{
			// Either certificate being expired or not yet valid throws a CryptographicException,
			// so such input never reaches the false result.
			CheckValidity(certificate);
			CheckValidity(card);
			// Each of the six checks below adds one, so the result is true only if all six match;
			// for example, the same serial and thumbprint with a different expiry gives 5 and
			// returns false.
			int expected = 6;
			int actual = 0;
			
			if(this.card.SerialNumber == certificate.SerialNumber)
			{
				++actual;
			}
			
			if(this.card.Thumbprint == certificate.Thumbprint)
			{
				++actual;
			}

			// Throws if either subject lacks a CN part.
			if(this.GetCertificateSubjectField("CN") == GetCertificateSubjectFieldAttributes(certificate, "CN"))
			{
				++actual;
			}
			
			SHA256 sha256 = new SHA256Managed();
			// Compares SHA-256 digests of the encoded public keys, as Base64 text.
			if(String.Compare(Convert.ToBase64String(sha256.ComputeHash(this.card.PublicKey.EncodedKeyValue.RawData)), Convert.ToBase64String(sha256.ComputeHash(certificate.PublicKey.EncodedKeyValue.RawData))) == 0)
			{
				++actual;
			}
			
			if(String.Compare(Convert.ToBase64String(sha256.ComputeHash(this.card.RawData)), Convert.ToBase64String(sha256.ComputeHash(certificate.RawData))) == 0)
			{
				++actual;
			}
			
			// Compare the expiration dates of the certificates.
			if(this.card.GetExpirationDateString() == certificate.GetExpirationDateString())
			{
				++actual;
			}
			
			if(expected == actual)
			{
				return true;
			}
			else
			{
				return false;
			}
			
		}
			
			
		public static void CheckValidity(X509Certificate2 cert)
		{
			// Parses the local-time strings the certificate reports, which are then compared with
			// the local DateTime.Now.
			DateTime effecDate = DateTime.Parse(cert.GetEffectiveDateString());
			DateTime expirDate = DateTime.Parse(cert.GetExpirationDateString());
			if(expirDate < DateTime.Now)
            {
                throw new CryptographicException("The Certificate has expired");

            }

            if(effecDate > DateTime.Now)
            {
                throw new CryptographicException("The Certificate is not yet valid");

            }
		}
		
		
		#endregion
		#region private methods
		//Method to read attributes from user certificate -> CN, O, L, S, E, C, OU
		private string GetCertificateSubjectFieldAttributes(X509Certificate2 certificate, string Attribute)
        {
            //Check argument is null or not
            if (String.IsNullOrEmpty(Attribute))
            {
                // An empty name is rejected here as well as null.
                throw new ArgumentNullException("Attribute name cannot be null.");
            }
            //CN=xyz,O=abc(pvt) ltd, L=xyz, S=abc, C=IN, E=jiuvbhm
            char delim = ',';
            char[] intermediatedelim = new char[1] { '=' };

            //parsing attributes of the certificate delimited by ','

            string[] Attributes = certificate.Subject.Split(new Char[] { delim }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string attribute in Attributes)
            {
                // A part with no '=' throws below; for example, "O=abc, Inc" splits into " Inc",
                // which has only one piece.
                string[] attributeNameValue = attribute.Split(intermediatedelim, StringSplitOptions.RemoveEmptyEntries);

                //Checks for parsing error
                if (attributeNameValue.Length < 2)
                {
                    throw new Exception("Problem occured while parsing attribute. Attribute value not found.");
                }
                // Names are trimmed and compared case-insensitively, and the first match wins;
                // with subject "CN=xyz, O=abc" and Attribute "cn" the result is "xyz".
                if (attributeNameValue[0].Trim().ToLower() == Attribute.Trim().ToLower())
                {
                    //matches paramter with the parsed string
                    return attributeNameValue[1].Trim();
                }
            }
            // Reached only when no part's name matches.
            throw new Exception("Attribute not found in csertificate.");
        }
		#endregion
	}
}
