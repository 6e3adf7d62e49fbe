/*
 * Adds one storage adapter to a running volume through a three-page wizard. The chooser page sends
 * the user to the local-folder page or the Amazon S3 page through _wizardPages. Each Finish
 * handler builds an adapter and checks that it connects before it is added. On any failure it sets
 * e.Cancel, which keeps the user on the page. The S3 page can reuse an adapter that already passed
 * the Test button. Editing any S3 field clears that cached adapter. AddAdapter registers the
 * adapter with the volume's storage pool, saves the config and reloads the adapter's atom
 * descriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Nordelin.Controls.Utils;
using Nordelin.Core.Adapters;
using Nordelin.Core.Adapters.LocalStorage;
using Nordelin.Core.Adapters.Models;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Runtime;
using Nordelin.Core.Util;
using Amazon.S3;

namespace Nordelin.Dialogs {
    /// <summary>
    /// The form returns no value; its effect is the change it makes to the storage pool, config and
    /// atom repository reached through _volumeRuntime.
    /// </summary>
    public class AddStorageWizard : Form {
        private IContainer components;
        private LogicNP.ShellObjects.Wizard wizard1;
        private LogicNP.ShellObjects.WizardPage wizardPageChooser;
        private RadioButton radioButtonAmazonS3;
        private RadioButton radioButtonLocalStorage;
        private LogicNP.ShellObjects.WizardPage wizardPageLocalStorage;
        private LogicNP.ShellObjects.WizardPage wizardPageAmazonS3;
        private LogicNP.ShellObjects.WizardPage wizardPage4;
        private Button buttonBrowseLocalStorage;
        private Label label1;
        private TextBox textBoxStorageFolder;
        private FolderBrowserDialog folderBrowserDialog1;
        private Button buttonTestS3;
        private Label label3;
        private Label label2;
        private TextBox textBoxS3Secret;
        private TextBox textBoxS3AccessId;
        private GroupBox groupBox1;
        private Label label4;
        private ComboBox comboBoxEndpoint;
        private CheckBox checkBoxRRS;

        /// <summary>
        /// Supplies the connectivity event that new adapters are created with, the pool they join,
        /// config saving, the volume id and the atom repository.
        /// </summary>
        private readonly VolumeRuntime _volumeRuntime;
        private readonly LogicNP.ShellObjects.WizardPage[] _wizardPages;
        /// <summary>
        /// Null means the current credentials have not passed a test.
        /// </summary>
        private INordelinAdapter _testedAmazonS3Adapter = null;

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Besides the layout, this wires the chooser's Next handler, both Finish handlers and one
        /// shared handler for four S3 inputs. The local page hides and disables Next, so Finish is
        /// its only way forward.
        /// </summary>
        private void InitializeComponent() {
            this.wizard1 = new LogicNP.ShellObjects.Wizard();
            this.wizardPageChooser = new LogicNP.ShellObjects.WizardPage();
            this.radioButtonAmazonS3 = new System.Windows.Forms.RadioButton();
            this.radioButtonLocalStorage = new System.Windows.Forms.RadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.wizardPageLocalStorage = new LogicNP.ShellObjects.WizardPage();
            this.buttonBrowseLocalStorage = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxStorageFolder = new System.Windows.Forms.TextBox();
            this.wizardPageAmazonS3 = new LogicNP.ShellObjects.WizardPage();
            this.checkBoxRRS = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.comboBoxEndpoint = new System.Windows.Forms.ComboBox();
            this.buttonTestS3 = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxS3Secret = new System.Windows.Forms.TextBox();
            this.textBoxS3AccessId = new System.Windows.Forms.TextBox();
            this.wizardPage4 = new LogicNP.ShellObjects.WizardPage();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            ((System.ComponentModel.ISupportInitialize)(this.wizard1)).BeginInit();
            this.wizard1.SuspendLayout();
            this.wizardPageChooser.SuspendLayout();
            this.wizardPageLocalStorage.SuspendLayout();
            this.wizardPageAmazonS3.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Pages.AddRange(new LogicNP.ShellObjects.WizardPage[] {
            this.wizardPageChooser,
            this.wizardPageLocalStorage,
            this.wizardPageAmazonS3});
            this.wizard1.Size = new System.Drawing.Size(537, 365);
            this.wizard1.TabIndex = 0;
            // 
            // wizardPageChooser
            // 
            this.wizardPageChooser.Caption = "Add Volume Storage";
            this.wizardPageChooser.Controls.Add(this.radioButtonAmazonS3);
            this.wizardPageChooser.Controls.Add(this.radioButtonLocalStorage);
            this.wizardPageChooser.Controls.Add(this.groupBox1);
            this.wizardPageChooser.Description = "Add storage to the Nordelin volume.  Adding storage increases the reliability and" +
    " availability of your data.";
            this.wizardPageChooser.Location = new System.Drawing.Point(0, 60);
            this.wizardPageChooser.Name = "wizardPageChooser";
            this.wizardPageChooser.Size = new System.Drawing.Size(537, 255);
            this.wizardPageChooser.TabIndex = 8;
            this.wizardPageChooser.NextButtonClick += new LogicNP.ShellObjects.WizardPageCancelEventHandler(this.wizardPageChooser_NextButtonClick);
            // 
            // radioButtonAmazonS3
            // 
            this.radioButtonAmazonS3.AutoSize = true;
            this.radioButtonAmazonS3.Location = new System.Drawing.Point(58, 75);
            this.radioButtonAmazonS3.Name = "radioButtonAmazonS3";
            this.radioButtonAmazonS3.Size = new System.Drawing.Size(158, 17);
            this.radioButtonAmazonS3.TabIndex = 1;
            this.radioButtonAmazonS3.Text = "Add an Amazon S3 account";
            this.radioButtonAmazonS3.UseVisualStyleBackColor = true;
            // 
            // radioButtonLocalStorage
            // 
            this.radioButtonLocalStorage.AutoSize = true;
            this.radioButtonLocalStorage.Checked = true;
            this.radioButtonLocalStorage.Location = new System.Drawing.Point(58, 52);
            this.radioButtonLocalStorage.Name = "radioButtonLocalStorage";
            this.radioButtonLocalStorage.Size = new System.Drawing.Size(111, 17);
            this.radioButtonLocalStorage.TabIndex = 0;
            this.radioButtonLocalStorage.TabStop = true;
            this.radioButtonLocalStorage.Text = "Add storage folder";
            this.radioButtonLocalStorage.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new System.Drawing.Point(40, 23);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(446, 173);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Storage types";
            // 
            // wizardPageLocalStorage
            // 
            this.wizardPageLocalStorage.Caption = "Add local storage";
            this.wizardPageLocalStorage.Controls.Add(this.buttonBrowseLocalStorage);
            this.wizardPageLocalStorage.Controls.Add(this.label1);
            this.wizardPageLocalStorage.Controls.Add(this.textBoxStorageFolder);
            this.wizardPageLocalStorage.Description = "Local storage enables a volume to increase data reliabilty and access speed.";
            this.wizardPageLocalStorage.FinishButtonEnabled = LogicNP.ShellObjects.AutoBoolean.True;
            this.wizardPageLocalStorage.FinishButtonVisible = LogicNP.ShellObjects.AutoBoolean.True;
            this.wizardPageLocalStorage.Location = new System.Drawing.Point(0, 60);
            this.wizardPageLocalStorage.Name = "wizardPageLocalStorage";
            this.wizardPageLocalStorage.NextButtonEnabled = LogicNP.ShellObjects.AutoBoolean.False;
            this.wizardPageLocalStorage.NextButtonVisible = LogicNP.ShellObjects.AutoBoolean.False;
            this.wizardPageLocalStorage.Size = new System.Drawing.Size(537, 255);
            this.wizardPageLocalStorage.TabIndex = 9;
            this.wizardPageLocalStorage.FinishButtonClick += new System.ComponentModel.CancelEventHandler(this.wizardPageLocalStorage_FinishButtonClick);
            // 
            // buttonBrowseLocalStorage
            // 
            this.buttonBrowseLocalStorage.Location = new System.Drawing.Point(389, 135);
            this.buttonBrowseLocalStorage.Name = "buttonBrowseLocalStorage";
            this.buttonBrowseLocalStorage.Size = new System.Drawing.Size(75, 23);
            this.buttonBrowseLocalStorage.TabIndex = 2;
            this.buttonBrowseLocalStorage.Text = "Browse";
            this.buttonBrowseLocalStorage.UseVisualStyleBackColor = true;
            this.buttonBrowseLocalStorage.Click += new System.EventHandler(this.buttonBrowseLocalStorage_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(65, 84);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(79, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Storage Folder:";
            // 
            // textBoxStorageFolder
            // 
            this.textBoxStorageFolder.Location = new System.Drawing.Point(68, 100);
            this.textBoxStorageFolder.Name = "textBoxStorageFolder";
            this.textBoxStorageFolder.Size = new System.Drawing.Size(396, 20);
            this.textBoxStorageFolder.TabIndex = 0;
            // 
            // wizardPageAmazonS3
            // 
            this.wizardPageAmazonS3.Caption = "Add Amazon S3 storage";
            this.wizardPageAmazonS3.Controls.Add(this.checkBoxRRS);
            this.wizardPageAmazonS3.Controls.Add(this.label4);
            this.wizardPageAmazonS3.Controls.Add(this.comboBoxEndpoint);
            this.wizardPageAmazonS3.Controls.Add(this.buttonTestS3);
            this.wizardPageAmazonS3.Controls.Add(this.label3);
            this.wizardPageAmazonS3.Controls.Add(this.label2);
            this.wizardPageAmazonS3.Controls.Add(this.textBoxS3Secret);
            this.wizardPageAmazonS3.Controls.Add(this.textBoxS3AccessId);
            this.wizardPageAmazonS3.Description = "Adding Amazon S3 storage enables a volume to be able to access data from multiple" +
    " computers as well as increase reliability.";
            this.wizardPageAmazonS3.Location = new System.Drawing.Point(0, 60);
            this.wizardPageAmazonS3.Name = "wizardPageAmazonS3";
            this.wizardPageAmazonS3.Size = new System.Drawing.Size(537, 255);
            this.wizardPageAmazonS3.TabIndex = 10;
            this.wizardPageAmazonS3.FinishButtonClick += new System.ComponentModel.CancelEventHandler(this.wizardPageAmazonS3_FinishButtonClick);
            // 
            // checkBoxRRS
            // 
            this.checkBoxRRS.AutoSize = true;
            this.checkBoxRRS.Checked = true;
            this.checkBoxRRS.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxRRS.Location = new System.Drawing.Point(199, 149);
            this.checkBoxRRS.Name = "checkBoxRRS";
            this.checkBoxRRS.Size = new System.Drawing.Size(228, 17);
            this.checkBoxRRS.TabIndex = 7;
            this.checkBoxRRS.Text = "Use Reduced Redundancy Storage (RRS)";
            this.checkBoxRRS.UseVisualStyleBackColor = true;
            this.checkBoxRRS.CheckedChanged += new System.EventHandler(this.textBoxS3AccessId_TextChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(126, 114);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(41, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Region";
            // 
            // comboBoxEndpoint
            // 
            this.comboBoxEndpoint.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxEndpoint.FormattingEnabled = true;
            this.comboBoxEndpoint.Items.AddRange(new object[] {
            "US-Standard",
            "US-West (Northern California)",
            "Asia Pacific (Singapore)",
            "EU (Ireland)"});
            this.comboBoxEndpoint.Location = new System.Drawing.Point(199, 111);
            this.comboBoxEndpoint.Name = "comboBoxEndpoint";
            this.comboBoxEndpoint.Size = new System.Drawing.Size(202, 21);
            this.comboBoxEndpoint.TabIndex = 5;
            this.comboBoxEndpoint.SelectedIndexChanged += new System.EventHandler(this.textBoxS3AccessId_TextChanged);
            // 
            // buttonTestS3
            // 
            this.buttonTestS3.Location = new System.Drawing.Point(326, 189);
            this.buttonTestS3.Name = "buttonTestS3";
            this.buttonTestS3.Size = new System.Drawing.Size(75, 23);
            this.buttonTestS3.TabIndex = 4;
            this.buttonTestS3.Text = "Test";
            this.buttonTestS3.UseVisualStyleBackColor = true;
            this.buttonTestS3.Click += new System.EventHandler(this.buttonTestS3_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(126, 78);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(38, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Secret";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(126, 38);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(56, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Access ID";
            // 
            // textBoxS3Secret
            // 
            this.textBoxS3Secret.Location = new System.Drawing.Point(199, 75);
            this.textBoxS3Secret.Name = "textBoxS3Secret";
            this.textBoxS3Secret.Size = new System.Drawing.Size(202, 20);
            this.textBoxS3Secret.TabIndex = 1;
            this.textBoxS3Secret.TextChanged += new System.EventHandler(this.textBoxS3AccessId_TextChanged);
            // 
            // textBoxS3AccessId
            // 
            this.textBoxS3AccessId.Location = new System.Drawing.Point(199, 38);
            this.textBoxS3AccessId.Name = "textBoxS3AccessId";
            this.textBoxS3AccessId.Size = new System.Drawing.Size(202, 20);
            this.textBoxS3AccessId.TabIndex = 0;
            this.textBoxS3AccessId.TextChanged += new System.EventHandler(this.textBoxS3AccessId_TextChanged);
            // 
            // wizardPage4
            // 
            this.wizardPage4.Caption = "Add Volume Storage Finished!";
            this.wizardPage4.Description = "";
            this.wizardPage4.Location = new System.Drawing.Point(0, 60);
            this.wizardPage4.Name = "wizardPage4";
            this.wizardPage4.PageType = LogicNP.ShellObjects.WizardPageType.Completion;
            this.wizardPage4.Size = new System.Drawing.Size(537, 255);
            this.wizardPage4.TabIndex = 11;
            // 
            // AddStorageWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(537, 365);
            this.ControlBox = false;
            this.Controls.Add(this.wizard1);
            this.Name = "AddStorageWizard";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Storage Wizard";
            ((System.ComponentModel.ISupportInitialize)(this.wizard1)).EndInit();
            this.wizard1.ResumeLayout(false);
            this.wizard1.PerformLayout();
            this.wizardPageChooser.ResumeLayout(false);
            this.wizardPageChooser.PerformLayout();
            this.wizardPageLocalStorage.ResumeLayout(false);
            this.wizardPageLocalStorage.PerformLayout();
            this.wizardPageAmazonS3.ResumeLayout(false);
            this.wizardPageAmazonS3.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        public AddStorageWizard(VolumeRuntime volumeRuntime) {
            InitializeComponent();

            _volumeRuntime = volumeRuntime;
            // The chooser page picks pages by index, so index 0 must be local storage and index 1
            // Amazon S3.
            _wizardPages = new[] {
                wizardPageLocalStorage, 
                wizardPageAmazonS3
            };

            // Starting on the first region means GetEndpointRegion always has a selected index to
            // cast.
            comboBoxEndpoint.SelectedIndex = 0;
        }

        /// <summary>
        /// If CreateS3Adapter returns null, the click ends with no message. Only a passing test
        /// replaces the cached adapter.
        /// </summary>
        private void buttonTestS3_Click(object sender, EventArgs e) {
            INordelinAdapter adapter = CreateS3Adapter();
            if (adapter == null) return;

            bool success = TestS3Adapter(adapter);
            
            if (!success) {
                MessageBox.Show("Amazon AWS Credentials not valid or cannot connect to S3.");
                return;
            }

            MessageBox.Show("Amazon AWS Credentials successfully authenticated on S3.");

            // Kept so that Finish can add this adapter without testing it again.
            _testedAmazonS3Adapter = adapter;
        }

        private void buttonBrowseLocalStorage_Click(object sender, EventArgs e) {
            // Cancelling the folder dialog leaves any typed path unchanged.
            DialogResult r = folderBrowserDialog1.ShowDialog(this);
            if (r != DialogResult.OK) return;

            textBoxStorageFolder.Text = folderBrowserDialog1.SelectedPath;
        }

        /// <summary>
        /// Setting e.Cancel keeps the wizard on this page so the user can correct the input.
        /// </summary>
        private void wizardPageLocalStorage_FinishButtonClick(object sender, CancelEventArgs e) {
            // Only null or empty text is rejected here. Any other text, including whitespace, goes
            // on to SafeDirectoryCreate.
            if (string.IsNullOrEmpty(textBoxStorageFolder.Text)) {
                MessageBox.Show("A storage folder must be specified to continue.");
                e.Cancel = true;
                return;
            }

            // A false result cancels Finish before any adapter or config is built for the path.
            if (!FileUtil.SafeDirectoryCreate(textBoxStorageFolder.Text)) {
                MessageBox.Show("The specified storage folder cannot be created.");
                e.Cancel = true;
                return;
            }

            // Local folders go in tier T1, while S3 accounts use T2.
            var config = new AdapterConfig("File System Adapter", 
                typeof(FileSystemAdapter), new Dictionary<string, string> { { FileSystemAdapter.KEY_PATH, textBoxStorageFolder.Text } }, StorageTier.Tier1);
            
            // The adapter is given the pool's connectivity event before it joins the pool.
            FileSystemAdapter adapter = FileSystemAdapter.Create(_volumeRuntime.StoragePool.AdapterConnectivityEvent, 
                config);

            // Connecting first means a path that cannot be reached never gets as far as
            // AddAdapter.
            AdapterStatus status = adapter.Connect();
            if (status != AdapterStatus.Success) {
                MessageBox.Show("Unable to connect to storage path.");
                e.Cancel = true;
                return;
            }

            AddAdapter(adapter);
        }

        private void wizardPageAmazonS3_FinishButtonClick(object sender, CancelEventArgs e) {
            // An adapter that already passed the Test button is reused. Otherwise a new one must
            // connect and pass the same test before it is added.
            if (_testedAmazonS3Adapter == null) {
                INordelinAdapter adapter = CreateS3Adapter();
                if (adapter == null) {
                    e.Cancel = true;
                    return;
                }

                // This separate Connect gives its own message when connecting fails. TestS3Adapter
                // then connects again and also lists volumes.
                AdapterStatus status = adapter.Connect();
                if (status != AdapterStatus.Success) {
                    MessageBox.Show("Unable to connect to Amazon S3.");
                    e.Cancel = true;
                    return;
                }

                bool success = TestS3Adapter(adapter);

                if (!success) {
                    MessageBox.Show("Amazon AWS Credentials not valid or cannot connect to S3.");
                    e.Cancel = true;
                    return;
                }

                _testedAmazonS3Adapter = adapter;
            }

            AddAdapter(_testedAmazonS3Adapter);
        }

        /// <summary>
        /// The adapter joins the pool before the config is saved. If Describe fails, the atom
        /// repository is left as it was and the wizard still finishes.
        /// </summary>
        private void AddAdapter(INordelinAdapter adapter) {
            // The adapter joins the pool outside the hourglass; only saving and describing run
            // under the wait cursor.
            _volumeRuntime.StoragePool.AddAdapter(adapter);

            using (new HourGlass()) {
                _volumeRuntime.SaveConfig();

                AtomDescription[] atomDescriptions;
                // Describe reports the atoms this adapter holds for the current volume. On success
                // the repository entries for this adapter's id and tier are replaced with that
                // list.
                AdapterStatus status = adapter.Describe(_volumeRuntime.VolumeId, out atomDescriptions);
                if (status == AdapterStatus.Success) {
                    _volumeRuntime.AtomRepository.ReloadAdapterAtomDescriptions(adapter.GetConfig().Id,
                        adapter.GetTier(), atomDescriptions);
                }
            }
        }

        /// <summary>
        /// Connecting alone is not enough. Listing volumes must also succeed before the credentials
        /// count as working.
        /// </summary>
        private static bool TestS3Adapter(INordelinAdapter adapter) {

            // The using block disposes the hourglass on both early returns as well as on success.
            using (new HourGlass()) {
                AdapterStatus status = adapter.Connect();
                if (status != AdapterStatus.Success) {
                    return false;
                }

                string[] volumeNames;
                // The volume names are discarded; only the status decides the result.
                status = adapter.DescribeVolumes(out volumeNames);
                if (status != AdapterStatus.Success) {
                    return false;
                }
            }

            return true;
        }

        private INordelinAdapter CreateS3Adapter() {
            // The dictionary is built fresh from the current control values on every call, so each
            // call yields a new adapter.
            var config = new Dictionary<string, string> {
                { S3Adapter.KEY_ACCESS_ID, textBoxS3AccessId.Text },
                { S3Adapter.KEY_ACCESS_SECRET, textBoxS3Secret.Text },
                { S3Adapter.KEY_ENDPOINT_REGION, GetEndpointRegion() }
            };
            // The data_reliability key is always present and holds null when RRS is unchecked.
            config[S3Adapter.KEY_DATA_RELIABILITY] = checkBoxRRS.Checked ? "REDUCED_REDUNDANCY" : null;

            // S3 accounts use tier T2, where local folders use T1.
            var adapterConfig = new AdapterConfig("Amazon S3 Adapter", 
                typeof(S3Adapter), config, StorageTier.Tier2);

            // The result may be null. Both callers check for null before using it.
            return S3Adapter.Create(_volumeRuntime.StoragePool.AdapterConnectivityEvent,
                adapterConfig);
        }

        private string GetEndpointRegion() {
            // The selected index is cast straight to LocationEnum, so the combo box items must
            // stay in the same order as that enum's values.
            return ((LocationEnum) comboBoxEndpoint.SelectedIndex).ToString();
        }

        /// <summary>
        /// If neither radio button is checked, NewPage is left unset and the wizard's default next
        /// page is used.
        /// </summary>
        private void wizardPageChooser_NextButtonClick(object sender, LogicNP.ShellObjects.WizardPageCancelEventArgs e) {
            // The local storage button starts checked, so this branch is taken unless the user
            // picks S3.
            if (radioButtonLocalStorage.Checked) {
                e.NewPage = _wizardPages[0];
            }
            else if (radioButtonAmazonS3.Checked) {
                e.NewPage = _wizardPages[1];
            }
        }

        /// <summary>
        /// Shared by the access ID and secret boxes, the region and the RRS check box: any change
        /// drops the tested adapter, so Finish creates and tests a new one from the current values.
        /// </summary>
        private void textBoxS3AccessId_TextChanged(object sender, EventArgs e) {
            // Leaving the field null makes the next Finish go through CreateS3Adapter, Connect and
            // TestS3Adapter again.
            _testedAmazonS3Adapter = null;
        }
    }
}
