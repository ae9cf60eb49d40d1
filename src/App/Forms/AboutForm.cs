using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using App.Resources;
using Core;

namespace App.Forms;

public class AboutForm : BaseForm
{
	private IContainer components;

	private Button okButton;

	private Label versionLabel;

	private Label copyrightLabel;

	private LinkLabel productLink;

	private Label descriptionLabel;

	private LinkLabel addressLink;

	private PictureBox logoPictureBox;

	private Label titleLabel;

	public AboutForm()
	{
		// Must run first, because the controls whose text is set below are created here.
		InitializeComponent();
		WindowUtils.ApplyRightToLeft(this, false);
		base.Text = StringTable.Vx() + Application.ProductName;
		versionLabel.Text = Application.ProductVersion;
		try
		{
			object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), inherit: false);
			copyrightLabel.Text = ((AssemblyCopyrightAttribute)customAttributes[0]).Copyright;
		}
		catch
		{
		}
		okButton.Text = Localizer.Translate(StringTable.hv());
		productLink.Text = Localizer.Translate(StringTable.VY());
		descriptionLabel.Text = Localizer.Translate(StringTable.Vy());
	}

	private void OnProductLinkClick(object sender, EventArgs e)
	{
		// A failure to start the target is swallowed, so the click does nothing visible.
		try
		{
			Process.Start(StringTable.VZ());
		}
		catch
		{
		}
	}

	private void OnAddressLinkClick(object sender, EventArgs e)
	{
		try
		{
			Process.Start(StringTable.Vz());
		}
		catch
		{
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		ComponentResourceManager resources = new ComponentResourceManager(typeof(AboutForm));
		okButton = new Button();
		versionLabel = new Label();
		copyrightLabel = new Label();
		descriptionLabel = new Label();
		addressLink = new LinkLabel();
		productLink = new LinkLabel();
		logoPictureBox = new PictureBox();
		titleLabel = new Label();
		((ISupportInitialize)logoPictureBox).BeginInit();
		SuspendLayout();
		okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		okButton.DialogResult = DialogResult.OK;
		okButton.ImeMode = ImeMode.NoControl;
		okButton.Location = new Point(303, 172);
		okButton.Name = StringTable.vA();
		okButton.Size = new Size(100, 25);
		okButton.TabIndex = 0;
		okButton.Text = StringTable.IA();
		okButton.UseVisualStyleBackColor = true;
		versionLabel.AutoSize = true;
		versionLabel.ImeMode = ImeMode.NoControl;
		versionLabel.Location = new Point(12, 98);
		versionLabel.Name = StringTable.va();
		versionLabel.Size = new Size(45, 15);
		versionLabel.TabIndex = 3;
		versionLabel.Text = StringTable.vB();
		copyrightLabel.AutoSize = true;
		copyrightLabel.ImeMode = ImeMode.NoControl;
		copyrightLabel.Location = new Point(12, 116);
		copyrightLabel.Name = StringTable.vb();
		copyrightLabel.Size = new Size(58, 15);
		copyrightLabel.TabIndex = 4;
		copyrightLabel.Text = StringTable.vC();
		descriptionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		descriptionLabel.ImeMode = ImeMode.NoControl;
		descriptionLabel.Location = new Point(12, 77);
		descriptionLabel.Name = StringTable.vc();
		descriptionLabel.Size = new Size(389, 19);
		descriptionLabel.TabIndex = 12;
		descriptionLabel.Text = StringTable.vD();
		descriptionLabel.TextAlign = ContentAlignment.MiddleLeft;
		addressLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		addressLink.AutoSize = true;
		addressLink.Font = new Font(StringTable.Ig(), 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
		addressLink.ForeColor = SystemColors.HotTrack;
		addressLink.Location = new Point(12, 160);
		addressLink.Name = StringTable.vd();
		addressLink.Size = new Size(137, 15);
		addressLink.TabIndex = 13;
		addressLink.TabStop = true;
		addressLink.Text = StringTable.Vz();
		addressLink.Click += OnAddressLinkClick;
		productLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		productLink.AutoSize = true;
		productLink.Font = new Font(StringTable.Ig(), 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
		productLink.ForeColor = SystemColors.HotTrack;
		productLink.Location = new Point(12, 181);
		productLink.Name = StringTable.vE();
		productLink.Size = new Size(86, 15);
		productLink.TabIndex = 9;
		productLink.TabStop = true;
		productLink.Text = StringTable.ve();
		productLink.Click += OnProductLinkClick;
		logoPictureBox.Image = (Image)resources.GetObject(StringTable.vF());
		logoPictureBox.ImeMode = ImeMode.NoControl;
		logoPictureBox.Location = new Point(12, 9);
		logoPictureBox.Name = StringTable.vf();
		logoPictureBox.Size = new Size(32, 32);
		logoPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
		logoPictureBox.TabIndex = 15;
		logoPictureBox.TabStop = false;
		titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		titleLabel.AutoEllipsis = true;
		titleLabel.ImeMode = ImeMode.NoControl;
		titleLabel.Location = new Point(54, 9);
		titleLabel.Name = StringTable.hQ();
		titleLabel.Size = new Size(349, 55);
		titleLabel.TabIndex = 14;
		titleLabel.Text = StringTable.vG();
		AutoScaleDimensions = new SizeF(96f, 96f);
		AutoScaleMode = AutoScaleMode.Dpi;
		CancelButton = okButton;
		ClientSize = new Size(415, 209);
		Controls.Add(logoPictureBox);
		Controls.Add(titleLabel);
		Controls.Add(addressLink);
		Controls.Add(descriptionLabel);
		Controls.Add(productLink);
		Controls.Add(copyrightLabel);
		Controls.Add(versionLabel);
		Controls.Add(okButton);
		MaximizeBox = false;
		MinimizeBox = false;
		MinimumSize = new Size(428, 224);
		Name = StringTable.vg();
		ShowIcon = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		((ISupportInitialize)logoPictureBox).EndInit();
		ResumeLayout(false);
		PerformLayout();
	}
}
