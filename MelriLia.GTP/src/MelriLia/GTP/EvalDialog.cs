/*
 * Modal dialog that shows a status line and collects a serial number and key. ShowIt builds the
 * dialog, puts the status into StateLabel, blocks in ShowDialog, and after it returns copies the
 * trimmed text of both boxes into static fields exposed by Serial and Key. Being static, those
 * values belong to the most recent ShowIt call and are null before the first one.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using KeyMaker;

namespace MelriLia.GTP
{
	public class EvalDialog : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button CloseButton;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label StateLabel;
		private System.Windows.Forms.TextBox SerialNoText;
		private System.Windows.Forms.TextBox KeyText;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private static string serial;

		public static string Serial
		{
			get
			{
				return serial;
			}
		}

		private System.Windows.Forms.LinkLabel linkLabel1;
		private System.Windows.Forms.Timer timer1;

		private static string key;

		public static string Key
		{
			get
			{
				return key;
			}
		}

		/// <summary>
		/// The boxes are read after the dialog closes, so whatever they hold is returned, including
		/// the untouched placeholder text when nothing was pasted.
		/// </summary>
		public static void ShowIt(string aCurrentState)
		{
			EvalDialog e = new EvalDialog();
			e.StateLabel.Text = aCurrentState;
			e.ShowDialog();
			serial = e.SerialNoText.Text.Trim();
			key = e.KeyText.Text.Trim();
		}
		public EvalDialog()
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
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EvalDialog));
			this.CloseButton = new System.Windows.Forms.Button();
			this.button1 = new System.Windows.Forms.Button();
			this.StateLabel = new System.Windows.Forms.Label();
			this.SerialNoText = new System.Windows.Forms.TextBox();
			this.KeyText = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// CloseButton
			// 
			this.CloseButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.CloseButton.Location = new System.Drawing.Point(391, 210);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(85, 24);
			this.CloseButton.TabIndex = 0;
			this.CloseButton.Text = "Close";
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(13, 202);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(120, 32);
			this.button1.TabIndex = 1;
			this.button1.Text = "Get now!";
			this.button1.Visible = false;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// StateLabel
			// 
			this.StateLabel.BackColor = System.Drawing.Color.Transparent;
			this.StateLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.StateLabel.ForeColor = System.Drawing.Color.Maroon;
			this.StateLabel.Location = new System.Drawing.Point(11, 237);
			this.StateLabel.Name = "StateLabel";
			this.StateLabel.Size = new System.Drawing.Size(464, 24);
			this.StateLabel.TabIndex = 2;
			this.StateLabel.Text = "label1";
			// 
			// SerialNoText
			// 
			this.SerialNoText.Location = new System.Drawing.Point(12, 94);
			this.SerialNoText.Name = "SerialNoText";
			this.SerialNoText.Size = new System.Drawing.Size(200, 20);
			this.SerialNoText.TabIndex = 4;
			this.SerialNoText.Text = "<paste your serial number here>";
			this.SerialNoText.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// KeyText
			// 
			this.KeyText.Location = new System.Drawing.Point(12, 136);
			this.KeyText.Name = "KeyText";
			this.KeyText.Size = new System.Drawing.Size(200, 20);
			this.KeyText.TabIndex = 5;
			this.KeyText.Text = "<paste your key here>";
			this.KeyText.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// label2
			// 
			this.label2.BackColor = System.Drawing.Color.Transparent;
			this.label2.Location = new System.Drawing.Point(11, 75);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 16);
			this.label2.TabIndex = 6;
			this.label2.Text = "Serial no:";
			// 
			// label3
			// 
			this.label3.BackColor = System.Drawing.Color.Transparent;
			this.label3.Location = new System.Drawing.Point(12, 117);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(48, 16);
			this.label3.TabIndex = 7;
			this.label3.Text = "Key:";
			// 
			// linkLabel1
			// 
			this.linkLabel1.BackColor = System.Drawing.Color.Transparent;
			this.linkLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.linkLabel1.Location = new System.Drawing.Point(390, 191);
			this.linkLabel1.Name = "linkLabel1";
			this.linkLabel1.Size = new System.Drawing.Size(96, 16);
			this.linkLabel1.TabIndex = 8;
			this.linkLabel1.TabStop = true;
			this.linkLabel1.Text = "melriLia.example";
			this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			// 
			// EvalDialog
			// 
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = new System.Drawing.Size(486, 270);
			this.ControlBox = false;
			this.Controls.Add(this.linkLabel1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.KeyText);
			this.Controls.Add(this.SerialNoText);
			this.Controls.Add(this.StateLabel);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.CloseButton);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EvalDialog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "melriLia GTP.NET";
			this.Resize += new System.EventHandler(this.EvalDialog_Resize);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// Close ends ShowDialog, which lets ShowIt go on to read the boxes.
		/// </summary>
		private void CloseButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void EvalDialog_Resize(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Opens the shop page in the default browser; button1 starts hidden, so this runs only if
		/// it is made visible.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process.Start("http://www.melrilia.example/shop.htm");
		}

		/// <summary>
		/// Opens the product page in the default browser.
		/// </summary>
		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start("http://www.melrilia.example/gtpnet.htm");
		}
	}
}
