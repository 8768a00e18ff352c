/*
 * Registers one global ServicePointManager certificate callback for the process, at most once,
 * through Initialize. The callback accepts a server certificate with no SSL policy errors, then
 * one whose Issuer contains one of the two hard-coded CN values together with the hard-coded OU
 * value. Any other certificate is passed to PluginManager.VerifyCertificate. The singleton stays
 * private, so Initialize is the only entry point.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Welmelio.Common.PluginSystem;

namespace Welmelio.Common.Security
{
    public class CertificateValidator
    {
        bool initialized = false;

        private static volatile CertificateValidator instance = null;
        private static object syncObj = new object();

        private static CertificateValidator Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncObj)
                    {
                        if (instance == null)
                        {
                            instance = new CertificateValidator();
                        }
                    }
                }
                return instance;
            }
        }

        private CertificateValidator()
        {
        }

        public static void Initialize()
        {
            Instance.InternalInitialize();
        }

        private void InternalInitialize()
        {
            lock (syncObj)
            {
                // The flag, checked under the lock, stops repeated Initialize calls from adding
                // the same handler to the multicast callback again.
                if (!initialized)
                {
                    // Allow certificates from Welmelio to be accepted
                    ServicePointManager.ServerCertificateValidationCallback += ValidateCertificateCallback;
                    initialized = true;
                }
            }
        }

        private bool ValidateCertificateCallback(
                        object sender,
                        X509Certificate certificate,
                        X509Chain chain,
                        SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

             
            // Splits the distinguished name on ", ": for example "CN=A, OU=B, O=C" gives "CN=A",
            // "OU=B" and "O=C". A value that itself contains ", " is split too.
            string[] issuerFields = certificate.Issuer.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);

            // Check that it is welmelio
            bool commonName = false, organizationName = false;
            foreach (string field in issuerFields)
            {
                if (field.StartsWith("CN=") && field == "CN=Welmelio")
                {
                    commonName = true;
                }

                if (field.StartsWith("CN=") && field == "CN=www.welmelio.example")
                {
                    commonName = true;
                }

                if (field.StartsWith("OU=") && field == "OU=Welmelio")
                {
                    organizationName = true;
                }
            }

            // Both an accepted CN and the OU must appear; the order of the fields in the issuer
            // does not matter.
            if (commonName & organizationName)
                return true;
            
            // Check if any external plugins validates the certificate
            return PluginManager.VerifyCertificate(certificate, chain, sslPolicyErrors);
        }
    }
}
