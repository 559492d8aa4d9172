namespace ValdaTec.Abstract.DataStorage.ActiveDirectory
{
    /// <summary>
    /// Describes a container below the domain naming context by its chain of names (leaf first).
    /// </summary>
    public interface IActiveDirectoryContainerInformation
    {
        /// <summary>Container names, leaf first, without the naming context (e.g. "Garsavia", "System").</summary>
        string[] NameChain { get; }

        string Name { get; }

        /// <summary>Distinguished name of the container.</summary>
        string ContainerFullName { get; }

        /// <summary>ADSI path of the container (LDAP://dn).</summary>
        string ContainerLdapQuery { get; }

        bool Exists();

        /// <summary>Information about the parent container, or null for a top-level container.</summary>
        IActiveDirectoryContainerInformation GetParentInfo();
    }
}
