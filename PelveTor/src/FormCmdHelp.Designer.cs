namespace PelveTor
{
    partial class FormCmdHelp
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormCmdHelp));
            this.richTextHelpInfo = new System.Windows.Forms.RichTextBox();
            this.buttonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // richTextHelpInfo
            // 
            this.richTextHelpInfo.Location = new System.Drawing.Point(13, 13);
            this.richTextHelpInfo.Name = "richTextHelpInfo";
            this.richTextHelpInfo.ReadOnly = true;
            this.richTextHelpInfo.Size = new System.Drawing.Size(916, 701);
            this.richTextHelpInfo.TabIndex = 0;
            this.richTextHelpInfo.Text = resources.GetString("richTextHelpInfo.Text");
            // 
            // buttonClose
            // 
            this.buttonClose.Location = new System.Drawing.Point(854, 720);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 1;
            this.buttonClose.Text = "Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // FormCmdHelp
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(941, 753);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.richTextHelpInfo);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormCmdHelp";
            this.Text = "Command Line Help";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.RichTextBox richTextHelpInfo;
        private System.Windows.Forms.Button buttonClose;
    }
}
