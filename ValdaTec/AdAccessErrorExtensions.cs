using System;
using System.DirectoryServices.Protocols;
using System.Runtime.InteropServices;
using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec
{
    public static class AdAccessErrorExtensions
    {
        // HRESULTs raised by ADSI (System.DirectoryServices)
        private const int HResultNoSuchObject = unchecked((int)0x80072030);          // LDAP_NO_SUCH_OBJECT
        private const int HResultPathNotFound = unchecked((int)0x80070003);          // ERROR_PATH_NOT_FOUND
        private const int HResultObjectAlreadyExists = unchecked((int)0x80071392);   // ERROR_OBJECT_ALREADY_EXISTS
        private const int HResultNameAlreadyExists = unchecked((int)0x80072071);     // ERROR_DS_OBJ_STRING_NAME_EXISTS
        private const int HResultHandleEof = unchecked((int)0x80070026);             // ERROR_HANDLE_EOF
        private const int HResultNoMoreItems = unchecked((int)0x80070103);           // ERROR_NO_MORE_ITEMS

        // LDAP result codes (RFC 4511)
        private const int LdapNoSuchObject = 32;
        private const int LdapAlreadyExists = 68;

        /// <summary>
        /// Works out why an AD access failed from the exception it raised (or one of its inner exceptions).
        /// </summary>
        public static AdObjectAccessErrorReason GetAdAccessErrorReason(this Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                AdObjectAccessErrorReason reason = GetReasonOf(current);
                if (reason != AdObjectAccessErrorReason.Unknown)
                {
                    return reason;
                }
            }

            return AdObjectAccessErrorReason.Unknown;
        }

        private static AdObjectAccessErrorReason GetReasonOf(Exception ex)
        {
            if (ex is DirectoryOperationException operationException && operationException.Response != null)
            {
                return FromLdapResultCode((int)operationException.Response.ResultCode);
            }

            if (ex is COMException comException)
            {
                return FromHResult(comException.ErrorCode);
            }

            // LDAP client exceptions of other runtimes (e.g. Novell.Directory.Ldap.LdapException under Mono) carry the
            // LDAP result code in a "ResultCode" property
            var resultCodeProperty = ex.GetType().GetProperty("ResultCode");
            if (resultCodeProperty != null && ex.GetType().Name.IndexOf("Ldap", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                object value = resultCodeProperty.GetValue(ex, null);
                if (value != null && (value is int || value.GetType().IsEnum))
                {
                    return FromLdapResultCode(Convert.ToInt32(value));
                }
            }

            return FromHResult(ex.HResult);
        }

        private static AdObjectAccessErrorReason FromHResult(int hresult)
        {
            switch (hresult)
            {
                case HResultNoSuchObject:
                case HResultPathNotFound:
                    return AdObjectAccessErrorReason.DoesNotExist;
                case HResultObjectAlreadyExists:
                case HResultNameAlreadyExists:
                    return AdObjectAccessErrorReason.AlreadyExists;
                case HResultHandleEof:
                case HResultNoMoreItems:
                    return AdObjectAccessErrorReason.EndOfDataReached;
                default:
                    return AdObjectAccessErrorReason.Unknown;
            }
        }

        private static AdObjectAccessErrorReason FromLdapResultCode(int resultCode)
        {
            switch (resultCode)
            {
                case LdapNoSuchObject:
                    return AdObjectAccessErrorReason.DoesNotExist;
                case LdapAlreadyExists:
                    return AdObjectAccessErrorReason.AlreadyExists;
                default:
                    return AdObjectAccessErrorReason.Unknown;
            }
        }
    }
}
