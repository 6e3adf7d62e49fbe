/*
 * Dispatches a command line through a tree of command nodes and resolves volume paths for the
 * commands at its leaves. Execute(string[], int) walks args one word at a time down the Children
 * dictionaries. The node where the words or the children run out builds its parameter info, hands
 * the remaining args to CommandLineParser, applies the attribute rules, and then calls the
 * parameterless Execute that subclasses override. That parameter info is kept in ParamInfos so the
 * base parameterless Execute can report it. GetNodeInfoFromPath gives subclasses a directory or
 * file node through VolumeRuntime, which must be set before it is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nordelin.Core.Runtime;

namespace CloudCmd
{
    
    internal class CommandTreeNode
    {
        public CommandTreeNode() : this(null, new Dictionary<string, CommandTreeNode>())
        {
        }

        public CommandTreeNode(CommandAttribute attribute) : this(attribute, new Dictionary<string, CommandTreeNode>())
        {
        }

        /// <summary>
        /// The other two constructors chain into this one, so Children is never null unless a null
        /// dictionary is passed here.
        /// </summary>
        public CommandTreeNode(CommandAttribute attribute, Dictionary<string, CommandTreeNode> children)
        {
            Attribute = attribute;
            Children = children;
        }

        /// <summary>
        /// Every shown command's Execute and GetNodeInfoFromPath dereference this, and nothing in
        /// this class assigns it, so it has to be set from outside before execution.
        /// </summary>
        public VolumeRuntime VolumeRuntime { get; set; }

        public CommandAttribute Attribute { get; set; }

        /// <summary>
        /// Keys are the words matched against args in Execute. The dictionaries made by the first
        /// two constructors use the default comparer, so matching is exact and case-sensitive.
        /// </summary>
        public Dictionary<string, CommandTreeNode> Children { get; private set; }

        /// <summary>
        /// Set only on the leaf branch of Execute(string[], int), and read by the base
        /// parameterless Execute when it throws.
        /// </summary>
        private Dictionary<string, ParamInfo> ParamInfos { get; set; }

        /// <summary>
        /// Tries the path as given, first as a directory and then as a file, and then retries it
        /// joined to the current directory. The ref parameter hands the caller the path actually
        /// used. Returns null when nothing is found or the node is marked deleted. Example: a path
        /// that starts with the separator on Windows is rooted, and Path.Combine would drop the
        /// current directory for it, so it is appended by plain concatenation instead.
        /// </summary>
        protected Nordelin.Core.Engine.FileSystem.Models.FileSystemNodeInfoBase GetNodeInfoFromPath(ref string path)
        {
            Nordelin.Core.Engine.FileSystem.Models.FileSystemNodeInfoBase nodeInfo;

            // A null or empty path means the current directory, and only a directory lookup is
            // tried for it.
            if (string.IsNullOrEmpty(path))
            {
                // When path is not specified, get the current path and return a directory node

                path = Environment.CurrentDirectory;
                nodeInfo = VolumeRuntime.FileSystem.GetDirectoryNodeInfoFromPath(VolumeRuntime.FileSystemRootPath, path);
            }
            else
            {
                // When path is specified, make sure if's relative or expand it to absolute path.

                nodeInfo = VolumeRuntime.FileSystem.GetDirectoryNodeInfoFromPath(VolumeRuntime.FileSystemRootPath, path);

                if (nodeInfo == null)
                {
                    nodeInfo = VolumeRuntime.FileSystem.GetFileNodeInfoFromPath(VolumeRuntime.FileSystemRootPath, path);
                }

                if (nodeInfo == null)
                {
                    path = path.StartsWith(Path.DirectorySeparatorChar.ToString()) ? Environment.CurrentDirectory + path : Path.Combine(Environment.CurrentDirectory, path);
                    
                    nodeInfo = VolumeRuntime.FileSystem.GetDirectoryNodeInfoFromPath(VolumeRuntime.FileSystemRootPath, path);

                    if (nodeInfo == null)
                    {
                        nodeInfo = VolumeRuntime.FileSystem.GetFileNodeInfoFromPath(VolumeRuntime.FileSystemRootPath, path);

                    }
                }
            }

            if (nodeInfo != null && nodeInfo.IsDeleted)
            {
                // Node was found but it has been marked deleted.
                nodeInfo = null;
            }

            return nodeInfo;
        }

        /// <summary>
        /// Runs for any node that has no override of its own. It throws with the ParamInfos stored
        /// by the leaf branch, so the error can describe this node's options.
        /// </summary>
        protected virtual void Execute()
        {
            // This will only be hit if a command is called without 
            // an option set, e.g. "config" instead of "config get"
            throw new CommandTreeParseException(this, ParamInfos);
        }

        /// <summary>
        /// Consumes one word per tree level. If args[index] names a child, recursion continues at
        /// index + 1; an unknown word at a node that has children throws with this node's parameter
        /// info. When the args run out or the node has no children, everything from index on is
        /// treated as this node's options. Example: args {"config","get","compression"} from a root
        /// whose children include "config" go root, config, get, compression, and compression
        /// handles index 3 onward.
        /// </summary>
        public virtual void Execute(string[] args, int index)
        {
            Dictionary<string, ParamInfo> paramInfos;

            if (index < args.Length && Children.Count > 0)
            {
                if (Children.ContainsKey(args[index]))
                {
                    var child = Children[args[index]];

                    child.Execute(args, index + 1);
                }
                else
                {
                    throw new CommandTreeParseException(this, CommandLineParser.CreateParamInfo(this));
                }
            }
            else
            {
                // Stored in the property as well as the local so the base parameterless Execute
                // can report it.
                ParamInfos = paramInfos = CommandLineParser.CreateParamInfo(this);

                // The order is populate, then apply rules, then Execute, so the override runs only
                // after both parser calls return without throwing.
                CommandLineParser.PopulateNodeOptions(paramInfos, this, args, index);

                CommandLineParser.ApplyAttributeRules(this, paramInfos);

                // Initialize command with passed in args

                Execute();
            }
        }
    }
}
