using System;
using System.Collections.Generic;
using System.Linq;

using System.Configuration.Install;

namespace CloudCmd.Install
{
    [System.ComponentModel.RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        public Installer()
        {
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Base installation runs first; a failure below triggers rollback instead of throwing.
            base.Install(stateSaver);
            try
            {
                string key = Context.Parameters["VariableName"];
                string newValue = Context.Parameters["Value"];

                string oldValue = Environment.GetEnvironmentVariable(key);
                // The test is a plain substring match, so a value already contained inside a
                // longer entry counts as present and nothing is added.
                if (oldValue != null && oldValue.Contains(newValue))
                {
                    return;
                }

                // Entries are separated by ';'; an unset or empty variable receives the value
                // alone, with no leading separator.
                string result = string.IsNullOrEmpty(oldValue) ? newValue : oldValue + ";" + newValue;
                // The read above uses the process scope, while this write goes to the machine
                // scope.
                Environment.SetEnvironmentVariable(key, result, EnvironmentVariableTarget.Machine);
            }
            catch (Exception)
            {
                base.Rollback(stateSaver);
            }
        }

        public override void Uninstall(System.Collections.IDictionary stateSaver)
        {
            base.Uninstall(stateSaver);
            try
            {
                string key = Context.Parameters["VariableName"];
                string removeValue = Context.Parameters["Value"];

                string currentValue = Environment.GetEnvironmentVariable(key);
                if (string.IsNullOrEmpty(currentValue) || currentValue.Contains(removeValue) == false)
                {
                    return;
                }

                string newValue;

                // The value is removed together with one adjacent separator so no stray ';'
                // remains. Example: "a;b;c" with "b" becomes "a;c".
                if (currentValue.Contains(";" + removeValue))
                {
                    newValue = currentValue.Replace(";" + removeValue, string.Empty);
                }
                else if (currentValue.Contains(removeValue + ";"))
                {
                    newValue = currentValue.Replace(removeValue + ";", string.Empty);
                }
                else
                {
                    // Reached when the value is the whole string, which leaves an empty variable.
                    newValue = currentValue.Replace(removeValue, string.Empty);
                }

                Environment.SetEnvironmentVariable(key, newValue, EnvironmentVariableTarget.Machine);
            }
            catch (Exception)
            {
                base.Rollback(stateSaver);
            }
        }
    }

}
