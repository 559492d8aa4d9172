namespace ValdaTec.PInvoke
{
    /// <summary>
    /// An LDAPControlW structure held in unmanaged memory.
    /// </summary>
    public interface IUnmanagedLdapControl : IUnmanagedItem
    {
    }
}
