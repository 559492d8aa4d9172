/*
 * Immutable record of one group member: native GUID, path and kind, fixed at construction.
 */
namespace ValdaTec.Models.EntitySearch
{
    public class GroupMember
    {
        public GroupMember(string nativeGuid, string path, ObjectKind kind)
        {
            NativeGuid = nativeGuid;
            Path = path;
            Kind = kind;
        }

        public string NativeGuid { get; }
        public string Path { get; }
        public ObjectKind Kind { get; }
    }
}
