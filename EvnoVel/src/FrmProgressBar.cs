using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace EvnoVel
{
    /// <summary>
    /// Summary description for FrmProgressBar.
    /// </summary>
    public class FrmProgressBar : System.Windows.Forms.Form
    {
        // Auto number, maximum value of progress bar
        int _maxValue;
        // Auto number, progress bar value of current step
        int _positionValue;
        // Display email count
        string _displayText = string.Empty;
        // Open or close progress bar
        bool _isVisible = false;

        public System.ComponentModel.IContainer components;
        public System.Windows.Forms.ProgressBar autoProgressBar;
        public System.Windows.Forms.Label lblDisplayText;
        public System.Windows.Forms.Button btnCancel;

        /// <summary>
        /// Constructor
        /// </summary>
        public FrmProgressBar()
        {
            InitializeComponent();
            // The Cancel button starts hidden and appears only after ShowCancel(true).
            btnCancel.Visible = false;          
        }

        /// <summary>
        /// Setting the progress bar's initial state.
        /// </summary>
        /// <param name="max"></param>
        public void Reset(int max)
        {
            _maxValue = max;
            _positionValue = 0;
            _displayText = string.Empty;
        }

        /// <summary>
        /// Get the current value of the progress bar
        /// </summary>
        /// <returns></returns>
        public int GetValue()
        {
            return _positionValue;
        }

        /// <summary>
        /// Specifies a step what the progress bar's value is incremented, of the specified amount.
        /// </summary>
        public void Step(string text)
        {
            // The counter is bumped before marshalling, so it can pass _maxValue; Progress clamps
            // it when drawing.
            _positionValue++;
            _displayText = text;
            if (lblDisplayText.InvokeRequired == true)
            {
                // Invoke is synchronous, so Step returns only after the UI thread has redrawn the
                // bar and label.
                lblDisplayText.Invoke(new MethodInvoker(Progress));
            }
            else
            {
                Progress();
            }
        }

        #region Progress Bar Visibility

        /// <summary>
        /// Open or close progress bar
        /// </summary>
        /// <param name="show"></param>
        public void SetVisible(bool show)
        {
            // The flag is stored first because ShowProgressBar may run on the UI thread and reads
            // it from there.
            _isVisible = show;

            if (this.InvokeRequired == true)
            {
                this.Invoke(new MethodInvoker(ShowProgressBar));
            }
            else
            {
                ShowProgressBar();
            }
        }

        /// <summary>
        /// Open or close progress bar
        /// </summary>
        public void ShowProgressBar()
        {
            if (_isVisible)
            {
                this.Show();
                this.Refresh();
            }
            else
            {
                // The label is cleared on hide so the next show does not display the previous
                // step's text.
                this.lblDisplayText.Text = string.Empty;
                this.Hide();
            }
        }

        /// <summary>
        /// Show or hide cancel button on the progress bar
        /// </summary>
        /// <param name="show"></param>
        public void ShowCancel(bool show)
        {
            this.btnCancel.Visible = show;
        }

        #endregion Progress Bar Visibility       

        #region Progress Bar Events

        /// <summary>
        /// Cancel button.
        /// </summary>
        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            // Only the window is hidden; _isVisible, the counter and the maximum keep their
            // values.
            this.Hide();
        }

        /// <summary>
        /// Refresh progress bar value and display string.
        /// </summary>
        /// 
        private void Progress()
        {
            // Any exception while redrawing is swallowed, so a failed refresh leaves the bar as it
            // was and never reaches Step's caller.
            try
            {
                // Maximum is assigned before Value so the clamped value below always fits the new
                // range.
                autoProgressBar.Maximum = _maxValue;
                // Assigning a Value above Maximum throws, so it is capped: after Reset(3) and four
                // Steps, the position is 4 but the bar shows 3.
                autoProgressBar.Value = Math.Min(_positionValue, _maxValue);
                lblDisplayText.Text = _displayText;
                this.Refresh();
                 
            }
            catch { }
        }        
        #endregion Progress Bar Events

        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// 
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        //

        public void InitializeComponent()
        {
            this.autoProgressBar = new System.Windows.Forms.ProgressBar();
            this.lblDisplayText = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // autoProgressBar
            // 
            this.autoProgressBar.Location = new System.Drawing.Point(12, 17);
            this.autoProgressBar.Name = "autoProgressBar";
            this.autoProgressBar.Size = new System.Drawing.Size(380, 23);
            this.autoProgressBar.TabIndex = 4;
            this.autoProgressBar.UseWaitCursor = true;
            // 
            // lblDisplayText
            // 
            this.lblDisplayText.Location = new System.Drawing.Point(17, 49);
            this.lblDisplayText.Name = "lblDisplayText";
            this.lblDisplayText.Size = new System.Drawing.Size(353, 23);
            this.lblDisplayText.TabIndex = 3;
            this.lblDisplayText.UseWaitCursor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.btnCancel.Location = new System.Drawing.Point(164, 70);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(76, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.UseWaitCursor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // FrmProgressBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnablePreventFocusChange;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(404, 109);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lblDisplayText);
            this.Controls.Add(this.autoProgressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "FrmProgressBar";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Norroro";
            this.UseWaitCursor = true;
            this.ResumeLayout(false);

        }        

        #endregion        
    }
}
