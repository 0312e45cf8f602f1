namespace QuadaRio.Utils.Navigation
{
    /// <summary>
    /// New: a page is pushed or made root; Back: a page is popped.
    /// </summary>
    public enum NavigationMode
    {
        New,
        Back
    }
}
