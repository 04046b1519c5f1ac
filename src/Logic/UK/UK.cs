namespace Telrevel.Logic.UK
{
    /// <summary>
    /// The namespace is named by the service's using lines; no job here calls anything in it.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
