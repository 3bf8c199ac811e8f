/*
 * Plain data holder for a provider's description: ProviderHandler fills it from a live provider
 * instance, so callers of GetProviders get the name, authentication type, extended parameters and
 * CSR flag without holding the provider itself.
 */
using System.Collections.Generic;
using IXVEVO.HPCM.Contract;

namespace IXVEVO.HPCM.Message
{
    public class PkiProviderInfo : IPkiProviderInfo
    {
        private string pkiProviderName;
        public AuthenticationType PKIAuthenticationType { get; set; }
        public string PkiProviderName
        {
            get
            {
                return this.pkiProviderName;
            }

            set
            {
                this.pkiProviderName = value;
            }
        }
        private List<PkiExtendedParamters> extendedParameters;
        public List<PkiExtendedParamters> ExtendedParameters
        {
            get
            {
                return this.extendedParameters;
            }

            set
            {
                this.extendedParameters = value;
            }
        }

        public bool CanGenerateCsr
        {
            get
            {
                return this.canGenerateCsr;
            }

            set
            {
                this.canGenerateCsr = value;
            }
        }

        private bool canGenerateCsr;
    }
}
