namespace Pulse.ViewModels.Licenses
{
    /// <summary>
    /// Each value's text is the embedded resource of the same name, e.g. Licenses/MIT.txt.
    /// </summary>
    public enum License
    {
        MIT,
        Apache20
    }
}
