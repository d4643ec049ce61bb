namespace UpdaterFacade.Model
{
    /// <summary>
    /// Enumerates the processors that expect 2 or 1 address multiplications
    /// </summary>
    public enum AddressModifierVariant
    {
        AddrMultBy1,
        AddrMultBy2
    }
}
