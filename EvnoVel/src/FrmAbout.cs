using System;
using System.Windows.Forms;

namespace EvnoVel.Controls
{
    /// <summary>
    /// The about form: the add-in's version, the vendor's web page and the support mail.
    /// </summary>
    public class FrmAbout : System.Windows.Forms.Form
    {
        private static Logger _logger = new Logger(typeof(FrmAbout));

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.LinkLabel linkLabelOnLine;
        private System.Windows.Forms.LinkLabel linkLabelSupport;
        private System.Windows.Forms.Button cmdOK;

        public FrmAbout()
        {
            InitializeComponent();

            labelVersion.Text = "Version " + WELLERIOManager.GetVersion();
            linkLabelOnLine.Text = Constant.NorroroOnLine;
        }

        private void linkLabelOnLine_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // The page opens in the add-in's own browser, as the menu pages do.
                IEbrowser browser = new IEbrowser(Constant.NorroroOnLine);
                browser.SetBrowserWindowStyle(true);
                browser.Show();
            }
            catch (Exception exc)
            {
                _logger.ExtendLog("linkLabelOnLine_LinkClicked Exception.");
                _logger.ExceptionLog(exc);
            }
        }

        private void linkLabelSupport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                OutlookHelper.CreateSupportOnLineMail();
            }
            catch (Exception exc)
            {
                _logger.ExtendLog("linkLabelSupport_LinkClicked Exception.");
                _logger.ExceptionLog(exc);
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelVersion = new System.Windows.Forms.Label();
            this.linkLabelOnLine = new System.Windows.Forms.LinkLabel();
            this.linkLabelSupport = new System.Windows.Forms.LinkLabel();
            this.cmdOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelTitle
            // 
            this.labelTitle.BackColor = System.Drawing.Color.FromArgb(102, 153, 204);
            this.labelTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.labelTitle.Location = new System.Drawing.Point(0, 0);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(284, 32);
            this.labelTitle.TabIndex = 0;
            this.labelTitle.Text = "   About";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.Location = new System.Drawing.Point(13, 45);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.TabIndex = 1;
            // 
            // linkLabelOnLine
            // 
            this.linkLabelOnLine.AutoSize = true;
            this.linkLabelOnLine.Location = new System.Drawing.Point(13, 70);
            this.linkLabelOnLine.Name = "linkLabelOnLine";
            this.linkLabelOnLine.TabIndex = 2;
            this.linkLabelOnLine.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelOnLine_LinkClicked);
            // 
            // linkLabelSupport
            // 
            this.linkLabelSupport.AutoSize = true;
            this.linkLabelSupport.Location = new System.Drawing.Point(13, 95);
            this.linkLabelSupport.Name = "linkLabelSupport";
            this.linkLabelSupport.TabIndex = 3;
            this.linkLabelSupport.Text = "E-mail support";
            this.linkLabelSupport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelSupport_LinkClicked);
            // 
            // cmdOK
            // 
            this.cmdOK.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.cmdOK.Location = new System.Drawing.Point(104, 125);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(76, 25);
            this.cmdOK.TabIndex = 4;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            // 
            // FrmAbout
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(233, 241, 252);
            this.CancelButton = this.cmdOK;
            this.ClientSize = new System.Drawing.Size(284, 162);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.linkLabelSupport);
            this.Controls.Add(this.linkLabelOnLine);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.labelTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmAbout";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "About";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
