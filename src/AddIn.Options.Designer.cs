namespace SolraTor
{
    partial class Options
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            System.Windows.Forms.ColumnHeader columnHeader1;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Options));
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this._updateOMPassButton = new System.Windows.Forms.Button();
            this._deleteOMButton = new System.Windows.Forms.Button();
            this._addOMButton = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this._emailWarnCheck = new System.Windows.Forms.CheckBox();
            this._footer = new System.Windows.Forms.CheckBox();
            this._authenticateSenderCheck = new System.Windows.Forms.CheckBox();
            this.lstAccounts = new System.Windows.Forms.ListView();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this._chkAutoInvite = new System.Windows.Forms.CheckBox();
            this._chkPersMsg = new System.Windows.Forms.CheckBox();
            this.txtPersMsg = new System.Windows.Forms.TextBox();
            this.grpInvite = new System.Windows.Forms.GroupBox();
            this.btnAbout = new System.Windows.Forms.Button();
            columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.groupBox1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.grpInvite.SuspendLayout();
            this.SuspendLayout();
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "";
            columnHeader1.Width = 18;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.buttonOK.Location = new System.Drawing.Point(317, 488);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 5;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(398, 488);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 6;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this._updateOMPassButton);
            this.groupBox1.Location = new System.Drawing.Point(730, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(615, 162);
            this.groupBox1.TabIndex = 12;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Set Sydetec Password";
            this.groupBox1.Visible = false;
            // 
            // _updateOMPassButton
            // 
            this._updateOMPassButton.Location = new System.Drawing.Point(495, 77);
            this._updateOMPassButton.Name = "_updateOMPassButton";
            this._updateOMPassButton.Size = new System.Drawing.Size(113, 23);
            this._updateOMPassButton.TabIndex = 14;
            this._updateOMPassButton.Text = "Update OM Password";
            this._updateOMPassButton.UseVisualStyleBackColor = true;
            this._updateOMPassButton.Click += new System.EventHandler(this._updateOMPassButton_Click);
            // 
            // _deleteOMButton
            // 
            this._deleteOMButton.Location = new System.Drawing.Point(131, 180);
            this._deleteOMButton.Name = "_deleteOMButton";
            this._deleteOMButton.Size = new System.Drawing.Size(113, 23);
            this._deleteOMButton.TabIndex = 2;
            this._deleteOMButton.Text = "Delete Account";
            this._deleteOMButton.UseVisualStyleBackColor = true;
            this._deleteOMButton.Click += new System.EventHandler(this._deleteOMButton_Click);
            // 
            // _addOMButton
            // 
            this._addOMButton.Location = new System.Drawing.Point(12, 180);
            this._addOMButton.Name = "_addOMButton";
            this._addOMButton.Size = new System.Drawing.Size(113, 23);
            this._addOMButton.TabIndex = 1;
            this._addOMButton.Text = "Add Account";
            this._addOMButton.UseVisualStyleBackColor = true;
            this._addOMButton.Click += new System.EventHandler(this._addOMButton_Click);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this._emailWarnCheck);
            this.groupBox3.Controls.Add(this._footer);
            this.groupBox3.Controls.Add(this._authenticateSenderCheck);
            this.groupBox3.Location = new System.Drawing.Point(12, 209);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(461, 92);
            this.groupBox3.TabIndex = 3;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Settings";
            // 
            // _emailWarnCheck
            // 
            this._emailWarnCheck.AutoSize = true;
            this._emailWarnCheck.Location = new System.Drawing.Point(6, 65);
            this._emailWarnCheck.Name = "_emailWarnCheck";
            this._emailWarnCheck.Size = new System.Drawing.Size(224, 17);
            this._emailWarnCheck.TabIndex = 2;
            this._emailWarnCheck.Text = "Warn me before opening Untrusted emails";
            this._emailWarnCheck.UseVisualStyleBackColor = true;
            // 
            // _footer
            // 
            this._footer.AutoSize = true;
            this._footer.Location = new System.Drawing.Point(6, 19);
            this._footer.Name = "_footer";
            this._footer.Size = new System.Drawing.Size(92, 17);
            this._footer.TabIndex = 0;
            this._footer.Text = "Enable Footer";
            this._footer.UseVisualStyleBackColor = true;
            // 
            // _authenticateSenderCheck
            // 
            this._authenticateSenderCheck.AutoSize = true;
            this._authenticateSenderCheck.Checked = true;
            this._authenticateSenderCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this._authenticateSenderCheck.Location = new System.Drawing.Point(6, 42);
            this._authenticateSenderCheck.Name = "_authenticateSenderCheck";
            this._authenticateSenderCheck.Size = new System.Drawing.Size(123, 17);
            this._authenticateSenderCheck.TabIndex = 1;
            this._authenticateSenderCheck.Text = "Authenticate Sender";
            this._authenticateSenderCheck.UseVisualStyleBackColor = true;
            this._authenticateSenderCheck.CheckedChanged += new System.EventHandler(this._authenticateSenderCheck_CheckedChanged);
            // 
            // lstAccounts
            // 
            this.lstAccounts.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.lstAccounts.FullRowSelect = true;
            this.lstAccounts.HideSelection = false;
            this.lstAccounts.Location = new System.Drawing.Point(12, 15);
            this.lstAccounts.MultiSelect = false;
            this.lstAccounts.Name = "lstAccounts";
            this.lstAccounts.Size = new System.Drawing.Size(461, 159);
            this.lstAccounts.TabIndex = 0;
            this.lstAccounts.UseCompatibleStateImageBehavior = false;
            this.lstAccounts.View = System.Windows.Forms.View.Details;
            this.lstAccounts.SelectedIndexChanged += new System.EventHandler(this.lstAccounts_SelectedIndexChanged);
            this.lstAccounts.DoubleClick += new System.EventHandler(this._addOMButton_Click);
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Account";
            this.columnHeader2.Width = 249;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Sydetec Active";
            this.columnHeader3.Width = 98;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Sydetec Proxy";
            this.columnHeader4.Width = 91;
            // 
            // _chkAutoInvite
            // 
            this._chkAutoInvite.AutoSize = true;
            this._chkAutoInvite.Location = new System.Drawing.Point(6, 19);
            this._chkAutoInvite.Name = "_chkAutoInvite";
            this._chkAutoInvite.Size = new System.Drawing.Size(302, 17);
            this._chkAutoInvite.TabIndex = 0;
            this._chkAutoInvite.Text = "Automatically send invites when the invite button is clicked";
            this._chkAutoInvite.UseVisualStyleBackColor = true;
            this._chkAutoInvite.CheckedChanged += new System.EventHandler(this._chkAutoInvite_CheckedChanged);
            // 
            // _chkPersMsg
            // 
            this._chkPersMsg.AutoSize = true;
            this._chkPersMsg.Location = new System.Drawing.Point(6, 42);
            this._chkPersMsg.Name = "_chkPersMsg";
            this._chkPersMsg.Size = new System.Drawing.Size(198, 17);
            this._chkPersMsg.TabIndex = 1;
            this._chkPersMsg.Text = "Use the following personal message:";
            this._chkPersMsg.UseVisualStyleBackColor = true;
            this._chkPersMsg.CheckedChanged += new System.EventHandler(this._chkPersMsg_CheckedChanged);
            // 
            // txtPersMsg
            // 
            this.txtPersMsg.Enabled = false;
            this.txtPersMsg.Location = new System.Drawing.Point(6, 65);
            this.txtPersMsg.Multiline = true;
            this.txtPersMsg.Name = "txtPersMsg";
            this.txtPersMsg.Size = new System.Drawing.Size(449, 84);
            this.txtPersMsg.TabIndex = 2;
            this.txtPersMsg.TextChanged += new System.EventHandler(this.txtPersMsg_TextChanged);
            // 
            // grpInvite
            // 
            this.grpInvite.Controls.Add(this._chkAutoInvite);
            this.grpInvite.Controls.Add(this.txtPersMsg);
            this.grpInvite.Controls.Add(this._chkPersMsg);
            this.grpInvite.Location = new System.Drawing.Point(12, 307);
            this.grpInvite.Name = "grpInvite";
            this.grpInvite.Size = new System.Drawing.Size(461, 155);
            this.grpInvite.TabIndex = 4;
            this.grpInvite.TabStop = false;
            this.grpInvite.Text = "Invite Settings";
            // 
            // btnAbout
            // 
            this.btnAbout.Location = new System.Drawing.Point(12, 488);
            this.btnAbout.Name = "btnAbout";
            this.btnAbout.Size = new System.Drawing.Size(113, 23);
            this.btnAbout.TabIndex = 13;
            this.btnAbout.Text = "About Sydetec...";
            this.btnAbout.UseVisualStyleBackColor = true;
            this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
            // 
            // Options
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(485, 523);
            this.Controls.Add(this.btnAbout);
            this.Controls.Add(this.grpInvite);
            this.Controls.Add(this.lstAccounts);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this._deleteOMButton);
            this.Controls.Add(this._addOMButton);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Options";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Sydetec Options";
            this.Load += new System.EventHandler(this.Options_Load);
            this.Shown += new System.EventHandler(this.Options_Shown);
            this.groupBox1.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.grpInvite.ResumeLayout(false);
            this.grpInvite.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button _deleteOMButton;
        private System.Windows.Forms.Button _addOMButton;
        private System.Windows.Forms.Button _updateOMPassButton;
        private System.Windows.Forms.CheckBox _authenticateSenderCheck;
        private System.Windows.Forms.CheckBox _footer;
        private System.Windows.Forms.ListView lstAccounts;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.CheckBox _emailWarnCheck;
        private System.Windows.Forms.CheckBox _chkAutoInvite;
        private System.Windows.Forms.CheckBox _chkPersMsg;
        private System.Windows.Forms.TextBox txtPersMsg;
        private System.Windows.Forms.GroupBox grpInvite;
        private System.Windows.Forms.Button btnAbout;
    }
}
