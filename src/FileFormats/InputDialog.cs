/*
 * Asks for a number prefilled from GlobalSettings.MaxBytes. OK or Enter parses it as Int64 and
 * stores it in MaxBytes before closing with OK, while a parse error shows the message and keeps
 * the dialog open. Cancel or Escape closes without touching the setting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using App.Resources;
using IOException = System.IO.IOException;

namespace FileFormats
{
    public class InputDialog : Core.BaseForm
    {
        private System.ComponentModel.IContainer components;
        private Label promptLabel;
        private Label unitLabel;
        private Button okButton;
        public TextBox ValueBox;
        public CheckBox ApplyToAllCheckBox;
        private Button cancelButton;

        public InputDialog()
        {
            InitializeComponent();
            Core.WindowUtils.ApplyRightToLeft(this);
            Text = Core.Localizer.Translate(StringTable.CachedText822());
            okButton.Text = Core.Localizer.Translate(StringTable.CachedText823());
            cancelButton.Text = Core.Localizer.Translate(StringTable.CachedText824());
            unitLabel.Text = Core.Localizer.Translate(StringTable.CachedText825());
            ApplyToAllCheckBox.Text = Core.Localizer.Translate(StringTable.CachedText810());
            promptLabel.Text = Core.Localizer.Translate(StringTable.CachedText826());
            ValueBox.Text = Core.GlobalSettings.MaxBytes.ToString();
            ValueBox.Focus();
        }

        void PaintIcon(object e, PaintEventArgs f)
        {
            f.Graphics.DrawIcon(SystemIcons.Question, promptLabel.Top, promptLabel.Top);
        }

        void OkClick(object e, EventArgs f)
        {
            try
            {
                // Convert.ToInt64 throws FormatException for empty or non-numeric text and
                // OverflowException beyond the Int64 range; "4096", for example, stores 4096.
                Core.GlobalSettings.MaxBytes = Convert.ToInt64(ValueBox.Text);
                DialogResult = System.Windows.Forms.DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        void DialogKeyDown(object e, KeyEventArgs f)
        {
            // KeyPreview lets the form see Return before the focused control; OkClick ignores its
            // arguments, so nulls are passed.
            if (f.KeyCode == Keys.Return) OkClick(null, null);
        }

        protected override void Dispose(bool e)
        {
            if (e && components != null) components.Dispose();
            base.Dispose(e);
        }

        /// <summary>
        /// CancelButton maps Escape to the cancel button, whose DialogResult closes the form
        /// without running OkClick.
        /// </summary>
        private void InitializeComponent()
        {
            promptLabel = new Label();
            ValueBox = new TextBox();
            unitLabel = new Label();
            okButton = new Button();
            ApplyToAllCheckBox = new CheckBox();
            cancelButton = new Button();
            this.SuspendLayout();

            promptLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            promptLabel.Location = new Point(66, 12);
            promptLabel.Name = StringTable.CachedText827();
            promptLabel.Size = new Size(364, 65);
            promptLabel.TabIndex = 0;

            ValueBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            ValueBox.Location = new Point(66, 87);
            ValueBox.Name = StringTable.CachedText828();
            ValueBox.Size = new Size(136, 23);
            ValueBox.TabIndex = 2;

            unitLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            unitLabel.AutoSize = true;
            unitLabel.Location = new Point(208, 90);
            unitLabel.Name = StringTable.CachedText829();
            unitLabel.Size = new Size(35, 15);
            unitLabel.TabIndex = 2;
            unitLabel.Text = StringTable.CachedText830();

            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.Location = new Point(224, 120);
            okButton.Name = StringTable.CachedText831();
            okButton.Size = new Size(100, 25);
            okButton.TabIndex = 0;
            okButton.Text = StringTable.CachedText936();
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += new EventHandler(OkClick);

            ApplyToAllCheckBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            ApplyToAllCheckBox.AutoSize = true;
            ApplyToAllCheckBox.Location = new Point(12, 127);
            ApplyToAllCheckBox.Name = StringTable.CachedText937();
            ApplyToAllCheckBox.Size = new Size(114, 19);
            ApplyToAllCheckBox.TabIndex = 3;
            ApplyToAllCheckBox.Text = StringTable.CachedText820();
            ApplyToAllCheckBox.UseVisualStyleBackColor = true;

            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            cancelButton.Location = new Point(330, 120);
            cancelButton.Name = StringTable.CachedText938();
            cancelButton.Size = new Size(100, 25);
            cancelButton.TabIndex = 1;
            cancelButton.Text = StringTable.CachedText939();
            cancelButton.UseVisualStyleBackColor = true;

            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            CancelButton = cancelButton;
            this.ClientSize = new Size(442, 157);
            this.Controls.Add(cancelButton);
            this.Controls.Add(ApplyToAllCheckBox);
            this.Controls.Add(okButton);
            this.Controls.Add(unitLabel);
            this.Controls.Add(ValueBox);
            this.Controls.Add(promptLabel);
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            this.MinimumSize = new Size(398, 184);
            this.Name = StringTable.CachedText940();
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Show;
            StartPosition = FormStartPosition.CenterParent;
            this.Text = StringTable.CachedText941();
            this.Paint += new PaintEventHandler(PaintIcon);
            this.KeyDown += new KeyEventHandler(DialogKeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
