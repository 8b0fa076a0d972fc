namespace ASCOM.FLICFW
{
    partial class SetupDialogForm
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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.wheelLabel = new System.Windows.Forms.Label();
            this.wheelComboBox = new System.Windows.Forms.ComboBox();
            this.filterGrid = new System.Windows.Forms.DataGridView();
            this.slotColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.nameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.offsetColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.filterGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // wheelLabel
            // 
            this.wheelLabel.AutoSize = true;
            this.wheelLabel.Location = new System.Drawing.Point(12, 15);
            this.wheelLabel.Name = "wheelLabel";
            this.wheelLabel.Size = new System.Drawing.Size(95, 13);
            this.wheelLabel.Text = "FLI filter wheel";
            // 
            // wheelComboBox
            // 
            this.wheelComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.wheelComboBox.Location = new System.Drawing.Point(113, 12);
            this.wheelComboBox.Name = "wheelComboBox";
            this.wheelComboBox.Size = new System.Drawing.Size(259, 21);
            this.wheelComboBox.SelectedIndexChanged += new System.EventHandler(this.wheelComboBox_SelectedIndexChanged);
            // 
            // filterGrid
            // 
            this.filterGrid.AllowUserToAddRows = false;
            this.filterGrid.AllowUserToDeleteRows = false;
            this.filterGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.slotColumn,
            this.nameColumn,
            this.offsetColumn});
            this.filterGrid.Location = new System.Drawing.Point(12, 45);
            this.filterGrid.Name = "filterGrid";
            this.filterGrid.RowHeadersVisible = false;
            this.filterGrid.Size = new System.Drawing.Size(360, 200);
            // 
            // slotColumn
            // 
            this.slotColumn.HeaderText = "Slot";
            this.slotColumn.Name = "slotColumn";
            this.slotColumn.ReadOnly = true;
            this.slotColumn.Width = 50;
            // 
            // nameColumn
            // 
            this.nameColumn.HeaderText = "Filter name";
            this.nameColumn.Name = "nameColumn";
            this.nameColumn.Width = 200;
            // 
            // offsetColumn
            // 
            this.offsetColumn.HeaderText = "Focus offset";
            this.offsetColumn.Name = "offsetColumn";
            this.offsetColumn.Width = 90;
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(216, 257);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(297, 257);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.Text = "Cancel";
            // 
            // SetupDialogForm
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(384, 292);
            this.Controls.Add(this.wheelLabel);
            this.Controls.Add(this.wheelComboBox);
            this.Controls.Add(this.filterGrid);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupDialogForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FLI CFW Setup";
            ((System.ComponentModel.ISupportInitialize)(this.filterGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label wheelLabel;
        private System.Windows.Forms.ComboBox wheelComboBox;
        private System.Windows.Forms.DataGridView filterGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn slotColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn nameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn offsetColumn;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
