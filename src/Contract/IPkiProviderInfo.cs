using System.Collections.Generic;

namespace IXVEVO.HPCM.Contract
{
    /// <summary>
    /// The descriptive fields of a PKI provider, as listed by GetProviders.
    /// </summary>
    public interface IPkiProviderInfo
    {
        AuthenticationType PKIAuthenticationType { get; }

        string PkiProviderName { get; }

        List<PkiExtendedParamters> ExtendedParameters { get; }

        bool CanGenerateCsr { get; }
    }
}
