/*
 * Shows an error message beside the system error icon and closes with Abort, Retry or Ignore when
 * the matching button is clicked. The caller reads the apply-to-all checkbox afterward through
 * RefreshContent and can replace the message with SetTitle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using App.Resources;

namespace FileFormats
{
    public class ErrorDialog : Core.BaseForm
    {
        private System.ComponentModel.IContainer components;
        private Label messageLabel;
        private Button ignoreButton;
        private Button retryButton;
        private Button abortButton;
        private CheckBox applyToAllCheckBox;

        public ErrorDialog(string e)
        {
            InitializeComponent();
            Core.WindowUtils.ApplyRightToLeft(this);
            Text = Core.Localizer.Translate(StringTable.CachedText806());
            messageLabel.Text = e;
            abortButton.Text = Core.Localizer.Translate(StringTable.CachedText807());
            retryButton.Text = Core.Localizer.Translate(StringTable.CachedText808());
            ignoreButton.Text = Core.Localizer.Translate(StringTable.CachedText809());
            applyToAllCheckBox.Text = Core.Localizer.Translate(StringTable.CachedText810());
        }
        
        void PaintIcon(object e, PaintEventArgs f)
        {            
            // The icon is drawn at the label's Top for both x and y, so with the label at (66, 12)
            // it sits at (12, 12) in the left margin.
            f.Graphics.DrawIcon(SystemIcons.Error, messageLabel.Top, messageLabel.Top);
        }

        void AbortClick(object e, EventArgs f)
        {
            DialogResult = System.Windows.Forms.DialogResult.Abort;
        }

        void RetryClick(object e, EventArgs f)
        {
            DialogResult = System.Windows.Forms.DialogResult.Retry;
        }

        void IgnoreClick(object e, EventArgs f)
        {
            DialogResult = System.Windows.Forms.DialogResult.Ignore;
        }

        /// <summary>
        /// Declared with new, so the checkbox state is returned only through an ErrorDialog
        /// reference.
        /// </summary>
        public new bool RefreshContent()
        {
            return applyToAllCheckBox.Checked;
        }

        /// <summary>
        /// Replaces the message text, not the window caption.
        /// </summary>
        public new void SetTitle(string e)
        {
            messageLabel.Text = e;
        }

        protected override void Dispose(bool e)
        {
            if (e && components != null) components.Dispose();
            base.Dispose(e);
        }

        private void InitializeComponent()
        {
            messageLabel = new Label();
            ignoreButton = new Button();
            retryButton = new Button();
            abortButton = new Button();
            applyToAllCheckBox = new CheckBox();
            this.SuspendLayout();

            messageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            messageLabel.Location = new Point(66, 12);
            messageLabel.Name = StringTable.CachedText811();
            messageLabel.Size = new Size(375, 113);
            messageLabel.TabIndex = 0;
            messageLabel.Text = StringTable.CachedText812();

            ignoreButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ignoreButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            ignoreButton.Location = new Point(341, 155);
            ignoreButton.Name = StringTable.CachedText813();
            ignoreButton.Size = new Size(100, 27);
            ignoreButton.TabIndex = 0;
            ignoreButton.Text = StringTable.CachedText814();
            ignoreButton.UseVisualStyleBackColor = true;
            ignoreButton.Click += new EventHandler(IgnoreClick);

            retryButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            retryButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            retryButton.Location = new Point(235, 155);
            retryButton.Name = StringTable.CachedText815();
            retryButton.Size = new Size(100, 27);
            retryButton.TabIndex = 3;
            retryButton.Text = StringTable.CachedText816();
            retryButton.UseVisualStyleBackColor = true;
            retryButton.Click += new EventHandler(RetryClick);

            abortButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            abortButton.Location = new Point(129, 155);
            abortButton.Name = StringTable.CachedText817();
            abortButton.Size = new Size(100, 27);
            abortButton.TabIndex = 2;
            abortButton.Text = StringTable.CachedText818();
            abortButton.UseVisualStyleBackColor = true;
            abortButton.Click += new EventHandler(AbortClick);

            applyToAllCheckBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            applyToAllCheckBox.AutoSize = true;
            applyToAllCheckBox.Location = new Point(23, 130);
            applyToAllCheckBox.Name = StringTable.CachedText819();
            applyToAllCheckBox.Size = new Size(114, 19);
            applyToAllCheckBox.TabIndex = 1;
            applyToAllCheckBox.Text = StringTable.CachedText820();
            applyToAllCheckBox.UseVisualStyleBackColor = true;

            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(453, 194);
            this.Controls.Add(applyToAllCheckBox);
            this.Controls.Add(abortButton);
            this.Controls.Add(retryButton);
            this.Controls.Add(ignoreButton);
            this.Controls.Add(messageLabel);
            MaximizeBox = false;
            MinimizeBox = false;
            this.MinimumSize = new Size(458, 214);
            this.Name = StringTable.CachedText821();
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            this.Paint += new PaintEventHandler(PaintIcon);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
