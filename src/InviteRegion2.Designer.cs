namespace SolraTor {
    partial class InviteRegion2 : Microsoft.Office.Tools.Outlook.FormRegionBase {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.lblInvites = new System.Windows.Forms.Label();
            this.grpInvite = new System.Windows.Forms.GroupBox();
            this.chkAutoSend = new System.Windows.Forms.CheckBox();
            this.chkDefPersMsg = new System.Windows.Forms.CheckBox();
            this.grpInvite.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblInvites
            // 
            this.lblInvites.AutoSize = true;
            this.lblInvites.Location = new System.Drawing.Point(6, 72);
            this.lblInvites.Name = "lblInvites";
            this.lblInvites.Size = new System.Drawing.Size(0, 13);
            this.lblInvites.TabIndex = 2;
            // 
            // grpInvite
            // 
            this.grpInvite.Controls.Add(this.lblInvites);
            this.grpInvite.Controls.Add(this.chkAutoSend);
            this.grpInvite.Controls.Add(this.chkDefPersMsg);
            this.grpInvite.Location = new System.Drawing.Point(3, 3);
            this.grpInvite.Name = "grpInvite";
            this.grpInvite.Size = new System.Drawing.Size(549, 107);
            this.grpInvite.TabIndex = 11;
            this.grpInvite.TabStop = false;
            this.grpInvite.Text = "Invite Options";
            // 
            // chkAutoSend
            // 
            this.chkAutoSend.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkAutoSend.Location = new System.Drawing.Point(6, 42);
            this.chkAutoSend.Name = "chkAutoSend";
            this.chkAutoSend.Size = new System.Drawing.Size(415, 27);
            this.chkAutoSend.TabIndex = 1;
            this.chkAutoSend.Text = "Automatically send invites with this message";
            this.chkAutoSend.UseVisualStyleBackColor = true;
            // 
            // chkDefPersMsg
            // 
            this.chkDefPersMsg.AutoSize = true;
            this.chkDefPersMsg.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkDefPersMsg.Location = new System.Drawing.Point(6, 19);
            this.chkDefPersMsg.Name = "chkDefPersMsg";
            this.chkDefPersMsg.Size = new System.Drawing.Size(211, 17);
            this.chkDefPersMsg.TabIndex = 0;
            this.chkDefPersMsg.Text = "Make this my default personal message";
            this.chkDefPersMsg.UseVisualStyleBackColor = true;
            // 
            // InviteRegion2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.grpInvite);
            this.Name = "InviteRegion2";
            this.Size = new System.Drawing.Size(563, 125);
            this.FormRegionShowing += new System.EventHandler(this.InviteRegion2_FormRegionShowing);
            this.FormRegionClosed += new System.EventHandler(this.InviteRegion2_FormRegionClosed);
            this.grpInvite.ResumeLayout(false);
            this.grpInvite.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        #region Form Region Designer generated code

        private static void InitializeManifest(Microsoft.Office.Tools.Outlook.FormRegionManifest manifest, Microsoft.Office.Tools.Outlook.Factory factory) {
            manifest.FormRegionName = "Invite";
            manifest.FormRegionType = Microsoft.Office.Tools.Outlook.FormRegionType.Adjoining;
            manifest.ShowInspectorRead = false;
            manifest.ShowReadingPane = false;
        }

        #endregion

        private System.Windows.Forms.Label lblInvites;
        private System.Windows.Forms.GroupBox grpInvite;
        private System.Windows.Forms.CheckBox chkAutoSend;
        private System.Windows.Forms.CheckBox chkDefPersMsg;


    }
}
