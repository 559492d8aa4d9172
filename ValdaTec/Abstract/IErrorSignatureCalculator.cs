/*
 * Declares computing a signature string from either an Exception or an error code string.
 */
using System;

namespace ValdaTec.Abstract
{
    public interface IErrorSignatureCalculator
    {
        string Calculate(Exception error);
        string Calculate(string errorCode);
    }
}
