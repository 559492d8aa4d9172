"""Applies the AD stand-in mapping (AdDirectoryMapping.cs) to the IL of Mono's System.DirectoryServices.dll.
Usage: python3 patch.py <System.DirectoryServices.il> <AdDirectoryMapping.il> <out.il>"""
import re
import sys

src, helper, out = sys.argv[1:4]
il = open(src, encoding="utf-8").read()
helper_il = open(helper, encoding="utf-8").read()
M = "class Garsavia.AdDirectoryMapping"


def replace(text, old, new, expected):
    count = text.count(old)
    if count != expected:
        sys.exit("patch.py: expected %d of %r, found %d" % (expected, old, count))
    return text.replace(old, new)


def method_body(text, header, body):
    """Replaces the instructions of the method whose header line contains `header` with `body`."""
    start = text.index(header)
    first = text.index("IL_0000:", start)
    end = text.index("} // end of method", first)
    return text[:first] + body + "\n    " + text[end:]


# Serverless ADsPaths get the stand-in domain controller as their server.
il = replace(il, "stfld string System.DirectoryServices.DirectoryEntry::_Path",
             "call string %s::ServerPath(string)\n\tstfld string System.DirectoryServices.DirectoryEntry::_Path" % M, 11)
exists = il.index("default bool Exists (string path)")
first = il.index("IL_0000:", exists)
il = il[:first] + "ldarg.0\n\tcall string %s::ServerPath(string)\n\tstarg.s 0\n\t" % M + il[first:]

# Binary attribute values as byte[].
il = replace(il, "callvirt instance string[] class [Novell.Directory.Ldap]Novell.Directory.Ldap.LdapAttribute::get_StringValueArray()",
             "call object[] %s::Values(class [Novell.Directory.Ldap]Novell.Directory.Ldap.LdapAttribute)" % M, 2)

# DirectoryEntry.Guid and NativeGuid from objectGUID.
il = method_body(il, "instance default valuetype [mscorlib]System.Guid get_Guid ()",
                 "ldarg.0\n\tcall valuetype [mscorlib]System.Guid %s::EntryGuid(class System.DirectoryServices.DirectoryEntry)\n\tret" % M)
il = method_body(il, "instance default string get_NativeGuid ()",
                 "ldarg.0\n\tcall string %s::EntryNativeGuid(class System.DirectoryServices.DirectoryEntry)\n\tret" % M)

# CommitChanges writes numbers and booleans as text, and byte[] values as binary.
start = il.index("instance default void CommitEntry ()")
end = il.index("} // end of method DirectoryEntry::CommitEntry", start)
commit = il[start:end]
commit = replace(commit, "string\tV_6,", "object\tV_6,", 1)
commit = replace(commit, "string\tV_15,", "object\tV_15,", 1)
commit = replace(commit, "IL_009a:  castclass [mscorlib]System.String\n", "", 1)
commit = replace(commit, "IL_01d5:  castclass [mscorlib]System.String\n", "", 1)
single = "newobj instance void class [Novell.Directory.Ldap]Novell.Directory.Ldap.LdapAttribute::'.ctor'(string, string)"
commit = replace(commit, single, "call class [Novell.Directory.Ldap]Novell.Directory.Ldap.LdapAttribute %s::Attribute(string, object)" % M, 2)
commit = replace(commit, "castclass object[]", "call object[] %s::ToTexts(object)" % M, 2)
# A new entry leaves out properties that have no value (e.g. one only read while the entry was not yet saved).
commit = replace(commit, "\t  IL_01b5:  ldloc.0 \n",
                 "\t  ldloc.0\n\t  ldloc.s 13\n"
                 "\t  callvirt instance class System.DirectoryServices.PropertyValueCollection class System.DirectoryServices.PropertyCollection::get_Item(string)\n"
                 "\t  callvirt instance int32 class [mscorlib]System.Collections.CollectionBase::get_Count()\n"
                 "\t  brfalse IL_0243\n"
                 "\t  IL_01b5:  ldloc.0 \n", 1)
il = il[:start] + commit + il[end:]

# Search results keep binary values (Mono cast every single value to text).
start = il.index("instance default class System.DirectoryServices.ResultPropertyCollection get_Properties ()")
end = il.index("} // end of method SearchResult::get_Properties", start)
props = il[start:end]
props = replace(props, "string\tV_3,", "object\tV_3,", 1)
props = replace(props, "IL_0061:  castclass [mscorlib]System.String\n", "", 1)
il = il[:start] + props + il[end:]

# DirectoryEntries.Add(name, schemaClassName) gives the new entry its object class.
start = il.index("instance default class System.DirectoryServices.DirectoryEntry Add (string name, string schemaClassName)")
end = il.index("} // end of method DirectoryEntries::Add", start)
add = il[start:end]
add = replace(add, "IL_006b:  ldloc.0 \n\tIL_006c:  ret",
              "IL_006b:  ldloc.0 \n\tldarg.2\n\tcall void %s::SetSchemaClass(class System.DirectoryServices.DirectoryEntry, string)\n\tldloc.0\n\tIL_006c:  ret" % M, 1)
il = il[:start] + add + il[end:]

il += "\n" + helper_il.replace("[System.DirectoryServices]", "")[helper_il.index(".namespace Garsavia"):]
open(out, "w", encoding="utf-8").write(il)
