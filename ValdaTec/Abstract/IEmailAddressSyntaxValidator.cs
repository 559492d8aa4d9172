/*
 * Declares a boolean syntax check of one email address string.
 */
namespace ValdaTec.Abstract
{
    public interface IEmailAddressSyntaxValidator
    {
        bool Validate(string emailAddress);
    }
}
