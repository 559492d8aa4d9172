/*
 * Checks whether a string is an email address in form, using one regular expression; blank input
 * returns false before any matching.
 */
namespace ValdaTec.Concrete
{
    using System.Text.RegularExpressions;

    using ValdaTec.Abstract;

    public class EmailAddressSyntaxValidator: IEmailAddressSyntaxValidator
    {
        /// <inheritdoc cref="IEmailAddressSyntaxValidator" />
        public bool Validate(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return false;
            }

            var regex = new Regex(
                @"^[a-zA-Z0-9!#$%&'*+\/=?^_`{|}~-]+(?:\.[a-zA-Z0-9!#$%&'*+\/=?^_`{|}~-]+)*@(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?\.)+[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?\z");

            var match = regex.Match(emailAddress);

            return match.Success;
        }
    }
}
