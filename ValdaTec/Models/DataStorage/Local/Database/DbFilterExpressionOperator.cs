namespace ValdaTec.Models.DataStorage.Local.Database
{
    /// <summary>
    /// Operator joining the items of a database filter expression.
    /// </summary>
    public enum DbFilterExpressionOperator
    {
        NotSet = 0,
        And,
        Or
    }
}
