namespace ValdaTec.Abstract.PolicyEnforcement
{
    /// <summary>
    /// Generates the fuzzy variants of a source value (user attributes) that passwords are compared with.
    /// </summary>
    public interface ISourceVariantGenerator : IVariantGenerator
    {
    }
}
