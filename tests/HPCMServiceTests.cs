/*
 * Tests HPCMService through its shared singleton. The StubCa provider supplies real certificates,
 * and the test assembly adds a provider that derives from an abstract type. The Enroll helper
 * attaches a handler that accepts only its own request ids, sends the requests, waits up to 60
 * seconds, detaches the handler, and returns the events in the order the names were given. One
 * test lowers MaxThreadCount on the shared instance and restores it afterwards.
 */
using IXVEVO.HPCM;
using IXVEVO.HPCM.Contract;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace IXVEVO.HPCM.Tests
{
    /// <summary>
    /// A provider type that cannot be created, declared before the provider that derives from it;
    /// the tests copy their own DLL into the PkiProviders folder, so both are scanned.
    /// </summary>
    public abstract class AbstractTestProvider : IPkiProvider
    {
        public AuthenticationType PKIAuthenticationType { get { return AuthenticationType.None; } }

        /// <summary>
        /// Only the derived class can be created, so it is listed under this name.
        /// </summary>
        public string PkiProviderName { get { return "DerivedTestProvider"; } }

        public List<PkiExtendedParamters> ExtendedParameters { get { return new List<PkiExtendedParamters>(); } }

        public bool CanGenerateCsr { get { return false; } }

        /// <summary>
        /// The logger is ignored here, because Enroll below never logs.
        /// </summary>
        public void Initialize(log4net.ILog logger)
        {
        }

        public CertificateEnrollResult Enroll(CertificateEnrollData certificateEnrollData)
        {
            // The result carries no certificate, so the tests check only its status.
            return new CertificateEnrollResult { PkiProviderName = this.PkiProviderName, Status = RequestStatus.Success };
        }
    }

    /// <summary>
    /// Being concrete, with an implicit public parameterless constructor, this class is the one
    /// that can be instantiated.
    /// </summary>
    public class DerivedTestProvider : AbstractTestProvider
    {
    }

    /// <summary>
    /// The jobs of the library through HPCMService.Instance, with the stand-in StubCa provider in
    /// the PkiProviders folder. The singleton is shared, so events are matched by ClientRequestId.
    /// </summary>
    public class HPCMServiceTests
    {
        [Fact]
        public void GetProvidersListsStubCaWithItsFields()
        {
            // Single throws if StubCa is missing or listed twice, so this line also checks that it
            // appears exactly once.
            IPkiProviderInfo provider = HPCMService.Instance.GetProviders().Single(p => p.PkiProviderName == "StubCa");

            Assert.Equal(AuthenticationType.None, provider.PKIAuthenticationType);
            Assert.True(provider.CanGenerateCsr);
            Assert.NotNull(provider.ExtendedParameters);
        }

        [Fact]
        public void EnrollCertificateRaisesSuccessWithIssuedCertificateForEachRequest()
        {
            // Two requests to the same provider check that each one gets its own event and its own
            // certificate.
            foreach (HPCMResultEventArgs result in Enroll("StubCa", "StubCa"))
            {
                Assert.Equal(RequestStatus.Success, result.Status);
                Assert.Equal("StubCa", result.PkiProviderName);
                Assert.True(result.PkiResponseData.ContainsKey("SerialNumber"));
                X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(result.SignedCertString));
                // StubCa sets the subject to CN= followed by the request id, so a request with id
                // g must get a certificate whose subject is "CN=g". This shows each event carries
                // the certificate for its own request.
                Assert.Equal("CN=" + result.ClientRequestId, certificate.Subject);
            }
        }

        [Fact]
        public void EnrollCertificateWithUnknownProviderRaisesFailureWithException()
        {
            HPCMResultEventArgs result = Enroll("NoSuchProvider").Single();

            Assert.Equal(RequestStatus.Failure, result.Status);
            Assert.NotNull(result.Exception);
            // On failure the certificate string is expected to be empty, not null.
            Assert.Equal(string.Empty, result.SignedCertString);
        }

        [Fact]
        public void ProviderAfterATypeThatCannotBeCreatedIsListedAndEnrolls()
        {
            Assert.Contains(HPCMService.Instance.GetProviders(), p => p.PkiProviderName == "DerivedTestProvider");
            Assert.Equal(RequestStatus.Success, Enroll("DerivedTestProvider").Single().Status);
        }

        [Fact]
        public void OneWorkerServesEveryQueuedRequestPastAFailure()
        {
            HPCMService service = (HPCMService)HPCMService.Instance;
            // With a single worker the three requests are served one after another, so the failure
            // in the middle must not stop the third request from being served. The statuses are
            // compared in name order, not in arrival order.
            service.MaxThreadCount = 1;
            try
            {
                Assert.Equal(
                    new[] { RequestStatus.Success, RequestStatus.Failure, RequestStatus.Success },
                    Enroll("StubCa", "NoSuchProvider", "StubCa").Select(r => r.Status).ToArray());
            }
            finally
            {
                // Other tests share this singleton, so the limit is set back to 100 even if the
                // assertion fails.
                service.MaxThreadCount = 100;
            }
        }

        /// <summary>
        /// Enrolls one request per provider name and waits, bounded, for the event of each; the
        /// events are returned in the order of the names.
        /// </summary>
        private static List<HPCMResultEventArgs> Enroll(params string[] providerNames)
        {
            List<Guid> requestIds = providerNames.Select(n => Guid.NewGuid()).ToList();
            ConcurrentDictionary<Guid, HPCMResultEventArgs> results = new ConcurrentDictionary<Guid, HPCMResultEventArgs>();
            using (CountdownEvent pending = new CountdownEvent(providerNames.Length))
            {
                EventHandler<HPCMResultEventArgs> handler = (sender, e) =>
                {
                    // The singleton's event also carries results for requests from other tests, so
                    // only this call's ids are accepted. TryAdd stops a repeated event from
                    // signalling twice.
                    if (requestIds.Contains(e.ClientRequestId) && results.TryAdd(e.ClientRequestId, e))
                    {
                        pending.Signal();
                    }
                };
                // The handler is attached before any request is sent, so no result is missed.
                HPCMService.Instance.HPCMEvent += handler;
                try
                {
                    for (int i = 0; i < providerNames.Length; i++)
                    {
                        HPCMService.Instance.EnrollCertificate(new CertificateEnrollData { ClientRequestId = requestIds[i], PkiProviderName = providerNames[i] });
                    }
                    // The wait is bounded, so a lost event fails the test after 60 seconds instead
                    // of hanging it.
                    Assert.True(pending.Wait(TimeSpan.FromSeconds(60)), "not every request raised HPCMEvent in time");
                }
                finally
                {
                    // The handler is detached in finally, so later events never reach this handler
                    // or its disposed countdown.
                    HPCMService.Instance.HPCMEvent -= handler;
                }
            }
            // The wait succeeded, so every id has an entry, and the results come back in the same
            // order as the names.
            return requestIds.Select(id => results[id]).ToList();
        }
    }
}
