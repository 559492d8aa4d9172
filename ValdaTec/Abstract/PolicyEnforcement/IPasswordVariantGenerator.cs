namespace ValdaTec.Abstract.PolicyEnforcement
{
    /// <summary>
    /// Generates the variants of a password (fuzzy, root, reversed) that are checked besides the password itself.
    /// </summary>
    public interface IPasswordVariantGenerator : IVariantGenerator
    {
    }
}
