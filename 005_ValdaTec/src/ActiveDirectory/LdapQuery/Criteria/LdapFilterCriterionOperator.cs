namespace ValdaTec
{
    public enum LdapFilterCriterionOperator
    {
        StartsWith,
        EndsWith,
        Contains,
        LessThan,
        LessThanOrEqual,
        Equal,
        NotEqual,
        GreaterThanOrEqual,
        GreaterThan
    }
}
