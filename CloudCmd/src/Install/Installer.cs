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

                // Read from the machine scope it is written to, so process-only entries stay out.
                string oldValue = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine);
                // The value counts as present only as a whole entry.
                if (oldValue != null && oldValue.Split(';').Contains(newValue))
                {
                    return;
                }

                // Entries are separated by ';'; an unset or empty variable receives the value
                // alone, with no leading separator.
                string result = string.IsNullOrEmpty(oldValue) ? newValue : oldValue + ";" + newValue;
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

                string currentValue = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine);
                if (string.IsNullOrEmpty(currentValue) || currentValue.Contains(removeValue) == false)
                {
                    return;
                }

                // Only entries equal to the value are removed, each with its separator, so other
                // entries that begin with the same text stay whole. Example: "a;b;bc" with "b"
                // becomes "a;bc", and "b" alone leaves an empty variable.
                string newValue = string.Join(";", currentValue.Split(';').Where(entry => entry != removeValue));

                Environment.SetEnvironmentVariable(key, newValue, EnvironmentVariableTarget.Machine);
            }
            catch (Exception)
            {
                base.Rollback(stateSaver);
            }
        }
    }

}
