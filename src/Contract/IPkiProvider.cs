namespace IXVEVO.HPCM.Contract
{
    /// <summary>
    /// A plug-in for one certificate authority. Implementations are found in the PkiProviders
    /// folder by this interface's simple name and need a public parameterless constructor.
    /// </summary>
    public interface IPkiProvider : IPkiProviderInfo
    {
        /// <summary>
        /// Hands the provider the shared logger before Enroll runs.
        /// </summary>
        void Initialize(log4net.ILog logger);

        /// <summary>
        /// Enrolls one certificate request with the certificate authority.
        /// </summary>
        CertificateEnrollResult Enroll(CertificateEnrollData certificateEnrollData);
    }
}
