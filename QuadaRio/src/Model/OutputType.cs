namespace QuadaRio.Model
{
    /// <summary>
    /// A zone output drives one address (Single) or a multicast group (Group).
    /// </summary>
    public enum OutputType
    {
        Invalid,
        Single,
        Group,
    }
}
