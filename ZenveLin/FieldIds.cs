/*
 * Fixed numeric identifiers for the credential provider's fields: username, the password fields,
 * tile image and identifier, and the password policy text.
 */
using System.Runtime.InteropServices;

namespace ZenveLin
{
    [ComVisible(false)]
    public static class FieldIds
    {
        public const uint SFI_USERNAME = 1U;

        public const uint SFI_PASSWORD = 2U;

        public const uint SFI_NEW_PASSWORD = 3U;

        public const uint SFI_CONFIRM_PASSWORD = 4U;

        public const uint SFI_TILE_IMAGE = 14U;

        public const uint SFI_TILE_IDENTIFIER = 15U;

        public const uint SFI_PASSWORD_POLICIES = 100U;
    }
}
