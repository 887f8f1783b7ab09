/*
 * Holds hexadecimal result codes as public static strings rather than constants, so they can be
 * reassigned; one code appears twice, with and without leading zeros.
 */
namespace GalreTix
{
    class AgentConstants
    {
        public AgentConstants()
        {
        }

        public static string WU_E_INSTALL_NOT_ALLOWED = "0x80240016";
        public static string WU_S_REBOOT_REQUIRED = "0x00240005";
        public static string WU_S_REBOOT_REQUIRED_00 = "0x240005";
        public static string WU_E_SETUP_REBOOT_TO_FIX = "0x8024D00C";
        public static string WU_E_UH_POSTREBOOTSTILLPENDING = "0x80242014";
    }
}
