/*
 * Borderless settings dialog that mirrors fields of the static Config class in its text boxes and
 * check boxes. GetSettings fills the controls from Config when the form is built. The OK button
 * runs SetSettings, which writes every control back to Config and then calls Config.SetConfig.
 * Cancel closes the form without touching Config.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Fendavia
{
	public class frmSettings_Remote : Form
	{
		private TabControl tabControl1;

		private TabPage tabPage1;

		private Panel panel3;

		private Label label1;

		private TextBox txtWorklistPort;

		private Label label9;

		private GroupBox groupBox4;

		private CheckBox chkAutoExport;

		private CheckBox chkShowDelBtn;

		private CheckBox chkOverwrite;

		private TextBox PortTxt;

		private TabPage tabPage3;

		private Panel panel2;

		private CheckBox chkEncrypt;

		private TextBox DriveLabelTxt;

		private Label label5;

		private Button OKButton;

		private Button CancelButton;

		private CheckBox chkAutoImport;

		private TextBox txtGDTPath;

		private Label lblGDTPath;

		private IContainer components = null;

		public frmSettings_Remote()
		{
			InitializeComponent();
			// InitializeComponent must run first, because GetSettings writes to controls that are
			// null until they are created.
			GetSettings();
		}

		private void frmSettings_Remote_Paint(object sender, PaintEventArgs e)
		{
			// The form has FormBorderStyle.None, so this flat border is its only visible edge.
			ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Flat);
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void GetSettings()
		{
			DriveLabelTxt.Text = Config.USBDriveLabel;
			chkEncrypt.Checked = Config.IsEncrypt;
			// chkAutoImport and chkAutoExport are hidden, but they still load and save IsAutoSend
			// and IsAutoSave, so these values pass through unchanged.
			chkAutoImport.Checked = Config.IsAutoSend;
			chkAutoExport.Checked = Config.IsAutoSave;
			chkOverwrite.Checked = Config.IsOverwrite;
			chkShowDelBtn.Checked = Config.IsShowDelImageButton;
			PortTxt.Text = Convert.ToString(Config.StoreSCPPort);
			txtWorklistPort.Text = Convert.ToString(Config.WorklistPort);
			txtGDTPath.Text = Config.VarioGDTFolder;
		}

		private bool SetSettings()
		{
			// An empty or non-numeric port box applies nothing, so the form stays open for a fix.
			if (!int.TryParse(PortTxt.Text, out int port) || !int.TryParse(txtWorklistPort.Text, out int worklistPort))
				return false;
			Config.IsAutoSend = chkAutoImport.Checked;
			Config.IsAutoSave = chkAutoExport.Checked;
			Config.IsOverwrite = chkOverwrite.Checked;
			Config.IsShowDelImageButton = chkShowDelBtn.Checked;
			Config.StoreSCPPort = port;
			Config.WorklistPort = worklistPort;
			Config.USBDriveLabel = DriveLabelTxt.Text;
			Config.IsEncrypt = chkEncrypt.Checked;
			Config.VarioGDTFolder = txtGDTPath.Text;
			// SetConfig is called only after every Config field has been assigned.
			Config.SetConfig();
			return true;
		}

		private void txtWorklistPort_TextChanged(object sender, EventArgs e)
		{
		}

		private void OKButton_Click(object sender, EventArgs e)
		{
			// A false result leaves the dialog open with the user's entries intact.
			if (SetSettings())
				Close();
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
			tabControl1 = new TabControl();
			tabPage1 = new TabPage();
			panel3 = new Panel();
			txtGDTPath = new TextBox();
			lblGDTPath = new Label();
			label1 = new Label();
			txtWorklistPort = new TextBox();
			label9 = new Label();
			groupBox4 = new GroupBox();
			chkAutoImport = new CheckBox();
			chkAutoExport = new CheckBox();
			chkShowDelBtn = new CheckBox();
			chkOverwrite = new CheckBox();
			PortTxt = new TextBox();
			tabPage3 = new TabPage();
			panel2 = new Panel();
			chkEncrypt = new CheckBox();
			DriveLabelTxt = new TextBox();
			label5 = new Label();
			OKButton = new Button();
			CancelButton = new Button();
			tabControl1.SuspendLayout();
			tabPage1.SuspendLayout();
			panel3.SuspendLayout();
			groupBox4.SuspendLayout();
			tabPage3.SuspendLayout();
			panel2.SuspendLayout();
			SuspendLayout();
			tabControl1.Controls.Add(tabPage1);
			tabControl1.Controls.Add(tabPage3);
			tabControl1.Font = new Font("Verdana",9f,FontStyle.Bold);
			tabControl1.Location = new Point(12,12);
			tabControl1.Name = "tabControl1";
			tabControl1.Padding = new Point(0,0);
			tabControl1.SelectedIndex = 0;
			tabControl1.Size = new Size(693,366);
			tabControl1.TabIndex = 20;
			tabPage1.BackColor = SystemColors.AppWorkspace;
			tabPage1.BorderStyle = BorderStyle.Fixed3D;
			tabPage1.Controls.Add(panel3);
			tabPage1.ForeColor = Color.FromArgb(71,75,80);
			tabPage1.Location = new Point(4,23);
			tabPage1.Margin = new Padding(0);
			tabPage1.Name = "tabPage1";
			tabPage1.Size = new Size(685,339);
			tabPage1.TabIndex = 0;
			tabPage1.Text = "Export";
			panel3.BackColor = SystemColors.AppWorkspace;
			panel3.Controls.Add(txtGDTPath);
			panel3.Controls.Add(lblGDTPath);
			panel3.Controls.Add(label1);
			panel3.Controls.Add(txtWorklistPort);
			panel3.Controls.Add(label9);
			panel3.Controls.Add(groupBox4);
			panel3.Controls.Add(PortTxt);
			panel3.Location = new Point(-2,0);
			panel3.Name = "panel3";
			panel3.Size = new Size(685,338);
			panel3.TabIndex = 19;
			txtGDTPath.BackColor = Color.FromArgb(71,75,80);
			txtGDTPath.BorderStyle = BorderStyle.FixedSingle;
			txtGDTPath.ForeColor = SystemColors.AppWorkspace;
			txtGDTPath.Location = new Point(430,155);
			txtGDTPath.Name = "txtGDTPath";
			txtGDTPath.Size = new Size(224,22);
			txtGDTPath.TabIndex = 20;
			lblGDTPath.AutoSize = true;
			lblGDTPath.Font = new Font("Verdana",9f,FontStyle.Bold);
			lblGDTPath.ForeColor = Color.FromArgb(71,75,80);
			lblGDTPath.ImeMode = ImeMode.NoControl;
			lblGDTPath.Location = new Point(426,138);
			lblGDTPath.Name = "lblGDTPath";
			lblGDTPath.Size = new Size(69,14);
			lblGDTPath.TabIndex = 19;
			lblGDTPath.Text = "GDT Path";
			label1.AutoSize = true;
			label1.Font = new Font("Verdana",9f,FontStyle.Bold);
			label1.ForeColor = Color.FromArgb(71,75,80);
			label1.ImeMode = ImeMode.NoControl;
			label1.Location = new Point(426,86);
			label1.Name = "label1";
			label1.Size = new Size(100,14);
			label1.TabIndex = 18;
			label1.Text = "Worklist Port:";
			txtWorklistPort.BackColor = Color.FromArgb(71,75,80);
			txtWorklistPort.BorderStyle = BorderStyle.FixedSingle;
			txtWorklistPort.ForeColor = SystemColors.AppWorkspace;
			txtWorklistPort.Location = new Point(430,103);
			txtWorklistPort.Name = "txtWorklistPort";
			txtWorklistPort.Size = new Size(112,22);
			txtWorklistPort.TabIndex = 17;
			txtWorklistPort.TextChanged += new EventHandler(txtWorklistPort_TextChanged);
			label9.AutoSize = true;
			label9.Font = new Font("Verdana",9f,FontStyle.Bold);
			label9.ForeColor = Color.FromArgb(71,75,80);
			label9.ImeMode = ImeMode.NoControl;
			label9.Location = new Point(426,34);
			label9.Name = "label9";
			label9.Size = new Size(108,14);
			label9.TabIndex = 3;
			label9.Text = "Receiving Port:";
			groupBox4.Controls.Add(chkAutoImport);
			groupBox4.Controls.Add(chkAutoExport);
			groupBox4.Controls.Add(chkShowDelBtn);
			groupBox4.Controls.Add(chkOverwrite);
			groupBox4.ForeColor = Color.FromArgb(71,75,80);
			groupBox4.Location = new Point(20,24);
			groupBox4.Name = "groupBox4";
			groupBox4.Size = new Size(383,148);
			groupBox4.TabIndex = 15;
			groupBox4.TabStop = false;
			chkAutoImport.AutoSize = true;
			chkAutoImport.ImeMode = ImeMode.NoControl;
			chkAutoImport.Location = new Point(17,108);
			chkAutoImport.Name = "chkAutoImport";
			chkAutoImport.Size = new Size(136,18);
			chkAutoImport.TabIndex = 11;
			chkAutoImport.Text = "Use Auto-Import";
			chkAutoImport.UseVisualStyleBackColor = true;
			chkAutoImport.Visible = false;
			chkAutoExport.AutoSize = true;
			chkAutoExport.ImeMode = ImeMode.NoControl;
			chkAutoExport.Location = new Point(17,79);
			chkAutoExport.Name = "chkAutoExport";
			chkAutoExport.Size = new Size(134,18);
			chkAutoExport.TabIndex = 10;
			chkAutoExport.Text = "Use Auto-Export";
			chkAutoExport.UseVisualStyleBackColor = true;
			chkAutoExport.Visible = false;
			chkShowDelBtn.AutoSize = true;
			chkShowDelBtn.ImeMode = ImeMode.NoControl;
			chkShowDelBtn.Location = new Point(17,21);
			chkShowDelBtn.Name = "chkShowDelBtn";
			chkShowDelBtn.Size = new Size(295,18);
			chkShowDelBtn.TabIndex = 5;
			chkShowDelBtn.Text = "Show \"Delete Worklist/Images\" Buttons";
			chkShowDelBtn.UseVisualStyleBackColor = true;
			chkOverwrite.AutoSize = true;
			chkOverwrite.ImeMode = ImeMode.NoControl;
			chkOverwrite.Location = new Point(17,50);
			chkOverwrite.Name = "chkOverwrite";
			chkOverwrite.Size = new Size(94,18);
			chkOverwrite.TabIndex = 9;
			chkOverwrite.Text = "Overwrite";
			chkOverwrite.UseVisualStyleBackColor = true;
			PortTxt.BackColor = Color.FromArgb(71,75,80);
			PortTxt.BorderStyle = BorderStyle.FixedSingle;
			PortTxt.Font = new Font("Verdana",9f,FontStyle.Bold);
			PortTxt.ForeColor = SystemColors.AppWorkspace;
			PortTxt.Location = new Point(430,51);
			PortTxt.Name = "PortTxt";
			PortTxt.Size = new Size(112,22);
			PortTxt.TabIndex = 4;
			tabPage3.BackColor = SystemColors.AppWorkspace;
			tabPage3.Controls.Add(panel2);
			tabPage3.ForeColor = Color.FromArgb(71,75,80);
			tabPage3.Location = new Point(4,23);
			tabPage3.Name = "tabPage3";
			tabPage3.Padding = new Padding(3);
			tabPage3.Size = new Size(685,339);
			tabPage3.TabIndex = 2;
			tabPage3.Text = "General";
			panel2.BackColor = SystemColors.AppWorkspace;
			panel2.Controls.Add(chkEncrypt);
			panel2.Controls.Add(DriveLabelTxt);
			panel2.Controls.Add(label5);
			panel2.Location = new Point(0,0);
			panel2.Name = "panel2";
			panel2.Size = new Size(685,340);
			panel2.TabIndex = 18;
			chkEncrypt.AutoSize = true;
			chkEncrypt.ImeMode = ImeMode.NoControl;
			chkEncrypt.Location = new Point(43,101);
			chkEncrypt.Name = "chkEncrypt";
			chkEncrypt.Size = new Size(169,18);
			chkEncrypt.TabIndex = 11;
			chkEncrypt.Text = "Encrypt/Decrypt data";
			chkEncrypt.UseVisualStyleBackColor = true;
			DriveLabelTxt.BackColor = Color.FromArgb(71,75,80);
			DriveLabelTxt.BorderStyle = BorderStyle.FixedSingle;
			DriveLabelTxt.Font = new Font("Verdana",9f,FontStyle.Bold);
			DriveLabelTxt.ForeColor = SystemColors.AppWorkspace;
			DriveLabelTxt.Location = new Point(134,61);
			DriveLabelTxt.Name = "DriveLabelTxt";
			DriveLabelTxt.Size = new Size(269,22);
			DriveLabelTxt.TabIndex = 4;
			label5.AutoSize = true;
			label5.Font = new Font("Verdana",9f,FontStyle.Bold);
			label5.ForeColor = Color.FromArgb(71,75,80);
			label5.ImeMode = ImeMode.NoControl;
			label5.Location = new Point(40,63);
			label5.Name = "label5";
			label5.Size = new Size(88,14);
			label5.TabIndex = 0;
			label5.Text = "Drive Label:";
			OKButton.BackColor = SystemColors.AppWorkspace;
			OKButton.Cursor = Cursors.Hand;
			OKButton.FlatStyle = FlatStyle.Flat;
			OKButton.Font = new Font("Verdana",9f,FontStyle.Bold);
			OKButton.ForeColor = Color.FromArgb(71,75,80);
			OKButton.ImeMode = ImeMode.NoControl;
			OKButton.Location = new Point(624,384);
			OKButton.Name = "OKButton";
			OKButton.Size = new Size(81,38);
			OKButton.TabIndex = 23;
			OKButton.Text = "OK";
			OKButton.UseVisualStyleBackColor = false;
			OKButton.Click += new EventHandler(OKButton_Click);
			CancelButton.BackColor = SystemColors.AppWorkspace;
			CancelButton.Cursor = Cursors.Hand;
			CancelButton.FlatStyle = FlatStyle.Flat;
			CancelButton.Font = new Font("Verdana",9f,FontStyle.Bold);
			CancelButton.ForeColor = Color.FromArgb(71,75,80);
			CancelButton.ImeMode = ImeMode.NoControl;
			CancelButton.Location = new Point(537,384);
			CancelButton.Name = "CancelButton";
			CancelButton.Size = new Size(81,38);
			CancelButton.TabIndex = 22;
			CancelButton.Text = "Cancel";
			CancelButton.UseVisualStyleBackColor = false;
			CancelButton.Click += new EventHandler(CancelButton_Click);
			AutoScaleDimensions = new SizeF(6f,13f);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = Color.FromArgb(64,64,64);
			ClientSize = new Size(723,436);
			Controls.Add(OKButton);
			Controls.Add(CancelButton);
			Controls.Add(tabControl1);
			FormBorderStyle = FormBorderStyle.None;
			Name = "frmSettings_Remote";
			ShowInTaskbar = false;
			Text = "frmSettings_Remote";
			Paint += frmSettings_Remote_Paint;
			tabControl1.ResumeLayout(false);
			tabPage1.ResumeLayout(false);
			panel3.ResumeLayout(false);
			panel3.PerformLayout();
			groupBox4.ResumeLayout(false);
			groupBox4.PerformLayout();
			tabPage3.ResumeLayout(false);
			panel2.ResumeLayout(false);
			panel2.PerformLayout();
			ResumeLayout(false);
		}
	}
}
