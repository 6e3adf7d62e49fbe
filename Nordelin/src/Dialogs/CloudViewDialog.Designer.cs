namespace Nordelin.Dialogs
{
    partial class CloudViewDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CloudViewDialog));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.toolStripMenuItemFile = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemAddFiles = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemVolume = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRetrieveAllFiles = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRetrieveSelectedFiles = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemSaveChanges = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemCommitCancel = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemSyncRevision = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemManageStorage = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemAddStorage = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.nordelinWebsiteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutNordelinToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabelInfo = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelOutOfSync = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabelBusy = new System.Windows.Forms.ToolStripStatusLabel();
            this.timerLastSaved = new System.Windows.Forms.Timer(this.components);
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.userControlCloudView1 = new Nordelin.Controls.UserControlCloudView();
            this.listViewStorage = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Font = new System.Drawing.Font("Segoe UI", 8.25F);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemFile,
            this.toolStripMenuItemVolume,
            this.toolStripMenuItemHelp});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(627, 24);
            this.menuStrip1.TabIndex = 2;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // toolStripMenuItemFile
            // 
            this.toolStripMenuItemFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemAddFiles,
            this.toolStripSeparator3,
            this.toolStripMenuItemExit});
            this.toolStripMenuItemFile.Name = "toolStripMenuItemFile";
            this.toolStripMenuItemFile.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F)));
            this.toolStripMenuItemFile.Size = new System.Drawing.Size(37, 20);
            this.toolStripMenuItemFile.Text = "File";
            // 
            // toolStripMenuItemAddFiles
            // 
            this.toolStripMenuItemAddFiles.Name = "toolStripMenuItemAddFiles";
            this.toolStripMenuItemAddFiles.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.A)));
            this.toolStripMenuItemAddFiles.Size = new System.Drawing.Size(164, 22);
            this.toolStripMenuItemAddFiles.Text = "Add files...";
            this.toolStripMenuItemAddFiles.Click += new System.EventHandler(this.toolStripMenuItemAddFiles_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(161, 6);
            // 
            // toolStripMenuItemExit
            // 
            this.toolStripMenuItemExit.Name = "toolStripMenuItemExit";
            this.toolStripMenuItemExit.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.X)));
            this.toolStripMenuItemExit.Size = new System.Drawing.Size(164, 22);
            this.toolStripMenuItemExit.Text = "Close";
            this.toolStripMenuItemExit.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
            // 
            // toolStripMenuItemVolume
            // 
            this.toolStripMenuItemVolume.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemRetrieveAllFiles,
            this.toolStripMenuItemRetrieveSelectedFiles,
            this.toolStripMenuItemSaveChanges,
            this.toolStripSeparator2,
            this.toolStripMenuItemCommitCancel,
            this.toolStripSeparator1,
            this.toolStripMenuItemSyncRevision,
            this.toolStripSeparator4,
            this.toolStripMenuItemManageStorage,
            this.toolStripMenuItemAddStorage,
            this.toolStripSeparator6,
            this.toolStripMenuItemOptions});
            this.toolStripMenuItemVolume.Name = "toolStripMenuItemVolume";
            this.toolStripMenuItemVolume.Size = new System.Drawing.Size(58, 20);
            this.toolStripMenuItemVolume.Text = "Volume";
            // 
            // toolStripMenuItemRetrieveAllFiles
            // 
            this.toolStripMenuItemRetrieveAllFiles.Name = "toolStripMenuItemRetrieveAllFiles";
            this.toolStripMenuItemRetrieveAllFiles.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.G)));
            this.toolStripMenuItemRetrieveAllFiles.Size = new System.Drawing.Size(232, 22);
            this.toolStripMenuItemRetrieveAllFiles.Text = "Retrieve all files...";
            this.toolStripMenuItemRetrieveAllFiles.Click += new System.EventHandler(this.toolStripMenuItemRetrieve_Click);
            // 
            // toolStripMenuItemRetrieveSelectedFiles
            // 
            this.toolStripMenuItemRetrieveSelectedFiles.Name = "toolStripMenuItemRetrieveSelectedFiles";
            this.toolStripMenuItemRetrieveSelectedFiles.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F)));
            this.toolStripMenuItemRetrieveSelectedFiles.Size = new System.Drawing.Size(232, 22);
            this.toolStripMenuItemRetrieveSelectedFiles.Text = "Retrieve selected files...";
            this.toolStripMenuItemRetrieveSelectedFiles.Click += new System.EventHandler(this.toolStripMenuItemRetrieveSelectedFiles_Click);
            // 
            // toolStripMenuItemSaveChanges
            // 
            this.toolStripMenuItemSaveChanges.Name = "toolStripMenuItemSaveChanges";
            this.toolStripMenuItemSaveChanges.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
            this.toolStripMenuItemSaveChanges.Size = new System.Drawing.Size(232, 22);
            this.toolStripMenuItemSaveChanges.Text = "Save current changes...";
            this.toolStripMenuItemSaveChanges.Click += new System.EventHandler(this.toolStripMenuItemCommit_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(229, 6);
            // 
            // toolStripMenuItemCommitCancel
            // 
            this.toolStripMenuItemCommitCancel.Enabled = false;
            this.toolStripMenuItemCommitCancel.Name = "toolStripMenuItemCommitCancel";
            this.toolStripMenuItemCommitCancel.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.X)));
            this.toolStripMenuItemCommitCancel.Size = new System.Drawing.Size(232, 22);
            this.toolStripMenuItemCommitCancel.Text = "Cancel saving changes";
            this.toolStripMenuItemCommitCancel.Click += new System.EventHandler(this.toolStripMenuItemCommitCancel_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(229, 6);
            // 
            // toolStripMenuItemSyncRevision
            // 
            this.toolStripMenuItemSyncRevision.Name = "toolStripMenuItemSyncRevision";
            this.toolStripMenuItemSyncRevision.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.R)));
            this.toolStripMenuItemSyncRevision.Size = new System.Drawing.Size(232, 22);
            this.toolStripMenuItemSyncRevision.Text = "Sync to revision...";
            this.toolStripMenuItemSyncRevision.Click += new System.EventHandler(this.toolStripMenuItemSyncPrevious_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(229, 6);
            // 
            // toolStripMenuItemManageStorage
            // 
            this.toolStripMenuItemManageStorage.CheckOnClick = true;
            this.toolStripMenuItemManageStorage.Name = "toolStripMenuItemManageStorage";
            this.toolStripMenuItemManageStorage.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.M)));
            this.toolStripMenuItemManageStorage.Size = new System.Drawing.Size(232, 22);
            this.toolStripMenuItemManageStorage.Text = "Show storage";
            this.toolStripMenuItemManageStorage.Click += new System.EventHandler(this.toolStripMenuItemManageStorage_Click);
            // 
            // toolStripMenuItemAddStorage
            // 
            this.toolStripMenuItemAddStorage.Name = "toolStripMenuItemAddStorage";
            this.toolStripMenuItemAddStorage.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.S)));
            this.toolStripMenuItemAddStorage.Size = new System.Drawing.Size(232, 22);
            this.toolStripMenuItemAddStorage.Text = "Add storage...";
            this.toolStripMenuItemAddStorage.Click += new System.EventHandler(this.toolStripMenuItemAddStorage_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(229, 6);
            // 
            // toolStripMenuItemOptions
            // 
            this.toolStripMenuItemOptions.Name = "toolStripMenuItemOptions";
            this.toolStripMenuItemOptions.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.O)));
            this.toolStripMenuItemOptions.Size = new System.Drawing.Size(232, 22);
            this.toolStripMenuItemOptions.Text = "Options";
            this.toolStripMenuItemOptions.Click += new System.EventHandler(this.toolStripMenuItemOptions_Click);
            // 
            // toolStripMenuItemHelp
            // 
            this.toolStripMenuItemHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.nordelinWebsiteToolStripMenuItem,
            this.aboutNordelinToolStripMenuItem});
            this.toolStripMenuItemHelp.Name = "toolStripMenuItemHelp";
            this.toolStripMenuItemHelp.Size = new System.Drawing.Size(43, 20);
            this.toolStripMenuItemHelp.Text = "Help";
            // 
            // nordelinWebsiteToolStripMenuItem
            // 
            this.nordelinWebsiteToolStripMenuItem.Name = "nordelinWebsiteToolStripMenuItem";
            this.nordelinWebsiteToolStripMenuItem.Size = new System.Drawing.Size(157, 22);
            this.nordelinWebsiteToolStripMenuItem.Text = "Nordelin website";
            this.nordelinWebsiteToolStripMenuItem.Click += new System.EventHandler(this.toolStripMenuItemWebsite_Click);
            // 
            // aboutNordelinToolStripMenuItem
            // 
            this.aboutNordelinToolStripMenuItem.Name = "aboutNordelinToolStripMenuItem";
            this.aboutNordelinToolStripMenuItem.Size = new System.Drawing.Size(157, 22);
            this.aboutNordelinToolStripMenuItem.Text = "About Nordelin";
            this.aboutNordelinToolStripMenuItem.Click += new System.EventHandler(this.aboutHeliumToolStripMenuItem_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.Multiselect = true;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabelInfo,
            this.toolStripStatusLabelOutOfSync,
            this.toolStripStatusLabelBusy});
            this.statusStrip1.Location = new System.Drawing.Point(0, 464);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.ManagerRenderMode;
            this.statusStrip1.ShowItemToolTips = true;
            this.statusStrip1.Size = new System.Drawing.Size(627, 22);
            this.statusStrip1.TabIndex = 4;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabelInfo
            // 
            this.toolStripStatusLabelInfo.Name = "toolStripStatusLabelInfo";
            this.toolStripStatusLabelInfo.Size = new System.Drawing.Size(612, 17);
            this.toolStripStatusLabelInfo.Spring = true;
            this.toolStripStatusLabelInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripStatusLabelOutOfSync
            // 
            this.toolStripStatusLabelOutOfSync.AutoToolTip = true;
            this.toolStripStatusLabelOutOfSync.Image = ((System.Drawing.Image)(resources.GetObject("toolStripStatusLabelOutOfSync.Image")));
            this.toolStripStatusLabelOutOfSync.Name = "toolStripStatusLabelOutOfSync";
            this.toolStripStatusLabelOutOfSync.Size = new System.Drawing.Size(16, 17);
            this.toolStripStatusLabelOutOfSync.ToolTipText = "You are not looking at the most recent files.  Click to see history.";
            this.toolStripStatusLabelOutOfSync.Visible = false;
            // 
            // toolStripStatusLabelBusy
            // 
            this.toolStripStatusLabelBusy.Image = ((System.Drawing.Image)(resources.GetObject("toolStripStatusLabelBusy.Image")));
            this.toolStripStatusLabelBusy.Name = "toolStripStatusLabelBusy";
            this.toolStripStatusLabelBusy.Size = new System.Drawing.Size(16, 17);
            this.toolStripStatusLabelBusy.Visible = false;
            // 
            // timerLastSaved
            // 
            this.timerLastSaved.Enabled = true;
            this.timerLastSaved.Interval = 30000;
            this.timerLastSaved.Tick += new System.EventHandler(this.timerLastSaved_Tick);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 24);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.userControlCloudView1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.listViewStorage);
            this.splitContainer1.Size = new System.Drawing.Size(627, 440);
            this.splitContainer1.SplitterDistance = 318;
            this.splitContainer1.TabIndex = 5;
            // 
            // userControlCloudView1
            // 
            this.userControlCloudView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.userControlCloudView1.Location = new System.Drawing.Point(0, 0);
            this.userControlCloudView1.Name = "userControlCloudView1";
            this.userControlCloudView1.Size = new System.Drawing.Size(627, 318);
            this.userControlCloudView1.TabIndex = 0;
            // 
            // listViewStorage
            // 
            this.listViewStorage.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.listViewStorage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewStorage.FullRowSelect = true;
            this.listViewStorage.Location = new System.Drawing.Point(0, 0);
            this.listViewStorage.Name = "listViewStorage";
            this.listViewStorage.Size = new System.Drawing.Size(627, 118);
            this.listViewStorage.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.listViewStorage.TabIndex = 0;
            this.listViewStorage.UseCompatibleStateImageBehavior = false;
            this.listViewStorage.View = System.Windows.Forms.View.Details;
            this.listViewStorage.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listViewStorage_ColumnClick);
            this.listViewStorage.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listViewStorage_MouseDown);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Type";
            this.columnHeader1.Width = 90;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Tier";
            this.columnHeader2.Width = 31;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Description";
            this.columnHeader3.Width = 25;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deleteToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(108, 26);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.deleteToolStripMenuItem.Text = "Delete";
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // CloudViewDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(627, 486);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "CloudViewDialog";
            this.Text = "Nordelin";
            this.Load += new System.EventHandler(this.CloudViewDialog_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CloudViewDialog_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Nordelin.Controls.UserControlCloudView userControlCloudView1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemFile;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemHelp;
        private System.Windows.Forms.ToolStripMenuItem nordelinWebsiteToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutNordelinToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemVolume;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRetrieveAllFiles;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemSaveChanges;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemSyncRevision;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemManageStorage;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemCommitCancel;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelInfo;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelOutOfSync;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabelBusy;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemAddFiles;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemExit;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemOptions;
        private System.Windows.Forms.Timer timerLastSaved;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRetrieveSelectedFiles;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ListView listViewStorage;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemAddStorage;
    }
}
