using System;

namespace IXVEVO.HPCM.Contract
{
    /// <summary>
    /// One enrollment request; the result event carries the same ClientRequestId.
    /// </summary>
    public class CertificateEnrollData
    {
        public Guid ClientRequestId { get; set; }

        /// <summary>
        /// Name of the provider that serves this request.
        /// </summary>
        public string PkiProviderName { get; set; }
    }
}
