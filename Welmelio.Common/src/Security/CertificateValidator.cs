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

             
            string[] arr = certificate.Issuer.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);

            // Check that it is welmelio
            bool commonName = false, organizationName = false;
            foreach (string s in arr)
            {
                if (s.StartsWith("CN=") && s == "CN=Welmelio")
                {
                    commonName = true;
                }

                if (s.StartsWith("CN=") && s == "CN=www.welmelio.example")
                {
                    commonName = true;
                }

                if (s.StartsWith("OU=") && s == "OU=Welmelio")
                {
                    organizationName = true;
                }
            }

            if (commonName & organizationName)
                return true;
            
            // Check if any external plugins validates the certificate
            return PluginManager.VerifyCertificate(certificate, chain, sslPolicyErrors);
        }
    }
}
