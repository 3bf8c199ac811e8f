using System.Collections.Generic;

namespace IXVEVO.HPCM.Contract
{
    /// <summary>
    /// A provider's answer to one enrollment request.
    /// </summary>
    public class CertificateEnrollResult
    {
        public string PkiProviderName { get; set; }

        public Dictionary<string, string> PkiResponseData { get; set; }

        public RequestStatus Status { get; set; }

        public string SignedCertString { get; set; }
    }
}
