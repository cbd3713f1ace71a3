/*
 * A Windows Forms dialog that converts a batch of image files into one chosen format. Adding files
 * fills two parallel lists: lstImages shows the file names and dFiles holds the full paths at the
 * same index. The chosen folder is kept as the caption of the target button. Convert is enabled
 * only once both a folder and at least one image exist. Converting loads each path, copies it into
 * a new Bitmap and saves it under the folder with the chosen extension, then empties both lists
 * and resets the caption. Selecting an entry shows a 75-pixel thumbnail, and double-clicking opens
 * the file with the system's opener.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Imaging;

namespace imageconvert
{
	/// <summary>
	/// Main window of the image conversion utility.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btnAddImages;
		private System.Windows.Forms.Button btnClearAll;
		private System.Windows.Forms.Button btnTargetDir;
		private System.Windows.Forms.Button btnConvert;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.LinkLabel lnkSite;
		private System.Windows.Forms.OpenFileDialog dlgFile;
		private System.Windows.Forms.FolderBrowserDialog dlgFolder;
		private System.Windows.Forms.ListBox lstImages;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox lstFormats;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.ProgressBar progbar;
		private System.Windows.Forms.PictureBox preview;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Full paths of the queued files. Entry i belongs to lstImages item i, so both lists must
		/// be added to and cleared together or the indexes drift apart.
		/// </summary>
		private ArrayList dFiles = new ArrayList();

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		#region Private Methods
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.btnClearAll = new System.Windows.Forms.Button();
			this.btnAddImages = new System.Windows.Forms.Button();
			this.lstImages = new System.Windows.Forms.ListBox();
			this.preview = new System.Windows.Forms.PictureBox();
			this.btnTargetDir = new System.Windows.Forms.Button();
			this.btnConvert = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.lnkSite = new System.Windows.Forms.LinkLabel();
			this.dlgFile = new System.Windows.Forms.OpenFileDialog();
			this.dlgFolder = new System.Windows.Forms.FolderBrowserDialog();
			this.lstFormats = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.btnExit = new System.Windows.Forms.Button();
			this.progbar = new System.Windows.Forms.ProgressBar();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.btnClearAll,
																					this.btnAddImages,
																					this.lstImages,
																					this.preview});
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(280, 248);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = " Define Source ";
			// 
			// btnClearAll
			// 
			this.btnClearAll.Location = new System.Drawing.Point(8, 56);
			this.btnClearAll.Name = "btnClearAll";
			this.btnClearAll.Size = new System.Drawing.Size(88, 24);
			this.btnClearAll.TabIndex = 4;
			this.btnClearAll.Text = "Clear All";
			this.btnClearAll.Click += new System.EventHandler(this.btnClearAll_Click);
			// 
			// btnAddImages
			// 
			this.btnAddImages.Location = new System.Drawing.Point(8, 24);
			this.btnAddImages.Name = "btnAddImages";
			this.btnAddImages.Size = new System.Drawing.Size(88, 24);
			this.btnAddImages.TabIndex = 2;
			this.btnAddImages.Text = "Add Image(s)";
			this.btnAddImages.Click += new System.EventHandler(this.btnAddImages_Click);
			// 
			// lstImages
			// 
			this.lstImages.Location = new System.Drawing.Point(104, 16);
			this.lstImages.Name = "lstImages";
			this.lstImages.Size = new System.Drawing.Size(168, 225);
			this.lstImages.TabIndex = 0;
			this.lstImages.SelectedIndexChanged += new System.EventHandler(this.lstImages_SelectedIndexChanged);
			this.lstImages.DoubleClick += new System.EventHandler(this.lstImages_DoubleClick);
			// 
			// preview
			// 
			this.preview.Location = new System.Drawing.Point(16, 112);
			this.preview.Name = "preview";
			this.preview.Size = new System.Drawing.Size(75, 75);
			this.preview.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.preview.TabIndex = 10;
			this.preview.TabStop = false;
			// 
			// btnTargetDir
			// 
			this.btnTargetDir.Location = new System.Drawing.Point(304, 96);
			this.btnTargetDir.Name = "btnTargetDir";
			this.btnTargetDir.Size = new System.Drawing.Size(144, 32);
			this.btnTargetDir.TabIndex = 2;
			this.btnTargetDir.Text = "Target Directory?";
			this.btnTargetDir.Click += new System.EventHandler(this.btnTargetDir_Click);
			// 
			// btnConvert
			// 
			this.btnConvert.Enabled = false;
			this.btnConvert.Location = new System.Drawing.Point(304, 136);
			this.btnConvert.Name = "btnConvert";
			this.btnConvert.Size = new System.Drawing.Size(144, 32);
			this.btnConvert.TabIndex = 3;
			this.btnConvert.Text = "Convert";
			this.btnConvert.Click += new System.EventHandler(this.btnConvert_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(304, 224);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(144, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "By Jane Sample";
			// 
			// lnkSite
			// 
			this.lnkSite.Location = new System.Drawing.Point(304, 240);
			this.lnkSite.Name = "lnkSite";
			this.lnkSite.Size = new System.Drawing.Size(136, 16);
			this.lnkSite.TabIndex = 5;
			this.lnkSite.TabStop = true;
			this.lnkSite.Text = "http://www.imagetool.example";
			this.lnkSite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSite_LinkClicked);
			// 
			// dlgFile
			// 
			this.dlgFile.Filter = "All Images|*.jpg;*.gif;*.jpeg;*.png;*.bmp;*.wmf;*.tif;*.tiff;*.emf|All Files (*.*)" +
				"|*.*";
			this.dlgFile.Multiselect = true;
			this.dlgFile.Title = "Choose Images...";
			// 
			// lstFormats
			// 
			this.lstFormats.CausesValidation = false;
			this.lstFormats.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.lstFormats.Items.AddRange(new object[] {
															"PNG",
															"JPEG",
															"GIF",
															"BMP",
															"WMF",
															"EMF",
															"TIFF"});
			this.lstFormats.Location = new System.Drawing.Point(304, 64);
			this.lstFormats.Name = "lstFormats";
			this.lstFormats.Size = new System.Drawing.Size(144, 21);
			this.lstFormats.TabIndex = 6;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(304, 40);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(112, 16);
			this.label2.TabIndex = 7;
			this.label2.Text = "Convert Images to?";
			// 
			// btnExit
			// 
			this.btnExit.Location = new System.Drawing.Point(304, 192);
			this.btnExit.Name = "btnExit";
			this.btnExit.Size = new System.Drawing.Size(144, 24);
			this.btnExit.TabIndex = 8;
			this.btnExit.Text = "E&xit";
			this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
			// 
			// progbar
			// 
			this.progbar.Location = new System.Drawing.Point(304, 175);
			this.progbar.Name = "progbar";
			this.progbar.Size = new System.Drawing.Size(144, 11);
			this.progbar.TabIndex = 9;
			this.progbar.Visible = false;
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(464, 261);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.progbar,
																		  this.btnExit,
																		  this.label2,
																		  this.lstFormats,
																		  this.lnkSite,
																		  this.label1,
																		  this.btnConvert,
																		  this.btnTargetDir,
																		  this.groupBox1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Image Convert";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}



		//~~~~~user defined events~~~~~~~~

		/// <summary>
		/// Link click handler
		/// </summary>
		private void lnkSite_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Open("http://www.imagetool.example/");	
		}

		// On Linux a path or URL goes to the system's opener (xdg-utils), as one argument.
		private static void Open(string target)
		{
			// Off Unix, Process.Start hands the path or URL to the shell, which opens it with its
			// associated program.
			if(Environment.OSVersion.Platform == PlatformID.Unix)
				System.Diagnostics.Process.Start("xdg-open", "\"" + target + "\"");
			else
				System.Diagnostics.Process.Start(target);
		}

		/// <summary>
		/// Add Images Handler
		/// </summary>
		private void btnAddImages_Click(object sender, System.EventArgs e)
		{
			if(dlgFile.ShowDialog() == DialogResult.OK)
			{
				lstImages.BeginUpdate();
				// Files whose extension CheckExtension rejects are skipped silently, so
				// "notes.txt" picked through "All Files" enters neither list. Duplicates are not
				// checked, so adding one file twice queues it twice.
				foreach(string fn in dlgFile.FileNames)
					if(CheckExtension(System.IO.Path.GetExtension(fn)))
					{
						lstImages.Items.Add(System.IO.Path.GetFileName(fn));
						dFiles.Add(fn);
					}
				lstImages.EndUpdate();
				// A folder chosen before the images were added enables Convert as well.
				if(lstImages.Items.Count > 0 && btnTargetDir.Text != "Target Directory?")
					btnConvert.Enabled = true;
			}
		}

		/// <summary>
		/// Check to see if valid image file
		/// </summary>
		private bool CheckExtension(string extn)
		{
			// The comparison ignores case, so ".JPG" passes. A name with no extension yields an
			// empty extension and falls to false.
			switch(extn.ToLower())
			{
				case ".gif":
				case ".png":
				case ".jpg":
				case ".jpeg":
				case ".bmp":
				case ".wmf":
				case ".emf":
				case ".tif":
				case ".tiff":
					return true;
				default:
					return false;
			}
		}
		/// <summary>
		/// Load form, clear image lists
		/// </summary>
		private void MainForm_Load(object sender, System.EventArgs e)
		{
			lstImages.Items.Clear();
			dFiles.Clear();
			// Index 0 selects PNG, so a format is selected before Convert can run.
			lstFormats.SelectedIndex = 0;
		}
		/// <summary>
		/// Clear items
		/// </summary>
		private void btnClearAll_Click(object sender, System.EventArgs e)
		{
			lstImages.Items.Clear();
			dFiles.Clear();
			preview.Visible = false;
		}
		/// <summary>
		/// Add target folder 
		/// </summary>
		private void btnTargetDir_Click(object sender, System.EventArgs e)
		{
			if(dlgFolder.ShowDialog() == DialogResult.OK)
			{
				// The caption doubles as state. The exact text "Target Directory?" means no folder
				// is chosen yet, and the add and convert handlers compare against or restore that
				// string.
				btnTargetDir.Text = dlgFolder.SelectedPath;
				// Convert is enabled once a folder is chosen and at least one image is listed, in either order.
				if(lstImages.Items.Count > 0)
					btnConvert.Enabled = true;
			}
		}
		/// <summary>
		/// Convert all images
		/// </summary>
		private void btnConvert_Click(object sender, System.EventArgs e)
		{
			btnConvert.Enabled = false;
			progbar.Visible = true;
			progbar.Minimum = 0;
			// With N files the bar spans 0 to N. The loop sets i before each file, and the final
			// step jumps to N.
			progbar.Maximum = lstImages.Items.Count;
			progbar.Value = 0;
			preview.Visible = false;

			Image img;
			string dir = btnTargetDir.Text;
			// Drops a trailing separator, as on a drive root, so the join below adds exactly one.
			if(dir[dir.Length - 1] == System.IO.Path.DirectorySeparatorChar)
				dir = dir.Substring(0, dir.Length - 1);

			string fn = "";
			// The loop runs on the UI thread, so DoEvents lets the bar and controls repaint
			// between files.
			Application.DoEvents();
			for(int i=0; i < lstImages.Items.Count; i++)
			{
				progbar.Value = i;
				// Image.FromFile keeps the source file locked until the image is disposed.
				// Disposing org below releases the lock once the copy exists.
				img = Image.FromFile(dFiles[i].ToString());
				// For example, "photo.jpg" converted to PNG in folder "D:\out" is saved as
				// "D:\out\photo.PNG" (in "/home/out" as "/home/out/photo.PNG" on Linux).
				fn = dir + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileNameWithoutExtension(lstImages.Items[i].ToString()) + "." + lstFormats.Items[lstFormats.SelectedIndex].ToString();
				// libgdiplus saves indexed images (GIF, palette PNG) wrongly, so a 32-bit copy is saved.
				Image org = img;
				img = new Bitmap(org);
				org.Dispose();
				// The combo text is lowercased to match, so "JPEG" becomes "jpeg"; every combo
				// entry has a case here.
				switch (lstFormats.Items[lstFormats.SelectedIndex].ToString().ToLower())
				{
					case "gif":
						img.Save(fn, System.Drawing.Imaging.ImageFormat.Gif);
						break;
					case "png":
						img.Save(fn, System.Drawing.Imaging.ImageFormat.Png);
						break;
					case "jpeg":
						img.Save(fn, System.Drawing.Imaging.ImageFormat.Jpeg);
						break;
					case "tiff":
						img.Save(fn, System.Drawing.Imaging.ImageFormat.Tiff);
						break;
					case "wmf":
						img.Save(fn, System.Drawing.Imaging.ImageFormat.Wmf);
						break;
					case "bmp":
						img.Save(fn, System.Drawing.Imaging.ImageFormat.Bmp);
						break;
					case "emf":
						img.Save(fn, System.Drawing.Imaging.ImageFormat.Emf);
						break;
				}
				img.Dispose();
				Application.DoEvents();
			}
			progbar.Value = progbar.Maximum;
			MessageBox.Show("Image Conversions complete!");
			// After the batch, both lists and the caption are reset, so the next run needs new
			// images and a new folder. Convert stays disabled from the start of this handler until
			// then.
			dFiles.Clear();
			lstImages.Items.Clear();
			progbar.Value = 0;
			progbar.Visible = false;
			btnTargetDir.Text = "Target Directory?";

		}
		/// <summary>
		/// Exit
		/// </summary>
		private void btnExit_Click(object sender, System.EventArgs e)
		{
			dFiles.Clear();
			Application.Exit();
		}

		/// <summary>
		/// Image Preview Handler
		/// </summary>
		private void lstImages_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(lstImages.SelectedIndex != -1)
			{
				preview.Visible = true;
				Image	img1, img2;
				// The selected list index also indexes dFiles, because both lists are filled in
				// the same order.
				img1 = Image.FromFile(dFiles[lstImages.SelectedIndex].ToString().Trim());
				// The thumbnail is a separate image sized to the 75x75 box, so the full image can
				// be disposed right after.
				img2 = img1.GetThumbnailImage(75,75,null,System.IntPtr.Zero);
				// The previous thumbnail is disposed only after the new one is assigned, so the
				// box never holds a disposed image.
				Image old = preview.Image;
				preview.Image = img2;
				preview.Refresh();
				img1.Dispose();
				if(old != null)
					old.Dispose();
			}
			else
				preview.Visible = false;
		}
		/// <summary>
		/// Double clicking image list image opens it for viewing
		/// </summary>
		private void lstImages_DoubleClick(object sender, System.EventArgs e)
		{
			// Hands the full path, not the shown name, to Open, which opens it in the system's
			// default viewer.
			if(lstImages.SelectedIndex !=-1)
				Open(dFiles[lstImages.SelectedIndex].ToString());

		}

		#endregion

	

	}
}
