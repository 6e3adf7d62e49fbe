/*
 * Defines the config command branch: abstract Config, Set and Get nodes group the tree, and the
 * two leaves read or write the volume's compression flag through VolumeRuntime.Config.
 */
using System;

namespace CloudCmd.Commands
{
    [Command("Config", "Manage volume configuration", new[] { "config" })]
    abstract class ConfigCommand : CommandTreeNode
    {
    }

    [Command("Set", "Set configuration values", new[] { "set" })]
    abstract class ConfigSetCommand : ConfigCommand
    {
    }

    [Command("Compression", "Set configuration values", new[] { "compression", "compress" }, VolumeRequired = true)]
    class ConfigSetCompressionCommand : ConfigSetCommand
    {
        [CommandOption("Enable", "Enable compression", new[] { "enable" }, Required = true)]
        public bool Enable { get; set; }

        protected override void Execute()
        {
            // Prints the old value, assigns and saves the new one, then prints it again. The
            // output shows the change only after SaveConfig has returned.
            Console.WriteLine(string.Format("Compression Enabled was {0}", VolumeRuntime.Config.CompressionEnabled));
            VolumeRuntime.Config.CompressionEnabled = Enable;
            VolumeRuntime.SaveConfig();
            Console.WriteLine(string.Format("Compression Enabled is now {0}", VolumeRuntime.Config.CompressionEnabled));
        }
    }

    [Command("Get", "Get configuration values", new[] { "get" })]
    abstract class ConfigGetCommand : ConfigCommand
    {
    }

    [Command("Compression", "Set configuration values", new[] { "compression", "compress" }, VolumeRequired = true)]
    class ConfigGetCompressionCommand : ConfigGetCommand
    {
        protected override void Execute()
        {
            // Read-only: prints the flag and changes nothing.
            Console.WriteLine(string.Format("Compression Enabled = {0}", VolumeRuntime.Config.CompressionEnabled));
        }
    }
}
