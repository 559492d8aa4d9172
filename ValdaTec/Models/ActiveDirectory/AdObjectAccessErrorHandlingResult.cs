namespace ValdaTec.Models.ActiveDirectory
{
    /// <summary>
    /// Outcome of an error handler's attempt to deal with an error raised while accessing an Active Directory object.
    /// </summary>
    public class AdObjectAccessErrorHandlingResult
    {
        public AdObjectAccessErrorHandlingResult(bool handled)
        {
            Handled = handled;
        }

        /// <summary>True when the handler dealt with the error and the caller may carry on.</summary>
        public bool Handled { get; }

        public static AdObjectAccessErrorHandlingResult NotHandled => new AdObjectAccessErrorHandlingResult(false);
    }
}
