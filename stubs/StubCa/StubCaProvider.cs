// A stand-in for a certificate authority's provider plug-in: no real authority is reachable, so
// this provider is its own small certificate authority and issues real X.509 certificates.
using IXVEVO.HPCM;
using IXVEVO.HPCM.Contract;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;

namespace StubCa
{
    /// <summary>
    /// Issues a certificate for subject CN=&lt;ClientRequestId&gt; on a new RSA key, signed with
    /// the CA key that all instances share.
    /// </summary>
    public class StubCaProvider : IPkiProvider
    {
        private static readonly SecureRandom Random = new SecureRandom();
        private static readonly X509Name Issuer = new X509Name("CN=StubCa");
        private static readonly Lazy<AsymmetricCipherKeyPair> CaKeyPair =
            new Lazy<AsymmetricCipherKeyPair>(StubCaProvider.GenerateKeyPair);

        private log4net.ILog logger;

        public AuthenticationType PKIAuthenticationType { get { return AuthenticationType.None; } }

        public string PkiProviderName { get { return "StubCa"; } }

        public List<PkiExtendedParamters> ExtendedParameters { get { return new List<PkiExtendedParamters>(); } }

        public bool CanGenerateCsr { get { return true; } }

        public void Initialize(log4net.ILog logger)
        {
            this.logger = logger;
        }

        public CertificateEnrollResult Enroll(CertificateEnrollData certificateEnrollData)
        {
            AsymmetricCipherKeyPair subjectKeyPair = StubCaProvider.GenerateKeyPair();
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            BigInteger serialNumber = new BigInteger(64, StubCaProvider.Random);
            generator.SetSerialNumber(serialNumber);
            generator.SetIssuerDN(StubCaProvider.Issuer);
            generator.SetSubjectDN(new X509Name("CN=" + certificateEnrollData.ClientRequestId));
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(subjectKeyPair.Public);
            X509Certificate certificate = generator.Generate(
                new Asn1SignatureFactory("SHA256WithRSA", StubCaProvider.CaKeyPair.Value.Private, StubCaProvider.Random));
            this.logger.Info(string.Format("StubCa : issued certificate {0} for Request {1}", serialNumber.ToString(16), certificateEnrollData.ClientRequestId));

            return new CertificateEnrollResult
            {
                PkiProviderName = this.PkiProviderName,
                Status = RequestStatus.Success,
                SignedCertString = Convert.ToBase64String(certificate.GetEncoded()),
                PkiResponseData = new Dictionary<string, string>
                {
                    { "SerialNumber", serialNumber.ToString(16) },
                    { "Issuer", StubCaProvider.Issuer.ToString() }
                }
            };
        }

        private static AsymmetricCipherKeyPair GenerateKeyPair()
        {
            RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(new KeyGenerationParameters(StubCaProvider.Random, 2048));
            return keyPairGenerator.GenerateKeyPair();
        }
    }
}
