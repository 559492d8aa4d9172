namespace ValdaTec
{
    /// <summary>
    /// NtlmHash and Password are independent; Password stays null for hashed entries.
    /// </summary>
    public class ExtractedUserCredential
    {
        public string UserName { get; set; }
        public byte[] NtlmHash { get; set; }

        /// <summary>
        /// Will only be populated if the entry is plaintext.
        /// </summary>
        public string Password { get; set; }
    }
}
