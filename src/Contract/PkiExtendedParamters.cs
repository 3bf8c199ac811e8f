namespace IXVEVO.HPCM.Contract
{
    /// <summary>
    /// An extra, provider-specific parameter that a provider lists.
    /// </summary>
    public class PkiExtendedParamters
    {
    }
}
