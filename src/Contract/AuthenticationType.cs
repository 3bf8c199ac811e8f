namespace IXVEVO.HPCM.Contract
{
    /// <summary>
    /// How a provider authenticates to its certificate authority.
    /// </summary>
    public enum AuthenticationType
    {
        None
    }
}
