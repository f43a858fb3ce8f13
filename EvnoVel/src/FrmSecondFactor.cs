/*
 * Collects a one-time password token and checks it, together with the address, user name and
 * password passed to the constructor, through WELLERIOManager.CheckloginSecondFactor. The
 * constructor stores the credentials and builds the controls, then sizes the form for the
 * emailed-password warning, so InitializeComponent must run before OnetimePasswordEmailedWarning.
 * The OK handler keeps the dialog open for a blank token, a repeated second-factor status or an
 * emailed-password status, and callers read IsSecondFactorAuthorized once it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvnoVel
{
    /// <summary>
    /// The form used for second factor authentication login.
    /// </summary>
    public class FrmSecondFactor : System.Windows.Forms.Form
    {
        private static Logger _logger = new Logger(typeof(FrmSecondFactor));
        private string _address;
        private string _userName;
        private string _password;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelOtp;
        private System.Windows.Forms.TextBox textBoxOtpToken;
        private System.Windows.Forms.Button cmdOK;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.CheckBox checkBoxUnmaskOtp;
        private System.Windows.Forms.TextBox textBoxOTPEmailWarning;


        public FrmSecondFactor(string address, string userName, string password, bool otpEmailed)
        {
            _address = address;
            _userName = userName;
            _password = password;
            IsSecondFactorAuthorized = false;

            InitializeComponent();

            OnetimePasswordEmailedWarning(otpEmailed);
        }

        /// <summary>
        /// Only an Ok status sets this to true. The dialog can also close with DialogResult.OK for
        /// other statuses, so this flag, not the dialog result, tells whether the token was
        /// accepted.
        /// </summary>
        public bool IsSecondFactorAuthorized
        {
            get;
            private set;
        }


        private void cmdOK_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (textBoxOtpToken.Text == string.Empty)
                {
                    textBoxOtpToken.Focus();
                    Utils.ShowMessage(MessageResource.OtpTokenIsBlank, IconType.Icon_Error);
                    return;
                }

                // Each click resends the stored user name and password with the typed token, so a
                // retry needs no other state.
                LoginInfo.LoginStatus status = WELLERIOManager.CheckloginSecondFactor(_address, _userName, _password, textBoxOtpToken.Text);
                if (status == LoginInfo.LoginStatus.Ok)
                {
                    IsSecondFactorAuthorized = true;
                }
                else if (status == LoginInfo.LoginStatus.SecondFactorAuthentication)
                {
                    textBoxOtpToken.Focus();
                    return;
                }
                else if (status == LoginInfo.LoginStatus.OnetimePasswordWasEmailed)
                {
                    OnetimePasswordEmailedWarning(true);
                    return;
                }

                // Reached for Ok and for any status not handled above. In the second case the
                // dialog closes with IsSecondFactorAuthorized still false.
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception exc)
            {
                // The exception is only logged and DialogResult is not set, so the dialog stays
                // open for another try.
                _logger.ExtendLog("cmdOK_Click Exception.");
                _logger.ExceptionLog(exc);
            }
        }

        private void checkBoxUnmaskOtp_CheckedChanged(object sender, System.EventArgs e)
        {
            // A PasswordChar of '\0' shows the token plainly, and '*' masks each character again.
            textBoxOtpToken.PasswordChar = checkBoxUnmaskOtp.Checked ? '\0' : '*';
            textBoxOtpToken.Focus();
        }

        /// <summary>
        /// With the warning shown the form is 82 pixels taller (275 against 193) and both buttons
        /// sit 82 pixels lower (202 against 120), which leaves room for the 78-pixel-high warning
        /// box placed at y=118.
        /// </summary>
        private void OnetimePasswordEmailedWarning(bool show)
        {
            // Resize the form based on whether we're presenting a one time password emailed warning
            if (show)
            {
                this.Size = new Size(300, 275);
                cmdOK.Location = new Point(60, 202);
                cmdCancel.Location = new Point(152, 202);
            }
            else
            {
                this.Size = new Size(300, 193);
                cmdOK.Location = new Point(60, 120);
                cmdCancel.Location = new Point(152, 120);
            }

            textBoxOTPEmailWarning.Visible = show;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmSecondFactor));
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelOtp = new System.Windows.Forms.Label();
            this.textBoxOtpToken = new System.Windows.Forms.TextBox();
            this.cmdOK = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.checkBoxUnmaskOtp = new System.Windows.Forms.CheckBox();
            this.textBoxOTPEmailWarning = new System.Windows.Forms.TextBox();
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
            this.labelTitle.TabIndex = 11;
            this.labelTitle.Text = "   MS Outlook Extension - OTP Token";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelOtp
            // 
            this.labelOtp.AutoSize = true;
            this.labelOtp.Location = new System.Drawing.Point(13, 45);
            this.labelOtp.Name = "labelOtp";
            this.labelOtp.Size = new System.Drawing.Size(251, 13);
            this.labelOtp.TabIndex = 12;
            this.labelOtp.Text = "Please enter your One-Time Password (OTP) token:";
            // 
            // textBoxOtpToken
            // 
            this.textBoxOtpToken.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.textBoxOtpToken.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxOtpToken.Location = new System.Drawing.Point(16, 64);
            this.textBoxOtpToken.MaxLength = 100;
            this.textBoxOtpToken.Name = "textBoxOtpToken";
            this.textBoxOtpToken.PasswordChar = '*';
            this.textBoxOtpToken.Size = new System.Drawing.Size(248, 26);
            this.textBoxOtpToken.TabIndex = 13;
            // 
            // cmdOK
            // 
            this.cmdOK.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.cmdOK.Location = new System.Drawing.Point(60, 202);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(76, 25);
            this.cmdOK.TabIndex = 14;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Location = new System.Drawing.Point(152, 202);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(76, 25);
            this.cmdCancel.TabIndex = 15;
            this.cmdCancel.Text = "Cancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            // 
            // checkBoxUnmaskOtp
            // 
            this.checkBoxUnmaskOtp.AutoSize = true;
            this.checkBoxUnmaskOtp.Location = new System.Drawing.Point(211, 96);
            this.checkBoxUnmaskOtp.Name = "checkBoxUnmaskOtp";
            this.checkBoxUnmaskOtp.Size = new System.Drawing.Size(53, 17);
            this.checkBoxUnmaskOtp.TabIndex = 16;
            this.checkBoxUnmaskOtp.Text = "Show";
            this.checkBoxUnmaskOtp.UseVisualStyleBackColor = true;
            this.checkBoxUnmaskOtp.CheckedChanged += new System.EventHandler(this.checkBoxUnmaskOtp_CheckedChanged);
            // 
            // textBoxOTPEmailWarning
            // 
            this.textBoxOTPEmailWarning.BackColor = System.Drawing.Color.FromArgb(233, 241, 252);
            this.textBoxOTPEmailWarning.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxOTPEmailWarning.Location = new System.Drawing.Point(16, 118);
            this.textBoxOTPEmailWarning.Multiline = true;
            this.textBoxOTPEmailWarning.Name = "textBoxOTPEmailWarning";
            this.textBoxOTPEmailWarning.ReadOnly = true;
            this.textBoxOTPEmailWarning.Size = new System.Drawing.Size(248, 78);
            this.textBoxOTPEmailWarning.TabIndex = 18;
            this.textBoxOTPEmailWarning.Text = resources.GetString("textBoxOTPEmailWarning.Text");
            // 
            // FrmSecondFactor
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(233, 241, 252);
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(284, 237);
            this.Controls.Add(this.textBoxOTPEmailWarning);
            this.Controls.Add(this.checkBoxUnmaskOtp);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.textBoxOtpToken);
            this.Controls.Add(this.labelOtp);
            this.Controls.Add(this.labelTitle);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FrmSecondFactor";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "OTP Token";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
