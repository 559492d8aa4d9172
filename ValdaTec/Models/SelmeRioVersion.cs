using System;
using System.Linq;

namespace ValdaTec.Models
{
    /// <summary>
    /// Product version number (Major.Minor.Build.Revision). Parses three- and four-part version strings;
    /// a missing or unreadable version is 0.0.0.0.
    /// </summary>
    public class SelmeRioVersion : IComparable<SelmeRioVersion>, IEquatable<SelmeRioVersion>
    {
        public SelmeRioVersion()
        {
        }

        public SelmeRioVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return;

            int[] parts = version.Trim().Split('.')
                .Select(p => int.TryParse(p.Trim(), out int value) ? value : 0)
                .ToArray();

            Major = parts.Length > 0 ? parts[0] : 0;
            Minor = parts.Length > 1 ? parts[1] : 0;
            Build = parts.Length > 2 ? parts[2] : 0;
            Revision = parts.Length > 3 ? parts[3] : 0;
        }

        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int Revision { get; set; }

        public int CompareTo(SelmeRioVersion other)
        {
            if (other is null) return 1;
            int result = Major.CompareTo(other.Major);
            if (result != 0) return result;
            result = Minor.CompareTo(other.Minor);
            if (result != 0) return result;
            result = Build.CompareTo(other.Build);
            if (result != 0) return result;
            return Revision.CompareTo(other.Revision);
        }

        public bool Equals(SelmeRioVersion other)
        {
            return !(other is null) && CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SelmeRioVersion);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Major;
                hash = hash * 397 ^ Minor;
                hash = hash * 397 ^ Build;
                hash = hash * 397 ^ Revision;
                return hash;
            }
        }

        public override string ToString()
        {
            return $"{Major}.{Minor}.{Build}.{Revision}";
        }

        private static int Compare(SelmeRioVersion left, SelmeRioVersion right)
        {
            if (left is null) return right is null ? 0 : -1;
            return left.CompareTo(right);
        }

        public static bool operator ==(SelmeRioVersion left, SelmeRioVersion right) => Compare(left, right) == 0;
        public static bool operator !=(SelmeRioVersion left, SelmeRioVersion right) => Compare(left, right) != 0;
        public static bool operator <(SelmeRioVersion left, SelmeRioVersion right) => Compare(left, right) < 0;
        public static bool operator >(SelmeRioVersion left, SelmeRioVersion right) => Compare(left, right) > 0;
        public static bool operator <=(SelmeRioVersion left, SelmeRioVersion right) => Compare(left, right) <= 0;
        public static bool operator >=(SelmeRioVersion left, SelmeRioVersion right) => Compare(left, right) >= 0;
    }
}
