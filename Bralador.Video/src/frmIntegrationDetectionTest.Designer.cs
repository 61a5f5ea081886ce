namespace Bralador.Video
{
	partial class frmIntegrationDetectionTest
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.button1 = new System.Windows.Forms.Button();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.button2 = new System.Windows.Forms.Button();
			this.lblFrames = new System.Windows.Forms.Label();
			this.lblVarianceAll = new System.Windows.Forms.Label();
			this.pbFrame = new System.Windows.Forms.PictureBox();
			this.lblTitleAll = new System.Windows.Forms.Label();
			this.lblTitle2 = new System.Windows.Forms.Label();
			this.lblVariance2 = new System.Windows.Forms.Label();
			this.pbox2 = new System.Windows.Forms.PictureBox();
			this.lblTitle4 = new System.Windows.Forms.Label();
			this.lblVariance4 = new System.Windows.Forms.Label();
			this.pbox4 = new System.Windows.Forms.PictureBox();
			this.lblTitle8 = new System.Windows.Forms.Label();
			this.lblVariance8 = new System.Windows.Forms.Label();
			this.pbox8 = new System.Windows.Forms.PictureBox();
			this.lblTitle16 = new System.Windows.Forms.Label();
			this.lblVariance16 = new System.Windows.Forms.Label();
			this.pbox16 = new System.Windows.Forms.PictureBox();
			this.lblTitle32 = new System.Windows.Forms.Label();
			this.lblVariance32 = new System.Windows.Forms.Label();
			this.pbox32 = new System.Windows.Forms.PictureBox();
			this.lblTitle64 = new System.Windows.Forms.Label();
			this.lblVariance64 = new System.Windows.Forms.Label();
			this.pbox64 = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbFrame)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox2)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox4)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox8)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox16)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox32)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox64)).BeginInit();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(359, 1);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(30, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = ">";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// pictureBox
			// 
			this.pictureBox.Location = new System.Drawing.Point(13, 25);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(266, 56);
			this.pictureBox.TabIndex = 1;
			this.pictureBox.TabStop = false;
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(296, 1);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(30, 23);
			this.button2.TabIndex = 2;
			this.button2.Text = "<";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// lblFrames
			// 
			this.lblFrames.AutoSize = true;
			this.lblFrames.Location = new System.Drawing.Point(334, 6);
			this.lblFrames.Name = "lblFrames";
			this.lblFrames.Size = new System.Drawing.Size(19, 13);
			this.lblFrames.TabIndex = 3;
			this.lblFrames.Text = "12";
			// 
			// lblVarianceAll
			// 
			this.lblVarianceAll.Location = new System.Drawing.Point(181, 9);
			this.lblVarianceAll.Name = "lblVarianceAll";
			this.lblVarianceAll.Size = new System.Drawing.Size(98, 13);
			this.lblVarianceAll.TabIndex = 4;
			this.lblVarianceAll.Text = "sigma";
			this.lblVarianceAll.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// pbFrame
			// 
			this.pbFrame.Location = new System.Drawing.Point(296, 30);
			this.pbFrame.Name = "pbFrame";
			this.pbFrame.Size = new System.Drawing.Size(735, 527);
			this.pbFrame.TabIndex = 5;
			this.pbFrame.TabStop = false;
			// 
			// lblTitleAll
			// 
			this.lblTitleAll.AutoSize = true;
			this.lblTitleAll.Location = new System.Drawing.Point(12, 9);
			this.lblTitleAll.Name = "lblTitleAll";
			this.lblTitleAll.Size = new System.Drawing.Size(35, 13);
			this.lblTitleAll.TabIndex = 6;
			this.lblTitleAll.Text = "label1";
			// 
			// lblTitle2
			// 
			this.lblTitle2.AutoSize = true;
			this.lblTitle2.Location = new System.Drawing.Point(11, 88);
			this.lblTitle2.Name = "lblTitle2";
			this.lblTitle2.Size = new System.Drawing.Size(35, 13);
			this.lblTitle2.TabIndex = 9;
			this.lblTitle2.Text = "label1";
			// 
			// lblVariance2
			// 
			this.lblVariance2.Location = new System.Drawing.Point(180, 88);
			this.lblVariance2.Name = "lblVariance2";
			this.lblVariance2.Size = new System.Drawing.Size(98, 13);
			this.lblVariance2.TabIndex = 8;
			this.lblVariance2.Text = "sigma";
			this.lblVariance2.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// pbox2
			// 
			this.pbox2.Location = new System.Drawing.Point(12, 104);
			this.pbox2.Name = "pbox2";
			this.pbox2.Size = new System.Drawing.Size(266, 56);
			this.pbox2.TabIndex = 7;
			this.pbox2.TabStop = false;
			// 
			// lblTitle4
			// 
			this.lblTitle4.AutoSize = true;
			this.lblTitle4.Location = new System.Drawing.Point(11, 170);
			this.lblTitle4.Name = "lblTitle4";
			this.lblTitle4.Size = new System.Drawing.Size(35, 13);
			this.lblTitle4.TabIndex = 12;
			this.lblTitle4.Text = "label1";
			// 
			// lblVariance4
			// 
			this.lblVariance4.Location = new System.Drawing.Point(180, 170);
			this.lblVariance4.Name = "lblVariance4";
			this.lblVariance4.Size = new System.Drawing.Size(98, 13);
			this.lblVariance4.TabIndex = 11;
			this.lblVariance4.Text = "sigma";
			this.lblVariance4.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// pbox4
			// 
			this.pbox4.Location = new System.Drawing.Point(12, 186);
			this.pbox4.Name = "pbox4";
			this.pbox4.Size = new System.Drawing.Size(266, 56);
			this.pbox4.TabIndex = 10;
			this.pbox4.TabStop = false;
			// 
			// lblTitle8
			// 
			this.lblTitle8.AutoSize = true;
			this.lblTitle8.Location = new System.Drawing.Point(11, 250);
			this.lblTitle8.Name = "lblTitle8";
			this.lblTitle8.Size = new System.Drawing.Size(35, 13);
			this.lblTitle8.TabIndex = 15;
			this.lblTitle8.Text = "label1";
			// 
			// lblVariance8
			// 
			this.lblVariance8.Location = new System.Drawing.Point(180, 250);
			this.lblVariance8.Name = "lblVariance8";
			this.lblVariance8.Size = new System.Drawing.Size(98, 13);
			this.lblVariance8.TabIndex = 14;
			this.lblVariance8.Text = "sigma";
			this.lblVariance8.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// pbox8
			// 
			this.pbox8.Location = new System.Drawing.Point(12, 266);
			this.pbox8.Name = "pbox8";
			this.pbox8.Size = new System.Drawing.Size(266, 56);
			this.pbox8.TabIndex = 13;
			this.pbox8.TabStop = false;
			// 
			// lblTitle16
			// 
			this.lblTitle16.AutoSize = true;
			this.lblTitle16.Location = new System.Drawing.Point(11, 331);
			this.lblTitle16.Name = "lblTitle16";
			this.lblTitle16.Size = new System.Drawing.Size(35, 13);
			this.lblTitle16.TabIndex = 18;
			this.lblTitle16.Text = "label1";
			// 
			// lblVariance16
			// 
			this.lblVariance16.Location = new System.Drawing.Point(180, 331);
			this.lblVariance16.Name = "lblVariance16";
			this.lblVariance16.Size = new System.Drawing.Size(98, 13);
			this.lblVariance16.TabIndex = 17;
			this.lblVariance16.Text = "sigma";
			this.lblVariance16.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// pbox16
			// 
			this.pbox16.Location = new System.Drawing.Point(12, 347);
			this.pbox16.Name = "pbox16";
			this.pbox16.Size = new System.Drawing.Size(266, 56);
			this.pbox16.TabIndex = 16;
			this.pbox16.TabStop = false;
			// 
			// lblTitle32
			// 
			this.lblTitle32.AutoSize = true;
			this.lblTitle32.Location = new System.Drawing.Point(11, 409);
			this.lblTitle32.Name = "lblTitle32";
			this.lblTitle32.Size = new System.Drawing.Size(35, 13);
			this.lblTitle32.TabIndex = 21;
			this.lblTitle32.Text = "label1";
			// 
			// lblVariance32
			// 
			this.lblVariance32.Location = new System.Drawing.Point(180, 409);
			this.lblVariance32.Name = "lblVariance32";
			this.lblVariance32.Size = new System.Drawing.Size(98, 13);
			this.lblVariance32.TabIndex = 20;
			this.lblVariance32.Text = "sigma";
			this.lblVariance32.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// pbox32
			// 
			this.pbox32.Location = new System.Drawing.Point(12, 425);
			this.pbox32.Name = "pbox32";
			this.pbox32.Size = new System.Drawing.Size(266, 56);
			this.pbox32.TabIndex = 19;
			this.pbox32.TabStop = false;
			// 
			// lblTitle64
			// 
			this.lblTitle64.AutoSize = true;
			this.lblTitle64.Location = new System.Drawing.Point(12, 485);
			this.lblTitle64.Name = "lblTitle64";
			this.lblTitle64.Size = new System.Drawing.Size(35, 13);
			this.lblTitle64.TabIndex = 24;
			this.lblTitle64.Text = "label1";
			// 
			// lblVariance64
			// 
			this.lblVariance64.Location = new System.Drawing.Point(181, 485);
			this.lblVariance64.Name = "lblVariance64";
			this.lblVariance64.Size = new System.Drawing.Size(98, 13);
			this.lblVariance64.TabIndex = 23;
			this.lblVariance64.Text = "sigma";
			this.lblVariance64.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// pbox64
			// 
			this.pbox64.Location = new System.Drawing.Point(13, 501);
			this.pbox64.Name = "pbox64";
			this.pbox64.Size = new System.Drawing.Size(266, 56);
			this.pbox64.TabIndex = 22;
			this.pbox64.TabStop = false;
			// 
			// frmIntegrationDetectionTest
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1058, 569);
			this.Controls.Add(this.lblTitle64);
			this.Controls.Add(this.lblVariance64);
			this.Controls.Add(this.pbox64);
			this.Controls.Add(this.lblTitle32);
			this.Controls.Add(this.lblVariance32);
			this.Controls.Add(this.pbox32);
			this.Controls.Add(this.lblTitle16);
			this.Controls.Add(this.lblVariance16);
			this.Controls.Add(this.pbox16);
			this.Controls.Add(this.lblTitle8);
			this.Controls.Add(this.lblVariance8);
			this.Controls.Add(this.pbox8);
			this.Controls.Add(this.lblTitle4);
			this.Controls.Add(this.lblVariance4);
			this.Controls.Add(this.pbox4);
			this.Controls.Add(this.lblTitle2);
			this.Controls.Add(this.lblVariance2);
			this.Controls.Add(this.pbox2);
			this.Controls.Add(this.lblTitleAll);
			this.Controls.Add(this.pbFrame);
			this.Controls.Add(this.lblVarianceAll);
			this.Controls.Add(this.lblFrames);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.button1);
			this.Name = "frmIntegrationDetection";
			this.Text = "frmIntegrationDetection";
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbFrame)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox2)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox4)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox8)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox16)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox32)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbox64)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Label lblFrames;
		private System.Windows.Forms.Label lblVarianceAll;
		private System.Windows.Forms.PictureBox pbFrame;
		private System.Windows.Forms.Label lblTitleAll;
		private System.Windows.Forms.Label lblTitle2;
		private System.Windows.Forms.Label lblVariance2;
		private System.Windows.Forms.PictureBox pbox2;
		private System.Windows.Forms.Label lblTitle4;
		private System.Windows.Forms.Label lblVariance4;
		private System.Windows.Forms.PictureBox pbox4;
		private System.Windows.Forms.Label lblTitle8;
		private System.Windows.Forms.Label lblVariance8;
		private System.Windows.Forms.PictureBox pbox8;
		private System.Windows.Forms.Label lblTitle16;
		private System.Windows.Forms.Label lblVariance16;
		private System.Windows.Forms.PictureBox pbox16;
		private System.Windows.Forms.Label lblTitle32;
		private System.Windows.Forms.Label lblVariance32;
		private System.Windows.Forms.PictureBox pbox32;
		private System.Windows.Forms.Label lblTitle64;
		private System.Windows.Forms.Label lblVariance64;
		private System.Windows.Forms.PictureBox pbox64;
	}
}
