/*
 * Prints usage text. When the args match no command word it lists the top-level commands;
 * otherwise it prints the usage of the deepest command that the words name.
 */
using System;
using System.Text;
namespace CloudCmd.Commands
{
    [Command("Help", "Usage information", new[] {"help"})]
    class HelpCommand : CommandTreeNode
    {
        public override void Execute(String[] args, int index)
        {
            // Copies the root's top-level commands into this node so that the walk below starts
            // from the same choices as the parser.
            foreach (var child in CommandLineParser.RootNode.Children)
            {
                this.Children.Add(child.Key, child.Value);
            }

            CommandTreeNode currNode = this;
            // For example, args ["get", "--bogus"] from index 0 reach the get node, which has no
            // children, and the walk stops there.
            for (var i = index; i < args.Length; i++)
            {
                if (currNode.Children.Count == 0 || !currNode.Children.ContainsKey(args[i]))
                {
                    break;
                }
                currNode = currNode.Children[args[i]];
            }

            var usage = currNode == this ? CreateGeneralUsage() : CommandLineParser.GetUsageForTreeNode(currNode);
            Console.Write(usage);
        }

        private string CreateGeneralUsage()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("CloudCmd usage:"); 
            sb.Append(CommandLineParser.BuildSubCommandUsage(this));
            return sb.ToString();
        }
    }
}
