namespace ObjectManager.Outliner;

internal static class OutlinerNameOwnershipPolicy
{
    /// <summary>
    /// An automatic name derived from a user name (a lineage root) is written as the native name;
    /// any other automatic name is kept only as a managed alias.
    /// </summary>
    public static OutlinerNameOwnership ResolveAutomaticName(string lineageRoot) =>
        string.IsNullOrWhiteSpace(lineageRoot)
            ? OutlinerNameOwnership.ManagedAlias
            : OutlinerNameOwnership.UserDerivedNative;
}
