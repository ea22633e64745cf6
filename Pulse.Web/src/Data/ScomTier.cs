namespace Pulse.Data
{
    /// <summary>
    /// The SCOM profile a caller holds, ordered from None up to Admin: code compares tiers with >=.
    /// The five SCOM profiles are the steps; the names between them are what one kind of write needs,
    /// placed just below the profile that makes it (so that profile and every higher one passes).
    /// Admin is the emergency exception above Administrator.
    /// </summary>
    public enum ScomTier
    {
        None = 0,
        ReadOnly = 8,
        ReadOnlyOperator = 10,
        Alert = 14,
        Operations = 15,
        Control = 16,
        RectifyScomUser = 17,
        Operator = 20,
        TuningOps = 26,
        AdvisorRecovery = 28,
        AdvancedOperator = 30,
        CustomOverride = 38,
        Author = 40,
        Administrator = 50,
        Admin = 60
    }

    /// <summary>What SCOM Pulse lets a user do on its pages, ordered: None is the lowest.</summary>
    public enum PulseRole
    {
        None = 0,
        Viewer = 1,
        User = 2,
        Admin = 3
    }

    /// <summary>Whether the grants of a matched SCOM user role could be read from SCOM.</summary>
    public enum RoleGrantState
    {
        /// <summary>Read: the role grants what its profile and scope say.</summary>
        Granted = 0,
        /// <summary>SCOM refused or failed to give the role's grants; it grants nothing until they are read.</summary>
        Unreadable = 1,
        /// <summary>The role was read but names no operation SCOM Pulse knows; it grants nothing here.</summary>
        Silent = 2
    }
}
