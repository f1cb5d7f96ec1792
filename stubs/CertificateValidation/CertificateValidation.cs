/*
 * Stand-in for the maker's code-signing check (Evritra.CertificateValidation), which asks the
 * Windows trust store. Here the trust root is the test certificate trust-root.cer beside this
 * assembly: a file is trusted when its Authenticode signature is intact (Mono.Security's reader)
 * and made by that certificate or one it issued; an XML document, when its enveloped XML
 * signature verifies with that certificate's key. Anything else is refused.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Mono.Security.Authenticode;

namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        Unknown,
        Trusted,
        Untrusted,
        NotSigned,
    }

    internal static class TrustRoot
    {
        internal static X509Certificate2 Certificate
        {
            get
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(TrustRoot).Assembly.Location), "trust-root.cer");
                return File.Exists(path) ? new X509Certificate2(path) : null;
            }
        }
    }

    public static class FileValidator
    {
        // AuthenticodeDeformatter.Reason: 0 trusted, 1 not signed, 6 intact but not from a root
        // Mono's own store knows; anything else is a broken signature.
        private const int NotSigned = 1;
        private const int UnknownRoot = 6;

        public static TrustStatus GetTrustStatus(string path)
        {
            try
            {
                X509Certificate2 root = TrustRoot.Certificate;
                var signature = new AuthenticodeDeformatter(path);
                if (signature.Reason == NotSigned)
                {
                    return TrustStatus.NotSigned;
                }
                if ((signature.Reason != 0 && signature.Reason != UnknownRoot) || signature.SigningCertificate == null || root == null)
                {
                    return TrustStatus.Untrusted;
                }
                var signer = new X509Certificate2(signature.SigningCertificate.RawData);
                bool fromRoot = SameBytes(signer.RawData, root.RawData)
                    || (signer.Issuer == root.Subject && signature.SigningCertificate.VerifySignature(root.PublicKey.Key as System.Security.Cryptography.RSA));
                return fromRoot ? TrustStatus.Trusted : TrustStatus.Untrusted;
            }
            catch (Exception)
            {
                return TrustStatus.Unknown;
            }
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class XMLFileValidator
    {
        public TrustStatus GetTrustStatus(XmlDocument document)
        {
            X509Certificate2 root = TrustRoot.Certificate;
            XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1)
            {
                return signatures.Count == 0 ? TrustStatus.NotSigned : TrustStatus.Untrusted;
            }
            if (root == null)
            {
                return TrustStatus.Untrusted;
            }
            var signed = new SignedXml(document);
            signed.LoadXml((XmlElement)signatures[0]);
            return signed.CheckSignature(root, true) ? TrustStatus.Trusted : TrustStatus.Untrusted;
        }
    }
}
