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


def method_body(text, header, body, within=""):
    """Replaces the instructions of the method whose header line contains `header` (the first one after `within`)
    with `body`."""
    start = text.index(header, text.index(within))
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

# DirectoryEntry.ObjectSecurity: the entry's nTSecurityDescriptor, which CommitChanges writes back; Options for its
# SecurityMasks (the whole descriptor, DACL included, is written). Mono threw NotImplementedException for all of them.
il = method_body(il, "instance default class System.DirectoryServices.ActiveDirectorySecurity get_ObjectSecurity ()",
                 "ldarg.0\n\tcall class System.DirectoryServices.ActiveDirectorySecurity %s::ObjectSecurity(class System.DirectoryServices.DirectoryEntry)\n\tret" % M)
commit_changes = il.index("instance default void CommitChanges ()")
first = il.index("IL_0000:", commit_changes)
il = il[:first] + "ldarg.0\n\tcall void %s::CommitSecurity(class System.DirectoryServices.DirectoryEntry)\n\t" % M + il[first:]
il = method_body(il, "instance default class System.DirectoryServices.DirectoryEntryConfiguration get_Options ()",
                 "newobj instance void class System.DirectoryServices.DirectoryEntryConfiguration::'.ctor'()\n\tret")
il = method_body(il, "instance default void set_SecurityMasks (", "ret", "class public auto ansi beforefieldinit DirectoryEntryConfiguration")

# ActiveDirectorySecurity and ActiveDirectoryAccessRule over mscorlib's DirectoryObjectSecurity and ObjectAccessRule.
ads = "class public auto ansi beforefieldinit ActiveDirectorySecurity"
dos = "[mscorlib]System.Security.AccessControl.DirectoryObjectSecurity"
rule = "class System.DirectoryServices.ActiveDirectoryAccessRule"
obj_rule = "class [mscorlib]System.Security.AccessControl.ObjectAccessRule"
type_of = "\n\tcall class [mscorlib]System.Type class [mscorlib]System.Type::GetTypeFromHandle(valuetype [mscorlib]System.RuntimeTypeHandle)\n\tret"
il = method_body(il, "get_AccessRightType ()", "ldtoken System.DirectoryServices.ActiveDirectoryRights" + type_of, ads)
il = method_body(il, "get_AccessRuleType ()", "ldtoken System.DirectoryServices.ActiveDirectoryAccessRule" + type_of, ads)
il = method_body(il, "instance default void AddAccessRule (" + rule + " rule)",
                 "ldarg.0\n\tldarg.1\n\tcall instance void class %s::AddAccessRule(%s)\n\tret" % (dos, obj_rule), ads)
il = method_body(il, "instance default bool RemoveAccessRule (" + rule + " rule)",
                 "ldarg.0\n\tldarg.1\n\tcall bool %s::RemoveAccessRule(class System.DirectoryServices.ActiveDirectorySecurity, %s)\n\tret" % (M, rule), ads)
il = method_body(il, "instance default void RemoveAccess (",
                 "ldarg.0\n\tldarg.1\n\tldarg.2\n\tldnull\n\tcall bool %s::RemoveAccess(class System.DirectoryServices.ActiveDirectorySecurity, "
                 "class [mscorlib]System.Security.Principal.IdentityReference, valuetype [mscorlib]System.Security.AccessControl.AccessControlType, %s)"
                 "\n\tpop\n\tret" % (M, rule), ads)
rule_ctor = ("newobj instance void %s::'.ctor'(class [mscorlib]System.Security.Principal.IdentityReference, int32, "
             "valuetype [mscorlib]System.Security.AccessControl.AccessControlType, valuetype [mscorlib]System.Guid, bool, "
             "valuetype [mscorlib]System.Security.AccessControl.InheritanceFlags, valuetype [mscorlib]System.Security.AccessControl.PropagationFlags, "
             "valuetype [mscorlib]System.Guid)\n\tret" % rule)
empty_guid = "ldsfld valuetype [mscorlib]System.Guid [mscorlib]System.Guid::Empty"
il = method_body(il, "AccessRuleFactory (class [mscorlib]System.Security.Principal.IdentityReference identityReference, int32 accessMask, bool isInherited, valuetype [mscorlib]System.Security.AccessControl.InheritanceFlags inheritanceFlags, valuetype [mscorlib]System.Security.AccessControl.PropagationFlags propagationFlags, valuetype [mscorlib]System.Security.AccessControl.AccessControlType 'type')",
                 "ldarg.1\n\tldarg.2\n\tldarg.s 6\n\t%s\n\tldarg.3\n\tldarg.s 4\n\tldarg.s 5\n\t%s\n\t%s" % (empty_guid, empty_guid, rule_ctor), ads)
il = method_body(il, "valuetype [mscorlib]System.Guid objectGuid, valuetype [mscorlib]System.Guid inheritedObjectGuid)",
                 "ldarg.1\n\tldarg.2\n\tldarg.s 6\n\tldarg.s 7\n\tldarg.3\n\tldarg.s 4\n\tldarg.s 5\n\tldarg.s 8\n\t%s" % rule_ctor, ads)
# Access rules made with an ActiveDirectorySecurityInheritance get its inheritance and propagation flags.
start = il.index("class public auto ansi beforefieldinit ActiveDirectoryAccessRule")
end = il.index("end of class System.DirectoryServices.ActiveDirectoryAccessRule", start)
cls = il[start:end]
inheritance = "valuetype System.DirectoryServices.ActiveDirectorySecurityInheritance"
for header in re.findall(r"instance default void '\.ctor' \(([^)]*ActiveDirectorySecurityInheritance inheritanceType[^)]*)\)", cls):
    arg = 1 + [p.strip().split(" ")[-1] for p in header.split(",")].index("inheritanceType")
    method = cls.index(header)
    zeros = re.compile(r"ldc\.i4\.0 \n\t(IL_\w+:  )ldc\.i4\.0 \n\t(IL_\w+:  )ldc\.i4\.0 \n")
    found = zeros.search(cls, method)
    flags = ("ldc.i4.0\n\tldarg.s %d\n\tcall valuetype [mscorlib]System.Security.AccessControl.InheritanceFlags %s::InheritanceFlagsOf(%s)\n\t"
             "ldarg.s %d\n\tcall valuetype [mscorlib]System.Security.AccessControl.PropagationFlags %s::PropagationFlagsOf(%s)\n" % (arg, M, inheritance, arg, M, inheritance))
    cls = cls[:found.start()] + flags + cls[found.end():]
il = il[:start] + cls + il[end:]
il = method_body(il, "get_ActiveDirectoryRights ()",
                 "ldarg.0\n\tcall instance int32 class [mscorlib]System.Security.AccessControl.AuthorizationRule::get_AccessMask()\n\tret",
                 "class public auto ansi beforefieldinit ActiveDirectoryAccessRule")

il += "\n" + helper_il.replace("[System.DirectoryServices]", "")[helper_il.index(".namespace Garsavia"):]
open(out, "w", encoding="utf-8").write(il)
