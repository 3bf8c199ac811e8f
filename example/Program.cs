/*
 * Prints every provider the service lists, then sends one enrollment request for each command-line
 * argument and collects the results that arrive through HPCMEvent. The handler stores the first
 * event for each ClientRequestId in a concurrent dictionary and signals a countdown. Main waits up
 * to 60 seconds on that countdown, then reports each request in argument order. The process exit
 * code tells whether every result arrived in time.
 */
using IXVEVO.HPCM;
using IXVEVO.HPCM.Contract;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Lists the PKI providers, then enrolls one certificate for each provider name given as an
    /// argument and prints each result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            IHPCMService service = HPCMService.Instance;
            foreach (IPkiProviderInfo provider in service.GetProviders())
            {
                Console.WriteLine("Provider: {0} (authentication {1}, can generate CSR {2})",
                    provider.PkiProviderName, provider.PKIAuthenticationType, provider.CanGenerateCsr);
            }

            ConcurrentDictionary<Guid, HPCMResultEventArgs> results = new ConcurrentDictionary<Guid, HPCMResultEventArgs>();
            // The count starts at the number of arguments; with no arguments it is already set, so
            // Wait returns true at once.
            CountdownEvent pending = new CountdownEvent(args.Length);
            // The handler is attached before any request is sent, so a result raised quickly is
            // not missed. TryAdd ensures that a repeated event for the same id does not signal
            // twice, which could end the wait early or throw once the count reaches zero.
            service.HPCMEvent += (sender, e) =>
            {
                if (results.TryAdd(e.ClientRequestId, e))
                {
                    pending.Signal();
                }
            };

            Guid[] requestIds = new Guid[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                // Each request gets a new id, so two arguments naming the same provider still
                // produce separate results.
                requestIds[i] = Guid.NewGuid();
                service.EnrollCertificate(new CertificateEnrollData { ClientRequestId = requestIds[i], PkiProviderName = args[i] });
            }

            // If the wait times out it returns false, but Main still prints whatever results did
            // arrive.
            bool allDone = pending.Wait(TimeSpan.FromSeconds(60));
            foreach (Guid requestId in requestIds)
            {
                HPCMResultEventArgs result;
                // A request with no stored event is one whose result did not arrive before the
                // wait ended.
                if (!results.TryGetValue(requestId, out result))
                {
                    Console.WriteLine("Request {0}: no result", requestId);
                }
                else if (result.Status == RequestStatus.Success)
                {
                    // On success, SignedCertString holds the certificate as Base64, which is
                    // decoded here and parsed to print its subject and serial number.
                    X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(result.SignedCertString));
                    Console.WriteLine("Request {0}: {1} by {2}, subject {3}, serial {4}",
                        requestId, result.Status, result.PkiProviderName, certificate.Subject, certificate.SerialNumber);
                }
                else
                {
                    // A failure that carries an exception shows that exception's message;
                    // otherwise the event's own Message is shown.
                    Console.WriteLine("Request {0}: {1}, {2}", requestId, result.Status,
                        result.Exception != null ? result.Exception.Message : result.Message);
                }
            }
            // The exit code is 0 only when every request got its event within 60 seconds, and 1
            // otherwise.
            return allDone ? 0 : 1;
        }
    }
}
