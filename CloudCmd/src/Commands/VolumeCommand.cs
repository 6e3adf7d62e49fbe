/*
 * Defines the volume command branch with create, clone and destroy nodes. Create and clone both
 * refuse to run inside an existing volume, which is found by searching from the current directory.
 * Otherwise they create the volume cache folder in the current directory, the clone variant
 * passing an Id as well, and print the resulting config. The destroy node is abstract, and its two
 * subclasses each declare one required option, Name or Id.
 */
using System;
using Nordelin.Core.Runtime;

namespace CloudCmd.Commands
{
    [Command("Volume", "Volume commands", new[] { "volume", "vol" })]
    abstract class VolumeCommand : CommandTreeNode
    {
    }

    #region Create command

    [Command("Create", "Create a volume", new[] { "create" })]
    class VolumeCreateByNameCommand : VolumeCommand
    {
        [CommandOption("Name", "Volume name to be created", new[] { "n", "name" }, Required = true)]
        public string Name { get; set; }

        protected override void Execute()
        {
            // A non-empty root path means the current directory already lies inside a volume, and
            // volumes are not nested.
            string existingVolumePath = VolumeUtil.FindVolumeRootPath(Environment.CurrentDirectory);
            if (!string.IsNullOrEmpty(existingVolumePath))
            {
                Console.WriteLine("Unable to create a volume path in another volume.");
                return;
            }

            var volumeConfig = VolumeUtil.CreateVolumeCacheFolder(Environment.CurrentDirectory, Name);

            Console.WriteLine("Volume created:");
            Console.WriteLine(VolumeUtil.DescribeVolumeConfig(volumeConfig));
        }
    }

    [Command("clone", "Clone a volume", new[] { "clone" })]
    class VolumeCreateByIdCommand : VolumeCommand
    {
        [CommandOption("Name", "Volume name to be created", new[] { "n", "name" }, Required = true)]
        public string Name { get; set; }

        [CommandOption("Id", "Volume Id to be destroyed", new[] { "id" }, Required = true)]
        public string Id { get; set; }

        protected override void Execute()
        {
            string existingVolumePath = VolumeUtil.FindVolumeRootPath(Environment.CurrentDirectory);
            if (!string.IsNullOrEmpty(existingVolumePath))
            {
                Console.WriteLine("Unable to create a volume path in another volume.");
                return;
            }

            // Same as create, except that the Id option is passed as an extra argument to
            // CreateVolumeCacheFolder.
            var volumeConfig = VolumeUtil.CreateVolumeCacheFolder(Environment.CurrentDirectory, Name, Id);

            Console.WriteLine("Volume created:");
            Console.WriteLine(VolumeUtil.DescribeVolumeConfig(volumeConfig));
        }
    }

    #endregion

    #region Destroy command

    [Command("Destroy", "Destroy a volume", new[] { "destroy" })]
    abstract class VolumeDestroyCommand : VolumeCommand
    {
    }

    class VolumeDestroyByNameCommand : VolumeDestroyCommand
    {
        [CommandOption("Name", "Volume name to be destroyed", new[] { "n", "name" }, Required = true)]
        public string Name { get; set; }
    }

    class VolumeDestroyByIdCommand : VolumeDestroyCommand
    {
        [CommandOption("Id", "Volume Id to be destroyed", new[] { "id" }, Required = true)]
        public string Id { get; set; }
    }
    
    #endregion
}
