using System;
using System.Windows.Forms;
using Nordelin.Controls;
using Nordelin.Core.Runtime;

namespace Nordelin.Dialogs
{
    /// <summary>
    /// The options of one volume: whether new commits compress their data. OK saves the volume
    /// config at once, as "config set compression" does.
    /// </summary>
    public class VolumeOptionsDialog : MessageDialogBase
    {
        private readonly VolumeRuntime _volumeRuntime;
        private readonly CheckBox _checkBoxCompression = new CheckBox { Text = "Compress data when saving changes" };

        public VolumeOptionsDialog(VolumeRuntime volumeRuntime) : base("Volume Options")
        {
            _volumeRuntime = volumeRuntime;
            _checkBoxCompression.Checked = volumeRuntime.Config.CompressionEnabled;
            AddControl(_checkBoxCompression, 24);
            var ok = CreateButton("OK", DialogResult.OK);
            ok.Click += buttonOk_Click;
            AddButtons(ok, CreateButton("Cancel", DialogResult.Cancel));
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            _volumeRuntime.Config.CompressionEnabled = _checkBoxCompression.Checked;
            _volumeRuntime.SaveConfig();
        }
    }
}
