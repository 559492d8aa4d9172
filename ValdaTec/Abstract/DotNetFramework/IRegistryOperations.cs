/*
 * Registry calls by key and value name: HKLM reads and writes of DWORD, string, multi-string and
 * DateTime values, binary reads from HKU hives, string reads from HKCR, and an HKLM access grant.
 */
using System;
using System.Security.Principal;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IRegistryOperations
    {
        void GrantFullAccessToHKLMKey(string keyName, SecurityIdentifier subjectSid);

        void EnsureKeyCreated(string keyName);
        void DeleteValueFromHKLM(string keyName, string valueName);

        /// <summary>
        /// Every read except ReadMultiStringFromHKLM takes a default value.
        /// </summary>
        uint ReadDWordFromHKLM(string keyName, string valueName, uint defaultValue);
        void WriteDWordToHKLM(string keyName, string valueName, uint value);

        /// <summary>
        /// GetUserHiveNames and ReadBinaryFromHKU are the only HKU calls.
        /// </summary>
        string[] GetUserHiveNames();
        byte[] ReadBinaryFromHKU(string keyName, string valueName, byte[] defaultValue);

        string[] GetHKLMSubKeyNames(string keyName);

        /// <summary>
        /// This is the only read whose defaultValue is optional; it defaults to null.
        /// </summary>
        string ReadStringFromHKLM(string keyName, string valueName, string defaultValue = null);
        string[] ReadMultiStringFromHKLM(string keyName, string valueName);

        void WriteStringToHKLM(string keyName, string valueName, string value);
        void WriteMultiStringToHKLM(string keyName, string valueName, string[] value);

        DateTime ReadDateTimeFromHKLM(string keyName, string valueName, DateTime defaultValue);
        void WriteDateTimeToHKLM(string keyName, string valueName, DateTime value);

        string ReadStringFromHKCR(string keyName, string valueName, string defaultValue);
    }
}
