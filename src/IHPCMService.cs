/*
 * Public contract of the certificate service: callers list the available PKI providers, submit
 * enrollment requests, and receive each outcome through an event instead of a return value.
 */
using IXVEVO.HPCM.Contract;
using System;
using System.Collections.Generic;


namespace IXVEVO.HPCM
{
    #region IHPCM Interface

    /// <summary>
    /// External/Public facing HPCM interface
    /// </summary>
    public interface IHPCMService
    {
        event EventHandler<HPCMResultEventArgs> HPCMEvent;

        List<IPkiProviderInfo> GetProviders();

        void EnrollCertificate(CertificateEnrollData certificateEnrollData);
    }

    #endregion
}
