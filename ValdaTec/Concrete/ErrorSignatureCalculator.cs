/*
 * Produces a SHA-256 hex signature from an exception's type name, or from an error code, plus one
 * "Class.Method" line for each stack frame. The same failure on the same code path therefore
 * yields the same digest.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.Crypto;
using System;
using System.Diagnostics;
using System.Text;

namespace ValdaTec.Concrete
{
    public class ErrorSignatureCalculator : IErrorSignatureCalculator
    {
        private IDataHasher hasher;

        #region Constructor

        public ErrorSignatureCalculator(IDataHasher hasher)
        {
            this.hasher = hasher;
        }

        #endregion Constructor

        #region IErrorSignatureCalculator implementation

        public string Calculate(Exception error)
        {
            var builder = new StringBuilder();
            // Passing false leaves out file and line info, so only the type and method names feed
            // the hash.
            var trace = new StackTrace(error, false);

            builder.AppendLine(error.GetType().Name);
            AppendStackTrace(trace, builder);
            var combined = builder.ToString();
            var digest = hasher.calcSHA256HashHex(combined);
            return digest;
        }

        public string Calculate(string errorCode)
        {
            var builder = new StringBuilder();
            // Captures the current call stack, which includes this Calculate method and its
            // callers.
            var trace = new StackTrace(false);

            builder.AppendLine(errorCode);
            AppendStackTrace(trace, builder);
            var combined = builder.ToString();
            var digest = hasher.calcSHA256HashHex(combined);
            return digest;
        }

        private void AppendStackTrace(StackTrace trace, StringBuilder builder)
        {
            for (var i = 0; i < trace.FrameCount; i++)
            {
                var frame = trace.GetFrame(i);
                var method = frame.GetMethod();
                // Frames with no declaring type are written as ANONYMOUS so every line keeps the
                // same format.
                var className = method.DeclaringType?.Name ?? "ANONYMOUS";
                var methodName = method.Name;
                builder.AppendLine($"{className}.{methodName}");
            }
        }

        #endregion IErrorSignatureCalculator implementation
    }
}
