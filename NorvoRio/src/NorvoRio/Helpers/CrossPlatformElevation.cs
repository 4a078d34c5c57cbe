using System.Security.Principal;

namespace NorvoRio.Helpers
{
    public static class CrossPlatformElevation
    {
        /// <summary>Administrator on Windows, root elsewhere.</summary>
        public static bool IsElevated()
        {
            if (OperatingSystem.IsWindows())
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            return Environment.IsPrivilegedProcess;
        }
    }
}
