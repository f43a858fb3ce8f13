using System;
using System.Windows.Forms;

namespace EvnoVel.Controls
{
    /// <summary>
    /// The confirmation shown after a mail was sent and logged as a contact note.
    /// </summary>
    public class FrmConfirm : System.Windows.Forms.Form
    {
        private static Logger _logger = new Logger(typeof(FrmConfirm));

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelMessage;
        private System.Windows.Forms.CheckBox checkBoxDontShow;
        private System.Windows.Forms.Button cmdOK;

        public FrmConfirm()
        {
            InitializeComponent();
        }

        private void cmdOK_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Once cleared, Complete2 no longer opens this form; Options can set it again.
                if (checkBoxDontShow.Checked)
                {
                    WELLERIOManager.ConfigInfo.SetAttribute("ShowSendToNorroroConfirmation", Constant.IsDisable);
                    WELLERIOManager.SaveRegister(false, true);
                }
            }
            catch (Exception exc)
            {
                _logger.ExtendLog("cmdOK_Click Exception.");
                _logger.ExceptionLog(exc);
            }
            this.Dispose();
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
            this.labelMessage = new System.Windows.Forms.Label();
            this.checkBoxDontShow = new System.Windows.Forms.CheckBox();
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
            this.labelTitle.Text = "   Confirmation";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelMessage
            // 
            this.labelMessage.Location = new System.Drawing.Point(13, 45);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(258, 30);
            this.labelMessage.TabIndex = 1;
            this.labelMessage.Text = "The e-mail has been sent and logged as a contact note.";
            // 
            // checkBoxDontShow
            // 
            this.checkBoxDontShow.AutoSize = true;
            this.checkBoxDontShow.Location = new System.Drawing.Point(16, 82);
            this.checkBoxDontShow.Name = "checkBoxDontShow";
            this.checkBoxDontShow.TabIndex = 2;
            this.checkBoxDontShow.Text = "Don't show this message again";
            this.checkBoxDontShow.UseVisualStyleBackColor = true;
            // 
            // cmdOK
            // 
            this.cmdOK.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.cmdOK.Location = new System.Drawing.Point(104, 112);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(76, 25);
            this.cmdOK.TabIndex = 3;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
            // 
            // FrmConfirm
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(233, 241, 252);
            this.CancelButton = this.cmdOK;
            this.ClientSize = new System.Drawing.Size(284, 150);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.checkBoxDontShow);
            this.Controls.Add(this.labelMessage);
            this.Controls.Add(this.labelTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmConfirm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Confirmation";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
