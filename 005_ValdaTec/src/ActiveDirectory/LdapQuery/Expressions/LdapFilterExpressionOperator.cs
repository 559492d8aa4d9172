namespace ValdaTec
{
    public enum LdapFilterExpressionOperator
    {
        And,
        Or
    }
}
