namespace TeltaTia
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;
        internal MenuDataGridView menu;
        private System.Windows.Forms.Panel pnlContent;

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
            this.menu = new TeltaTia.MenuDataGridView();
            this.pnlContent = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.menu)).BeginInit();
            this.SuspendLayout();
            // 
            // menu
            // 
            this.menu.AllowUserToAddRows = false;
            this.menu.AllowUserToDeleteRows = false;
            this.menu.AllowUserToResizeColumns = false;
            this.menu.AllowUserToResizeRows = false;
            this.menu.BackgroundColor = System.Drawing.Color.White;
            this.menu.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.menu.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.menu.ColumnHeadersVisible = false;
            this.menu.Dock = System.Windows.Forms.DockStyle.Left;
            this.menu.Location = new System.Drawing.Point(0, 0);
            this.menu.MultiSelect = false;
            this.menu.Name = "menu";
            this.menu.ReadOnly = true;
            this.menu.RowHeadersVisible = false;
            this.menu.RowTemplate.Height = 28;
            this.menu.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.menu.Size = new System.Drawing.Size(200, 350);
            this.menu.TabIndex = 0;
            this.menu.SelectionChanged += new System.EventHandler(this.menu_SelectionChanged);
            // 
            // pnlContent
            // 
            this.pnlContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlContent.Location = new System.Drawing.Point(200, 0);
            this.pnlContent.Margin = new System.Windows.Forms.Padding(0);
            this.pnlContent.Name = "pnlContent";
            this.pnlContent.Size = new System.Drawing.Size(700, 350);
            this.pnlContent.TabIndex = 1;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(900, 350);
            this.Controls.Add(this.pnlContent);
            this.Controls.Add(this.menu);
            this.MinimumSize = new System.Drawing.Size(700, 300);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TeltaTia";
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.menu)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
