namespace ValdaTec.PInvoke
{
    /// <summary>
    /// LDAP_SERVER_TREE_DELETE_OID: deletes an object together with all of its descendants.
    /// </summary>
    public class DeleteTreeLdapControl : LdapControl
    {
        public const string ControlOid = "1.2.840.113556.1.4.805";

        public DeleteTreeLdapControl()
            : base(ControlOid, true)
        {
        }
    }
}
