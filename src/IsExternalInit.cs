namespace System.Runtime.CompilerServices
{
    /// <summary>Lets net48 compile init accessors and records: the framework itself does not have it.</summary>
    internal static class IsExternalInit { }
}
