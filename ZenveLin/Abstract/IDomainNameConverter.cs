namespace ZenveLin.Abstract {
    /// <summary>
    /// Converts between different styles of domain name
    /// </summary>
    public interface IDomainNameConverter {
        /// <summary>
        /// Get a proper FQDN of the form sub.example.com by querying Windows APIs or, if necessary, by making an
        /// educated guess from the machine's own joined domain
        /// </summary>
        /// <param name="domainNetBiosName"></param>
        string GetFqdnFromNetBiosName(string domainNetBiosName);
    }
}
