using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Fendavia.Implementations;
using Fendavia.ViewModel;

namespace Fendavia
{
	public class frmMain : Form
	{
		private Label lblImages;

		private DataGridView dgvImages;

		private Label lblAppointments;

		private DataGridView dgvAppointments;

		private Button btnImport;

		private Button btnExport;

		private Button btnSettings;

		private Button btnDelImages;

		private Button btnDelWorklist;

		private ProgressBar progressBar1;

		private Label lblStatus;

		private IContainer components = null;

		private readonly CalratroRemote calratro = new CalratroRemote();

		public frmMain()
		{
			InitializeComponent();
			calratro.OnProgressChanged += Calratro_OnProgressChanged;
			calratro.OnListDataChange += Calratro_OnListDataChange;
			// Reads CalratroRemote.ini, starts the store service and the timer.
			calratro.DoConfigure();
			// Runs after DoConfigure so the visibility reflects the settings just read.
			ShowDeleteButtons();
			// Loaded directly here because the window handle does not exist yet in the
			// constructor, and the IsHandleCreated checks would drop events.
			dgvImages.DataSource = calratro.GetImages();
			dgvAppointments.DataSource = calratro.GetAppointments();
		}

		/// <summary>
		/// BeginInvoke moves the update onto the UI thread without waiting. Events raised before
		/// the handle exists are dropped.
		/// </summary>
		private void Calratro_OnProgressChanged(int percent, string info)
		{
			// Raised from the timer and from the Import and Export tasks.
			if (IsHandleCreated)
				BeginInvoke((Action)(() =>
				{
					// percent must stay within 0 to 100, the bar's default range, or setting Value
					// throws.
					progressBar1.Value = percent;
					lblStatus.Text = info;
				}));
		}

		private void Calratro_OnListDataChange(IEnumerable<ListEntry> data, string viewtype)
		{
			// Any viewtype other than "Images" goes to the appointment grid.
			if (IsHandleCreated)
				BeginInvoke((Action)(() => (viewtype == "Images" ? dgvImages : dgvAppointments).DataSource = data));
		}

		private void ShowDeleteButtons()
		{
			btnDelImages.Visible = Config.IsShowDelImageButton;
			// Both delete buttons follow the one setting.
			btnDelWorklist.Visible = Config.IsShowDelImageButton;
		}

		private void btnImport_Click(object sender, EventArgs e)
		{
			// DoImport and DoExport wait, so they run off the UI thread.
			Task.Run(() => calratro.DoImport());
		}

		private void btnExport_Click(object sender, EventArgs e)
		{
			Task.Run(() => calratro.DoExport());
		}

		private void btnSettings_Click(object sender, EventArgs e)
		{
			// ShowDialog blocks until the dialog closes, so SaveConfig below runs after both OK
			// and Cancel.
			using (var frm = new frmSettings_Remote())
				frm.ShowDialog(this);
			// Reads the settings again and restarts the store service on its port.
			calratro.SaveConfig();
			ShowDeleteButtons();
		}

		private void btnDelImages_Click(object sender, EventArgs e)
		{
			// Deletes every file in the folder and its subfolders without a prompt. The folders
			// themselves remain.
			DeleteFiles(Config.DCMFolder);
			dgvImages.DataSource = calratro.GetImages();
		}

		private void btnDelWorklist_Click(object sender, EventArgs e)
		{
			DeleteFiles(Config.GDTFolder);
			dgvAppointments.DataSource = calratro.GetAppointments();
		}

		private static void DeleteFiles(string folder)
		{
			if (Directory.Exists(folder))
				foreach (var file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
					File.Delete(file);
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
			lblImages = new Label();
			dgvImages = new DataGridView();
			lblAppointments = new Label();
			dgvAppointments = new DataGridView();
			btnImport = new Button();
			btnExport = new Button();
			btnSettings = new Button();
			btnDelImages = new Button();
			btnDelWorklist = new Button();
			progressBar1 = new ProgressBar();
			lblStatus = new Label();
			((ISupportInitialize)dgvImages).BeginInit();
			((ISupportInitialize)dgvAppointments).BeginInit();
			SuspendLayout();
			lblImages.AutoSize = true;
			lblImages.Font = new Font("Verdana",9f,FontStyle.Bold);
			lblImages.ForeColor = SystemColors.AppWorkspace;
			lblImages.Location = new Point(12,12);
			lblImages.Name = "lblImages";
			lblImages.Text = "Images";
			dgvImages.AllowUserToAddRows = false;
			dgvImages.BackgroundColor = SystemColors.AppWorkspace;
			dgvImages.Location = new Point(12,32);
			dgvImages.Name = "dgvImages";
			dgvImages.ReadOnly = true;
			dgvImages.Size = new Size(876,220);
			dgvImages.TabIndex = 0;
			lblAppointments.AutoSize = true;
			lblAppointments.Font = new Font("Verdana",9f,FontStyle.Bold);
			lblAppointments.ForeColor = SystemColors.AppWorkspace;
			lblAppointments.Location = new Point(12,262);
			lblAppointments.Name = "lblAppointments";
			lblAppointments.Text = "Appointments";
			dgvAppointments.AllowUserToAddRows = false;
			dgvAppointments.BackgroundColor = SystemColors.AppWorkspace;
			dgvAppointments.Location = new Point(12,282);
			dgvAppointments.Name = "dgvAppointments";
			dgvAppointments.ReadOnly = true;
			dgvAppointments.Size = new Size(876,220);
			dgvAppointments.TabIndex = 1;
			btnImport.BackColor = SystemColors.AppWorkspace;
			btnImport.Cursor = Cursors.Hand;
			btnImport.FlatStyle = FlatStyle.Flat;
			btnImport.Font = new Font("Verdana",9f,FontStyle.Bold);
			btnImport.ForeColor = Color.FromArgb(71,75,80);
			btnImport.Location = new Point(12,512);
			btnImport.Name = "btnImport";
			btnImport.Size = new Size(81,38);
			btnImport.TabIndex = 2;
			btnImport.Text = "Import";
			btnImport.UseVisualStyleBackColor = false;
			btnImport.Click += new EventHandler(btnImport_Click);
			btnExport.BackColor = SystemColors.AppWorkspace;
			btnExport.Cursor = Cursors.Hand;
			btnExport.FlatStyle = FlatStyle.Flat;
			btnExport.Font = new Font("Verdana",9f,FontStyle.Bold);
			btnExport.ForeColor = Color.FromArgb(71,75,80);
			btnExport.Location = new Point(99,512);
			btnExport.Name = "btnExport";
			btnExport.Size = new Size(81,38);
			btnExport.TabIndex = 3;
			btnExport.Text = "Export";
			btnExport.UseVisualStyleBackColor = false;
			btnExport.Click += new EventHandler(btnExport_Click);
			btnSettings.BackColor = SystemColors.AppWorkspace;
			btnSettings.Cursor = Cursors.Hand;
			btnSettings.FlatStyle = FlatStyle.Flat;
			btnSettings.Font = new Font("Verdana",9f,FontStyle.Bold);
			btnSettings.ForeColor = Color.FromArgb(71,75,80);
			btnSettings.Location = new Point(186,512);
			btnSettings.Name = "btnSettings";
			btnSettings.Size = new Size(81,38);
			btnSettings.TabIndex = 4;
			btnSettings.Text = "Settings";
			btnSettings.UseVisualStyleBackColor = false;
			btnSettings.Click += new EventHandler(btnSettings_Click);
			btnDelImages.BackColor = SystemColors.AppWorkspace;
			btnDelImages.Cursor = Cursors.Hand;
			btnDelImages.FlatStyle = FlatStyle.Flat;
			btnDelImages.Font = new Font("Verdana",9f,FontStyle.Bold);
			btnDelImages.ForeColor = Color.FromArgb(71,75,80);
			btnDelImages.Location = new Point(624,512);
			btnDelImages.Name = "btnDelImages";
			btnDelImages.Size = new Size(127,38);
			btnDelImages.TabIndex = 5;
			btnDelImages.Text = "Delete Images";
			btnDelImages.UseVisualStyleBackColor = false;
			btnDelImages.Click += new EventHandler(btnDelImages_Click);
			btnDelWorklist.BackColor = SystemColors.AppWorkspace;
			btnDelWorklist.Cursor = Cursors.Hand;
			btnDelWorklist.FlatStyle = FlatStyle.Flat;
			btnDelWorklist.Font = new Font("Verdana",9f,FontStyle.Bold);
			btnDelWorklist.ForeColor = Color.FromArgb(71,75,80);
			btnDelWorklist.Location = new Point(757,512);
			btnDelWorklist.Name = "btnDelWorklist";
			btnDelWorklist.Size = new Size(131,38);
			btnDelWorklist.TabIndex = 6;
			btnDelWorklist.Text = "Delete Worklist";
			btnDelWorklist.UseVisualStyleBackColor = false;
			btnDelWorklist.Click += new EventHandler(btnDelWorklist_Click);
			progressBar1.Location = new Point(12,562);
			progressBar1.Name = "progressBar1";
			progressBar1.Size = new Size(600,23);
			lblStatus.AutoSize = true;
			lblStatus.Font = new Font("Verdana",9f,FontStyle.Bold);
			lblStatus.ForeColor = SystemColors.AppWorkspace;
			lblStatus.Location = new Point(624,566);
			lblStatus.Name = "lblStatus";
			AutoScaleDimensions = new SizeF(6f,13f);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = Color.FromArgb(64,64,64);
			ClientSize = new Size(900,597);
			Controls.Add(lblImages);
			Controls.Add(dgvImages);
			Controls.Add(lblAppointments);
			Controls.Add(dgvAppointments);
			Controls.Add(btnImport);
			Controls.Add(btnExport);
			Controls.Add(btnSettings);
			Controls.Add(btnDelImages);
			Controls.Add(btnDelWorklist);
			Controls.Add(progressBar1);
			Controls.Add(lblStatus);
			Name = "frmMain";
			Text = "Fendavia";
			((ISupportInitialize)dgvImages).EndInit();
			((ISupportInitialize)dgvAppointments).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
