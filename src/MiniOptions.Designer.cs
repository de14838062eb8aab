namespace SolraTor
{
    partial class MiniOptions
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MiniOptions));
            this.cmbEmails = new System.Windows.Forms.ComboBox();
            this.btnSend = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblInstructions = new System.Windows.Forms.Label();
            this.lnkForgot = new System.Windows.Forms.LinkLabel();
            this.txtPass = new System.Windows.Forms.TextBox();
            this.lblWait = new System.Windows.Forms.Label();
            this.webWorker = new System.ComponentModel.BackgroundWorker();
            this.webTimer = new System.ComponentModel.BackgroundWorker();
            this.useProxy = new System.Windows.Forms.CheckBox();
            this.toolTipProxy = new System.Windows.Forms.ToolTip(this.components);
            this.lnkCreate = new System.Windows.Forms.LinkLabel();
            this.txtPassConf = new System.Windows.Forms.TextBox();
            this.lblPass = new System.Windows.Forms.Label();
            this.lblPassConf = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // cmbEmails
            // 
            this.cmbEmails.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbEmails.FormattingEnabled = true;
            this.cmbEmails.Location = new System.Drawing.Point(12, 90);
            this.cmbEmails.Name = "cmbEmails";
            this.cmbEmails.Size = new System.Drawing.Size(263, 21);
            this.cmbEmails.TabIndex = 0;
            // 
            // btnSend
            // 
            this.btnSend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSend.Location = new System.Drawing.Point(601, 175);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(75, 23);
            this.btnSend.TabIndex = 4;
            this.btnSend.Text = "OK";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(682, 175);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblInstructions
            // 
            this.lblInstructions.Location = new System.Drawing.Point(12, 32);
            this.lblInstructions.Name = "lblInstructions";
            this.lblInstructions.Size = new System.Drawing.Size(736, 32);
            this.lblInstructions.TabIndex = 5;
            this.lblInstructions.Text = resources.GetString("lblInstructions.Text");
            // 
            // lnkForgot
            // 
            this.lnkForgot.AutoSize = true;
            this.lnkForgot.Location = new System.Drawing.Point(577, 93);
            this.lnkForgot.Name = "lnkForgot";
            this.lnkForgot.Size = new System.Drawing.Size(113, 13);
            this.lnkForgot.TabIndex = 6;
            this.lnkForgot.TabStop = true;
            this.lnkForgot.Text = "I forgot my password...";
            this.lnkForgot.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkForgot_LinkClicked);
            // 
            // txtPass
            // 
            this.txtPass.Location = new System.Drawing.Point(281, 90);
            this.txtPass.Name = "txtPass";
            this.txtPass.PasswordChar = '*';
            this.txtPass.Size = new System.Drawing.Size(290, 20);
            this.txtPass.TabIndex = 1;
            // 
            // lblWait
            // 
            this.lblWait.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.lblWait.AutoSize = true;
            this.lblWait.Location = new System.Drawing.Point(500, 180);
            this.lblWait.Name = "lblWait";
            this.lblWait.Size = new System.Drawing.Size(61, 13);
            this.lblWait.TabIndex = 8;
            this.lblWait.Text = "Please wait";
            this.lblWait.Visible = false;
            // 
            // webWorker
            // 
            this.webWorker.WorkerReportsProgress = true;
            this.webWorker.WorkerSupportsCancellation = true;
            // 
            // webTimer
            // 
            this.webTimer.WorkerReportsProgress = true;
            this.webTimer.WorkerSupportsCancellation = true;
            // 
            // useProxy
            // 
            this.useProxy.AutoSize = true;
            this.useProxy.Location = new System.Drawing.Point(281, 117);
            this.useProxy.Name = "useProxy";
            this.useProxy.Size = new System.Drawing.Size(99, 17);
            this.useProxy.TabIndex = 2;
            this.useProxy.Text = "Use Proxy Filter";
            this.toolTipProxy.SetToolTip(this.useProxy, "Check here if you are using a Sydetec Enterprise Solution, such as Sydetec on AWS or Sydetec for VMWare.");
            this.useProxy.UseVisualStyleBackColor = true;
            this.useProxy.CheckedChanged += new System.EventHandler(this.useProxy_CheckedChanged);
            // 
            // toolTipProxy
            // 
            this.toolTipProxy.IsBalloon = true;
            this.toolTipProxy.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.toolTipProxy.ToolTipTitle = "Sydetec Enterprise";
            // 
            // lnkCreate
            // 
            this.lnkCreate.AutoSize = true;
            this.lnkCreate.Location = new System.Drawing.Point(577, 118);
            this.lnkCreate.Name = "lnkCreate";
            this.lnkCreate.Size = new System.Drawing.Size(171, 13);
            this.lnkCreate.TabIndex = 7;
            this.lnkCreate.TabStop = true;
            this.lnkCreate.Text = "I don't have a Sydetec account...";
            this.lnkCreate.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkCreate_LinkClicked);
            // 
            // txtPassConf
            // 
            this.txtPassConf.Location = new System.Drawing.Point(281, 140);
            this.txtPassConf.Name = "txtPassConf";
            this.txtPassConf.PasswordChar = '*';
            this.txtPassConf.Size = new System.Drawing.Size(290, 20);
            this.txtPassConf.TabIndex = 3;
            // 
            // lblPass
            // 
            this.lblPass.AutoSize = true;
            this.lblPass.Location = new System.Drawing.Point(281, 71);
            this.lblPass.Name = "lblPass";
            this.lblPass.Size = new System.Drawing.Size(56, 13);
            this.lblPass.TabIndex = 12;
            this.lblPass.Text = "Password:";
            // 
            // lblPassConf
            // 
            this.lblPassConf.AutoSize = true;
            this.lblPassConf.Location = new System.Drawing.Point(281, 118);
            this.lblPassConf.Name = "lblPassConf";
            this.lblPassConf.Size = new System.Drawing.Size(94, 13);
            this.lblPassConf.TabIndex = 13;
            this.lblPassConf.Text = "Confirm Password:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 71);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 13);
            this.label1.TabIndex = 14;
            this.label1.Text = "Email:";
            // 
            // MiniOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(769, 210);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblPassConf);
            this.Controls.Add(this.lblPass);
            this.Controls.Add(this.txtPassConf);
            this.Controls.Add(this.lnkCreate);
            this.Controls.Add(this.useProxy);
            this.Controls.Add(this.lblWait);
            this.Controls.Add(this.txtPass);
            this.Controls.Add(this.lnkForgot);
            this.Controls.Add(this.lblInstructions);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.cmbEmails);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MiniOptions";
            this.Text = "Sydetec Setup";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MiniOptions_FormClosing);
            this.Load += new System.EventHandler(this.MiniOptions_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ComboBox cmbEmails;
        private System.Windows.Forms.Button btnSend;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblInstructions;
        private System.Windows.Forms.LinkLabel lnkForgot;
        private System.Windows.Forms.TextBox txtPass;
        private System.Windows.Forms.Label lblWait;
        private System.ComponentModel.BackgroundWorker webWorker;
        private System.ComponentModel.BackgroundWorker webTimer;
        private System.Windows.Forms.CheckBox useProxy;
        private System.Windows.Forms.ToolTip toolTipProxy;
        private System.Windows.Forms.LinkLabel lnkCreate;
        private System.Windows.Forms.TextBox txtPassConf;
        private System.Windows.Forms.Label lblPass;
        private System.Windows.Forms.Label lblPassConf;
        private System.Windows.Forms.Label label1;
    }
}
