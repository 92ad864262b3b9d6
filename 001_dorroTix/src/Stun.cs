namespace dorroTix.Stun
{
    /// <summary>
    /// NAT type of a peer, serialized in one byte.
    /// </summary>
    public enum NAT_Type : byte
    {
        Unknown = 0
    }
}
