/*
 * Small host program: Main runs Form1, and on load the form runs the evaluation check, shows the
 * registration dialog and closes itself. Closing the only form ends Application.Run, so the
 * program exits once the dialog is dismissed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace MelriLia.GTP
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button buttonreg;
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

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
			this.buttonreg = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// buttonreg
			// 
			this.buttonreg.Location = new System.Drawing.Point(64, 72);
			this.buttonreg.Name = "buttonreg";
			this.buttonreg.Size = new System.Drawing.Size(160, 88);
			this.buttonreg.TabIndex = 0;
			this.buttonreg.Text = "Register GTP.NET";
			this.buttonreg.Click += new System.EventHandler(this.buttonreg_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Controls.Add(this.buttonreg);
			this.Name = "Form1";
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void buttonreg_Click(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// InitEvaluation skips the design-time gate in StartLicProcess, so the cookie is read or
		/// created here even at runtime. Its status must be set before ShowRegDialog builds its
		/// text, and an exception from it is not caught here.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			LicenseProvider.InitEvaluation();
			LicenseProvider.ShowRegDialog();
			Close();
		}
	}
}
