namespace FaceCooperation
{
    partial class PairingForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            message = new System.Windows.Forms.Label();
            nextButton = new System.Windows.Forms.Button();
            groupBox1 = new System.Windows.Forms.GroupBox();
            title = new System.Windows.Forms.Label();
            panel1 = new System.Windows.Forms.Panel();
            scanPictureBox = new System.Windows.Forms.PictureBox();
            paringPictureBox = new System.Windows.Forms.PictureBox();
            backButton = new System.Windows.Forms.Button();
            deleteButton = new System.Windows.Forms.Button();
            groupBox1.SuspendLayout();
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)scanPictureBox).BeginInit();
            ((System.ComponentModel.ISupportInitialize)paringPictureBox).BeginInit();
            SuspendLayout();
            // 
            // message
            // 
            message.AutoSize = true;
            message.Location = new System.Drawing.Point(3, 0);
            message.Name = "message";
            message.Size = new System.Drawing.Size(41, 21);
            message.TabIndex = 0;
            message.Text = "proc";
            // 
            // nextButton
            // 
            nextButton.Font = new System.Drawing.Font("Yu Gothic UI", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            nextButton.Location = new System.Drawing.Point(544, 392);
            nextButton.Name = "nextButton";
            nextButton.Size = new System.Drawing.Size(260, 52);
            nextButton.TabIndex = 1;
            nextButton.Text = "button1";
            nextButton.UseVisualStyleBackColor = true;
            nextButton.Click += nextButton_Click;
            // 
            // groupBox1
            // 
            groupBox1.BackColor = System.Drawing.SystemColors.Window;
            groupBox1.Controls.Add(title);
            groupBox1.Controls.Add(paringPictureBox);
            groupBox1.Controls.Add(panel1);
            groupBox1.Location = new System.Drawing.Point(12, 23);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(792, 363);
            groupBox1.TabIndex = 2;
            groupBox1.TabStop = false;
            // 
            // title
            // 
            title.AutoSize = true;
            title.Font = new System.Drawing.Font("Yu Gothic UI", 13.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 128);
            title.Location = new System.Drawing.Point(19, 18);
            title.Name = "title";
            title.Size = new System.Drawing.Size(50, 25);
            title.TabIndex = 1;
            title.Text = "proc";
            // 
            // panel1
            // 
            panel1.AutoScroll = true;
            panel1.Controls.Add(scanPictureBox);
            panel1.Controls.Add(message);
            panel1.Location = new System.Drawing.Point(16, 56);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(763, 304);
            panel1.TabIndex = 4;
            // 
            // scanPictureBox
            // 
            scanPictureBox.Image = Properties.Resources.Paring_CrAndCard;
            scanPictureBox.Location = new System.Drawing.Point(533, 97);
            scanPictureBox.Name = "scanPictureBox";
            scanPictureBox.Size = new System.Drawing.Size(228, 189);
            scanPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            scanPictureBox.TabIndex = 3;
            scanPictureBox.TabStop = false;
            scanPictureBox.Visible = false;
            // 
            // paringPictureBox
            // 
            paringPictureBox.Enabled = false;
            paringPictureBox.Image = Properties.Resources.Paring_PcAndCr;
            paringPictureBox.ImageLocation = "";
            paringPictureBox.Location = new System.Drawing.Point(549, 18);
            paringPictureBox.Name = "paringPictureBox";
            paringPictureBox.Size = new System.Drawing.Size(228, 188);
            paringPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            paringPictureBox.TabIndex = 2;
            paringPictureBox.TabStop = false;
            paringPictureBox.Visible = false;
            // 
            // backButton
            // 
            backButton.Font = new System.Drawing.Font("Yu Gothic UI", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            backButton.Location = new System.Drawing.Point(278, 392);
            backButton.Name = "backButton";
            backButton.Size = new System.Drawing.Size(260, 52);
            backButton.TabIndex = 3;
            backButton.Text = "キャンセルする";
            backButton.UseVisualStyleBackColor = true;
            backButton.Click += backButton_Click;
            // 
            // deleteButton
            // 
            deleteButton.BackColor = System.Drawing.Color.Pink;
            deleteButton.Cursor = System.Windows.Forms.Cursors.Default;
            deleteButton.Font = new System.Drawing.Font("Yu Gothic UI", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            deleteButton.Location = new System.Drawing.Point(12, 392);
            deleteButton.Name = "deleteButton";
            deleteButton.Size = new System.Drawing.Size(260, 52);
            deleteButton.TabIndex = 4;
            deleteButton.Text = "ペアリング解除";
            deleteButton.UseVisualStyleBackColor = false;
            deleteButton.Click += deleteButton_Click;
            // 
            // PairingForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(9F, 21F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.SystemColors.ActiveCaption;
            ClientSize = new System.Drawing.Size(818, 456);
            ControlBox = false;
            Controls.Add(deleteButton);
            Controls.Add(backButton);
            Controls.Add(nextButton);
            Controls.Add(groupBox1);
            Font = new System.Drawing.Font("Yu Gothic UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            Name = "PairingForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "スマホ用カードリーダーペアリング";
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)scanPictureBox).EndInit();
            ((System.ComponentModel.ISupportInitialize)paringPictureBox).EndInit();
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label message;
        private System.Windows.Forms.Button nextButton;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label title;
        private System.Windows.Forms.Button backButton;
        private System.Windows.Forms.Button deleteButton;
        private System.Windows.Forms.PictureBox paringPictureBox;
        private System.Windows.Forms.PictureBox scanPictureBox;
        private System.Windows.Forms.Panel panel1;
    }
}
