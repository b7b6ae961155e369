namespace FolderSync.Forms
{
    partial class SyncOptionsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose ( bool disposing )
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code


        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( SyncOptionsForm ) );

            this.buttonCancel = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labelDescription = new System.Windows.Forms.Label();
            this.comboBoxRightNewer = new System.Windows.Forms.ComboBox();
            this.labelRightNewer = new System.Windows.Forms.Label();
            this.comboBoxLeftNewer = new System.Windows.Forms.ComboBox();
            this.labelLeftNewer = new System.Windows.Forms.Label();
            this.comboBoxOnlyRight = new System.Windows.Forms.ComboBox();
            this.labelOnlyRight = new System.Windows.Forms.Label();
            this.comboBoxOnlyLeft = new System.Windows.Forms.ComboBox();
            this.labelOnlyLeft = new System.Windows.Forms.Label();
            this.radioButtonMirror = new System.Windows.Forms.RadioButton();
            this.radioButtonMirrorUpdate = new System.Windows.Forms.RadioButton();
            this.radioButtonUpdate = new System.Windows.Forms.RadioButton();
            this.radioButtonBidirectional = new System.Windows.Forms.RadioButton();
            this.radioButtonCustomized = new System.Windows.Forms.RadioButton();
            this.buttonOK = new System.Windows.Forms.Button();
            this.checkBoxCompare = new System.Windows.Forms.CheckBox();
            this.linkLabelHelpHash = new System.Windows.Forms.LinkLabel();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonFilter = new System.Windows.Forms.Button();
            this.labelFilter = new System.Windows.Forms.Label();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.checkBoxExcludeOldFiles = new System.Windows.Forms.CheckBox();
            this.numericUpDownExcludeOldFiles = new System.Windows.Forms.NumericUpDown();
            this.comboBoxExcludeOldFiles = new System.Windows.Forms.ComboBox();
            this.groupBox1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownExcludeOldFiles)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point( 485, 356 );
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size( 75, 23 );
            this.buttonCancel.TabIndex = 10;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler( this.buttonCancel_Click );
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add( this.labelDescription );
            this.groupBox1.Controls.Add( this.comboBoxRightNewer );
            this.groupBox1.Controls.Add( this.labelRightNewer );
            this.groupBox1.Controls.Add( this.comboBoxLeftNewer );
            this.groupBox1.Controls.Add( this.labelLeftNewer );
            this.groupBox1.Controls.Add( this.comboBoxOnlyRight );
            this.groupBox1.Controls.Add( this.labelOnlyRight );
            this.groupBox1.Controls.Add( this.comboBoxOnlyLeft );
            this.groupBox1.Controls.Add( this.labelOnlyLeft );
            this.groupBox1.Location = new System.Drawing.Point( 172, 12 );
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size( 388, 198 );
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            // 
            // labelDescription
            // 
            this.labelDescription.Location = new System.Drawing.Point( 6, 16 );
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size( 375, 33 );
            this.labelDescription.TabIndex = 0;
            this.labelDescription.Text = "Description";
            // 
            // comboBoxRightNewer
            // 
            this.comboBoxRightNewer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRightNewer.FormattingEnabled = true;
            this.comboBoxRightNewer.Location = new System.Drawing.Point( 235, 153 );
            this.comboBoxRightNewer.Name = "comboBoxRightNewer";
            this.comboBoxRightNewer.Size = new System.Drawing.Size( 146, 21 );
            this.comboBoxRightNewer.TabIndex = 8;
            // 
            // labelRightNewer
            // 
            this.labelRightNewer.Location = new System.Drawing.Point( 6, 156 );
            this.labelRightNewer.Name = "labelRightNewer";
            this.labelRightNewer.Size = new System.Drawing.Size( 223, 13 );
            this.labelRightNewer.TabIndex = 7;
            this.labelRightNewer.Text = "The right side file is newer";
            this.labelRightNewer.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // comboBoxLeftNewer
            // 
            this.comboBoxLeftNewer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxLeftNewer.FormattingEnabled = true;
            this.comboBoxLeftNewer.Location = new System.Drawing.Point( 235, 122 );
            this.comboBoxLeftNewer.Name = "comboBoxLeftNewer";
            this.comboBoxLeftNewer.Size = new System.Drawing.Size( 146, 21 );
            this.comboBoxLeftNewer.TabIndex = 6;
            // 
            // labelLeftNewer
            // 
            this.labelLeftNewer.Location = new System.Drawing.Point( 6, 125 );
            this.labelLeftNewer.Name = "labelLeftNewer";
            this.labelLeftNewer.Size = new System.Drawing.Size( 223, 13 );
            this.labelLeftNewer.TabIndex = 5;
            this.labelLeftNewer.Text = "The left side file is newer";
            this.labelLeftNewer.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // comboBoxOnlyRight
            // 
            this.comboBoxOnlyRight.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxOnlyRight.FormattingEnabled = true;
            this.comboBoxOnlyRight.Location = new System.Drawing.Point( 235, 88 );
            this.comboBoxOnlyRight.Name = "comboBoxOnlyRight";
            this.comboBoxOnlyRight.Size = new System.Drawing.Size( 146, 21 );
            this.comboBoxOnlyRight.TabIndex = 4;
            // 
            // labelOnlyRight
            // 
            this.labelOnlyRight.Location = new System.Drawing.Point( 6, 91 );
            this.labelOnlyRight.Name = "labelOnlyRight";
            this.labelOnlyRight.Size = new System.Drawing.Size( 223, 13 );
            this.labelOnlyRight.TabIndex = 3;
            this.labelOnlyRight.Text = "The element only exists on the right side:";
            this.labelOnlyRight.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // comboBoxOnlyLeft
            // 
            this.comboBoxOnlyLeft.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxOnlyLeft.FormattingEnabled = true;
            this.comboBoxOnlyLeft.Location = new System.Drawing.Point( 235, 54 );
            this.comboBoxOnlyLeft.Name = "comboBoxOnlyLeft";
            this.comboBoxOnlyLeft.Size = new System.Drawing.Size( 146, 21 );
            this.comboBoxOnlyLeft.TabIndex = 2;
            // 
            // labelOnlyLeft
            // 
            this.labelOnlyLeft.Location = new System.Drawing.Point( 6, 57 );
            this.labelOnlyLeft.Name = "labelOnlyLeft";
            this.labelOnlyLeft.Size = new System.Drawing.Size( 223, 13 );
            this.labelOnlyLeft.TabIndex = 1;
            this.labelOnlyLeft.Text = "The element only exists on the left side:";
            this.labelOnlyLeft.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // radioButtonMirror
            // 
            this.radioButtonMirror.Appearance = System.Windows.Forms.Appearance.Button;
            this.radioButtonMirror.Location = new System.Drawing.Point( 12, 12 );
            this.radioButtonMirror.Name = "radioButtonMirror";
            this.radioButtonMirror.Size = new System.Drawing.Size( 154, 30 );
            this.radioButtonMirror.TabIndex = 0;
            this.radioButtonMirror.TabStop = true;
            this.radioButtonMirror.Tag = "0";
            this.radioButtonMirror.Text = "Mirror";
            this.radioButtonMirror.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.radioButtonMirror.UseVisualStyleBackColor = true;
            // 
            // radioButtonMirrorUpdate
            // 
            this.radioButtonMirrorUpdate.Appearance = System.Windows.Forms.Appearance.Button;
            this.radioButtonMirrorUpdate.Location = new System.Drawing.Point( 12, 48 );
            this.radioButtonMirrorUpdate.Name = "radioButtonMirrorUpdate";
            this.radioButtonMirrorUpdate.Size = new System.Drawing.Size( 154, 30 );
            this.radioButtonMirrorUpdate.TabIndex = 1;
            this.radioButtonMirrorUpdate.TabStop = true;
            this.radioButtonMirrorUpdate.Tag = "1";
            this.radioButtonMirrorUpdate.Text = "Mirror update";
            this.radioButtonMirrorUpdate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.radioButtonMirrorUpdate.UseVisualStyleBackColor = true;
            // 
            // radioButtonUpdate
            // 
            this.radioButtonUpdate.Appearance = System.Windows.Forms.Appearance.Button;
            this.radioButtonUpdate.Location = new System.Drawing.Point( 12, 84 );
            this.radioButtonUpdate.Name = "radioButtonUpdate";
            this.radioButtonUpdate.Size = new System.Drawing.Size( 154, 30 );
            this.radioButtonUpdate.TabIndex = 2;
            this.radioButtonUpdate.TabStop = true;
            this.radioButtonUpdate.Tag = "2";
            this.radioButtonUpdate.Text = "Update";
            this.radioButtonUpdate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.radioButtonUpdate.UseVisualStyleBackColor = true;
            // 
            // radioButtonBidirectional
            // 
            this.radioButtonBidirectional.Appearance = System.Windows.Forms.Appearance.Button;
            this.radioButtonBidirectional.Location = new System.Drawing.Point( 12, 120 );
            this.radioButtonBidirectional.Name = "radioButtonBidirectional";
            this.radioButtonBidirectional.Size = new System.Drawing.Size( 154, 30 );
            this.radioButtonBidirectional.TabIndex = 3;
            this.radioButtonBidirectional.TabStop = true;
            this.radioButtonBidirectional.Tag = "3";
            this.radioButtonBidirectional.Text = "Bidirectional";
            this.radioButtonBidirectional.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.radioButtonBidirectional.UseVisualStyleBackColor = true;
            // 
            // radioButtonCustomized
            // 
            this.radioButtonCustomized.Appearance = System.Windows.Forms.Appearance.Button;
            this.radioButtonCustomized.Location = new System.Drawing.Point( 12, 156 );
            this.radioButtonCustomized.Name = "radioButtonCustomized";
            this.radioButtonCustomized.Size = new System.Drawing.Size( 154, 30 );
            this.radioButtonCustomized.TabIndex = 4;
            this.radioButtonCustomized.TabStop = true;
            this.radioButtonCustomized.Tag = "4";
            this.radioButtonCustomized.Text = "Customized";
            this.radioButtonCustomized.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.radioButtonCustomized.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point( 407, 356 );
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size( 75, 23 );
            this.buttonOK.TabIndex = 9;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler( this.buttonOK_Click );
            // 
            // checkBoxCompare
            // 
            this.checkBoxCompare.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.checkBoxCompare.Location = new System.Drawing.Point( 3, 3 );
            this.checkBoxCompare.MaximumSize = new System.Drawing.Size( 388, 40 );
            this.checkBoxCompare.Name = "checkBoxCompare";
            this.checkBoxCompare.Size = new System.Drawing.Size( 388, 40 );
            this.checkBoxCompare.TabIndex = 0;
            this.checkBoxCompare.Text = "Compare the files content to check if the files are equal when it is possible (Has" +
    "h comparison)";
            this.checkBoxCompare.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.checkBoxCompare.UseVisualStyleBackColor = true;
            // 
            // linkLabelHelpHash
            // 
            this.linkLabelHelpHash.AutoSize = true;
            this.linkLabelHelpHash.Location = new System.Drawing.Point( 18, 46 );
            this.linkLabelHelpHash.Margin = new System.Windows.Forms.Padding( 18, 0, 3, 0 );
            this.linkLabelHelpHash.Name = "linkLabelHelpHash";
            this.linkLabelHelpHash.Size = new System.Drawing.Size( 29, 13 );
            this.linkLabelHelpHash.TabIndex = 1;
            this.linkLabelHelpHash.TabStop = true;
            this.linkLabelHelpHash.Text = "Help";
            this.linkLabelHelpHash.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler( this.linkLabelHelpHash_LinkClicked );
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add( this.checkBoxCompare );
            this.flowLayoutPanel1.Controls.Add( this.linkLabelHelpHash );
            this.flowLayoutPanel1.Location = new System.Drawing.Point( 172, 249 );
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size( 388, 65 );
            this.flowLayoutPanel1.TabIndex = 8;
            // 
            // buttonFilter
            // 
            this.buttonFilter.Location = new System.Drawing.Point( 175, 217 );
            this.buttonFilter.Name = "buttonFilter";
            this.buttonFilter.Size = new System.Drawing.Size( 75, 23 );
            this.buttonFilter.TabIndex = 6;
            this.buttonFilter.Text = "button1";
            this.buttonFilter.UseVisualStyleBackColor = true;
            this.buttonFilter.Click += new System.EventHandler( this.buttonFilter_Click );
            // 
            // labelFilter
            // 
            this.labelFilter.Location = new System.Drawing.Point( 256, 222 );
            this.labelFilter.Name = "labelFilter";
            this.labelFilter.Size = new System.Drawing.Size( 304, 18 );
            this.labelFilter.TabIndex = 7;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle() );
            this.tableLayoutPanel1.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle() );
            this.tableLayoutPanel1.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle() );
            this.tableLayoutPanel1.Controls.Add( this.checkBoxExcludeOldFiles, 0, 0 );
            this.tableLayoutPanel1.Controls.Add( this.numericUpDownExcludeOldFiles, 1, 0 );
            this.tableLayoutPanel1.Controls.Add( this.comboBoxExcludeOldFiles, 2, 0 );
            this.tableLayoutPanel1.Location = new System.Drawing.Point( 172, 319 );
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Percent, 100F ) );
            this.tableLayoutPanel1.Size = new System.Drawing.Size( 381, 29 );
            this.tableLayoutPanel1.TabIndex = 11;
            // 
            // checkBoxExcludeOldFiles
            // 
            this.checkBoxExcludeOldFiles.AutoSize = true;
            this.checkBoxExcludeOldFiles.Location = new System.Drawing.Point( 3, 3 );
            this.checkBoxExcludeOldFiles.Name = "checkBoxExcludeOldFiles";
            this.checkBoxExcludeOldFiles.Size = new System.Drawing.Size( 135, 17 );
            this.checkBoxExcludeOldFiles.TabIndex = 0;
            this.checkBoxExcludeOldFiles.Text = "Exclude files older than";
            this.checkBoxExcludeOldFiles.UseVisualStyleBackColor = true;
            // 
            // numericUpDownExcludeOldFiles
            // 
            this.numericUpDownExcludeOldFiles.Location = new System.Drawing.Point( 144, 3 );
            this.numericUpDownExcludeOldFiles.Maximum = new decimal( new int[] {
            1410065408,
            2,
            0,
            0} );
            this.numericUpDownExcludeOldFiles.Minimum = new decimal( new int[] {
            1,
            0,
            0,
            0} );
            this.numericUpDownExcludeOldFiles.Name = "numericUpDownExcludeOldFiles";
            this.numericUpDownExcludeOldFiles.Size = new System.Drawing.Size( 62, 20 );
            this.numericUpDownExcludeOldFiles.TabIndex = 1;
            this.numericUpDownExcludeOldFiles.Value = new decimal( new int[] {
            1,
            0,
            0,
            0} );
            // 
            // comboBoxExcludeOldFiles
            // 
            this.comboBoxExcludeOldFiles.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxExcludeOldFiles.FormattingEnabled = true;
            this.comboBoxExcludeOldFiles.Location = new System.Drawing.Point( 212, 3 );
            this.comboBoxExcludeOldFiles.Name = "comboBoxExcludeOldFiles";
            this.comboBoxExcludeOldFiles.Size = new System.Drawing.Size( 108, 21 );
            this.comboBoxExcludeOldFiles.TabIndex = 2;
            // 
            // SyncOptionsForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size( 572, 391 );
            this.Controls.Add( this.tableLayoutPanel1 );
            this.Controls.Add( this.labelFilter );
            this.Controls.Add( this.buttonFilter );
            this.Controls.Add( this.flowLayoutPanel1 );
            this.Controls.Add( this.buttonOK );
            this.Controls.Add( this.radioButtonCustomized );
            this.Controls.Add( this.radioButtonBidirectional );
            this.Controls.Add( this.radioButtonUpdate );
            this.Controls.Add( this.radioButtonMirrorUpdate );
            this.Controls.Add( this.radioButtonMirror );
            this.Controls.Add( this.groupBox1 );
            this.Controls.Add( this.buttonCancel );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject( "$this.Icon" )));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSyncConfig";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Configurate";
            this.Shown += new System.EventHandler( this.SyncOptionsForm_Shown );
            this.groupBox1.ResumeLayout( false );
            this.flowLayoutPanel1.ResumeLayout( false );
            this.flowLayoutPanel1.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout( false );
            this.tableLayoutPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownExcludeOldFiles)).EndInit();
            this.ResumeLayout( false );
        }

        #endregion

        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ComboBox comboBoxRightNewer;
        private System.Windows.Forms.Label labelRightNewer;
        private System.Windows.Forms.ComboBox comboBoxLeftNewer;
        private System.Windows.Forms.Label labelLeftNewer;
        private System.Windows.Forms.ComboBox comboBoxOnlyRight;
        private System.Windows.Forms.Label labelOnlyRight;
        private System.Windows.Forms.ComboBox comboBoxOnlyLeft;
        private System.Windows.Forms.Label labelOnlyLeft;
        private System.Windows.Forms.RadioButton radioButtonMirror;
        private System.Windows.Forms.RadioButton radioButtonMirrorUpdate;
        private System.Windows.Forms.RadioButton radioButtonUpdate;
        private System.Windows.Forms.RadioButton radioButtonBidirectional;
        private System.Windows.Forms.RadioButton radioButtonCustomized;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.CheckBox checkBoxCompare;
        private System.Windows.Forms.LinkLabel linkLabelHelpHash;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Button buttonFilter;
        private System.Windows.Forms.Label labelFilter;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.CheckBox checkBoxExcludeOldFiles;
        private System.Windows.Forms.NumericUpDown numericUpDownExcludeOldFiles;
        private System.Windows.Forms.ComboBox comboBoxExcludeOldFiles;
    }
}
