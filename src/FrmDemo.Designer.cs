namespace QFile
{
    partial class FrmDemo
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
            listView1 = new System.Windows.Forms.ListView();
            button1 = new System.Windows.Forms.Button();
            txtSearch = new SearchBar();
            statusStrip1 = new System.Windows.Forms.StatusStrip();
            SuspendLayout();
            // 
            // listView1
            // 
            listView1.HideSelection = false;
            listView1.Location = new System.Drawing.Point(56, 135);
            listView1.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            listView1.Name = "listView1";
            listView1.Size = new System.Drawing.Size(661, 288);
            listView1.TabIndex = 0;
            listView1.UseCompatibleStateImageBehavior = false;
            // 
            // button1
            // 
            button1.Location = new System.Drawing.Point(792, 260);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(136, 77);
            button1.TabIndex = 1;
            button1.Text = "button1";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // txtSearch
            // 
            txtSearch.BackColor = System.Drawing.Color.White;
            txtSearch.ForeColor = System.Drawing.SystemColors.ControlText;
            txtSearch.Location = new System.Drawing.Point(777, 159);
            txtSearch.MinimumSize = new System.Drawing.Size(80, 26);
            txtSearch.Name = "txtSearch";
            txtSearch.Padding = new System.Windows.Forms.Padding(28, 4, 28, 4);
            txtSearch.PlaceholderText = "搜索文件";
            txtSearch.Size = new System.Drawing.Size(233, 30);
            txtSearch.TabIndex = 2;
            txtSearch.Load += txtSearch_Load;
            // 
            // statusStrip1
            // 
            statusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            statusStrip1.Location = new System.Drawing.Point(0, 540);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new System.Drawing.Size(1067, 22);
            statusStrip1.TabIndex = 3;
            statusStrip1.Text = "statusStrip1";
            // 
            // FrmDemo
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1067, 562);
            Controls.Add(statusStrip1);
            Controls.Add(txtSearch);
            Controls.Add(button1);
            Controls.Add(listView1);
            Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            Name = "FrmDemo";
            Text = "FrmDemo";
            Load += FrmDemo_Load_1;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.Button button1;
        private SearchBar txtSearch;
        private BreadcrumbBar breadcrumbBar;
        private System.Windows.Forms.StatusStrip statusStrip1;
    }
}
