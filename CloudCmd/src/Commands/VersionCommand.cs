/*
 * Prints the running assembly's name and version. When Check is set, it asks a version provider
 * for the latest version under the "cloudcmd" application id and compares it with the local one.
 * Only a local version lower than the reported one prints the new version.
 */
using System.Reflection;
using Nordelin.Core.Util;
using Nordelin.Core.Web;
using Nordelin.Core.Web.NordelinService;

namespace CloudCmd.Commands
{
    [Command("Version", "Show version information", new[] { "version" })]
    class VersionCommand : CommandTreeNode
    {
        [CommandOption("Check", "Check for new updates", new[] { "check" })]
        public bool Check { get; set; }

        protected override void Execute()
        {
            var asmName = Assembly.GetExecutingAssembly().GetName();

            // PadRight(10) makes the labels the same width so the values line up.
            System.Console.WriteLine("Name:".PadRight(10) + asmName.Name);
            System.Console.WriteLine("Version:".PadRight(10) + asmName.Version);

            if (Check)
            {
                System.Console.WriteLine();
                System.Console.WriteLine("Checking for new version...");

                AppVersionInfo versionInfo;
                IAppVersionProvider newVersionCheck = new NordelinAppVersionProvider("cloudcmd");
                if (!newVersionCheck.CheckForNewVersion(out versionInfo))
                {
                    System.Console.WriteLine("Failed to retrive version information.");
                    return;
                }

                // Version.CompareTo returns a positive number when its argument is null, so a null
                // AppVersion counts as already up to date.
                var comp = asmName.Version.CompareTo(versionInfo.AppVersion);
                if (comp >= 0)
                {
                    // Already at latest version
                    System.Console.WriteLine("Already at latest version.");
                    return;
                }

                System.Console.WriteLine("New version available: " + versionInfo.AppVersion);
            }
        }
    }
}
