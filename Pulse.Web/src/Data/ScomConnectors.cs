namespace Pulse.Data
{
    /// <summary>SCOM's own connectors, which the management group needs and cannot lose.</summary>
    public static partial class ScomConnectors
    {
        /// <summary>Why an internal connector cannot be removed.</summary>
        public static string CannotRemove(string name)
        {
            return "'" + (name ?? "") + "' is an internal SCOM connector: the management group relies on it, and SCOM does not let it be removed.";
        }
    }
}
