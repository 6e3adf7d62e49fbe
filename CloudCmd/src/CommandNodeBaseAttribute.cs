/*
 * Defines the attributes that describe the command tree. CommandAttribute marks command classes
 * and CommandOptionAttribute marks their option properties, and both carry a name, a description
 * and a set of aliases that CommandLineParser reads.
 */
using System;
using System.Collections.Generic;

namespace CloudCmd
{
    class CommandNodeBaseAttribute : Attribute
    {
        internal CommandNodeBaseAttribute(string name, string description, params string[] aliases)
        {
            this.Name = name;
            this.Description = description;
            // Aliases are kept in a set, so an alias that is repeated is stored once.
            this.Aliases = new HashSet<string>();
            foreach (var alias in aliases)
            {
                this.Aliases.Add(alias);
            }
        }

        internal String Name { get; private set; }
        internal String Description { get; private set; }
        internal HashSet<String> Aliases { get; private set; }
    }

    /// <summary>
    /// AllowMultiple lets one class carry several CommandAttributes, which CreateCommandTree turns
    /// into the branch path above the command.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    class CommandAttribute : CommandNodeBaseAttribute
    {
        internal CommandAttribute(string name, string description, params string[] aliases)
            : base(name, description, aliases)
        { }

        /// <summary>
        /// When true, ApplyVolumeRequiredRule loads and connects the volume for the node.
        /// </summary>
        public bool VolumeRequired { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    class CommandOptionAttribute : CommandNodeBaseAttribute
    {
        internal CommandOptionAttribute(string name, string description, params string[] aliases)
            : base(name, description, aliases)
        { }

        /// <summary>
        /// ApplyRequiredRule checks this, and usage output marks the option with [REQUIRED].
        /// </summary>
        public bool Required { get; set; }
        public string MutuallyExclusiveGroup { get; set; }

    }
}
