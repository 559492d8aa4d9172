/*
 * Declares recording usage for two kinds of check, each from a CheckPasswordOperationResult.
 */
using ValdaTec.Models;

namespace ValdaTec.Abstract
{
    public interface IUsageRecorder
    {
        void PasswordChangeCheck(CheckPasswordOperationResult operationResult);
        void CmpCheck(CheckPasswordOperationResult operationResult);
    }
}
