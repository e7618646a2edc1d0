using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JALTEVORepairTool
{
    partial class RepairToolForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The label which displays the current approximate file being checked (can be a sub-file)
        /// </summary>
        private System.Windows.Forms.Label label_CurFile;

        /// <summary>
        /// The label which displays the progress for the current file being checked (i.e. 1241/219328)
        /// </summary>
        private System.Windows.Forms.Label label_CurOp;

        /// <summary>
        /// Triggers the check process
        /// </summary>
        private System.Windows.Forms.Button button_Run;
        private Button button_fix;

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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(JALTEVORepairTool.RepairToolForm));
            this.button_fix = new System.Windows.Forms.Button();
            this.button_Run = new System.Windows.Forms.Button();
            this.label_CurOp = new System.Windows.Forms.Label();
            this.label_CurFile = new System.Windows.Forms.Label();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.selectAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.comboBox_PatchTarget = new System.Windows.Forms.ComboBox();
            this.button_Options = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // button_fix
            // 
            this.button_fix.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.button_fix.BackColor = System.Drawing.Color.LawnGreen;
            this.button_fix.Enabled = false;
            this.button_fix.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button_fix.Location = new System.Drawing.Point(2, 370);
            this.button_fix.Name = "button_fix";
            this.button_fix.Size = new System.Drawing.Size(741, 39);
            this.button_fix.TabIndex = 7;
            this.button_fix.Text = "FIX ERRORS";
            this.button_fix.UseVisualStyleBackColor = false;
            this.button_fix.Visible = false;
            this.button_fix.Click += new System.EventHandler(this.button_fix_Click);
            // 
            // button_Run
            // 
            this.button_Run.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button_Run.BackColor = System.Drawing.Color.LawnGreen;
            this.button_Run.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button_Run.Location = new System.Drawing.Point(457, 30);
            this.button_Run.Name = "button_Run";
            this.button_Run.Size = new System.Drawing.Size(121, 37);
            this.button_Run.TabIndex = 5;
            this.button_Run.Text = "START SCAN";
            this.button_Run.UseVisualStyleBackColor = false;
            this.button_Run.Click += new System.EventHandler(this.button_Run_Click);
            // 
            // label_CurOp
            // 
            this.label_CurOp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label_CurOp.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label_CurOp.Location = new System.Drawing.Point(9, 50);
            this.label_CurOp.Name = "label_CurOp";
            this.label_CurOp.Size = new System.Drawing.Size(440, 15);
            this.label_CurOp.TabIndex = 2;
            // 
            // label_CurFile
            // 
            this.label_CurFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label_CurFile.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label_CurFile.Location = new System.Drawing.Point(9, 33);
            this.label_CurFile.Name = "label_CurFile";
            this.label_CurFile.Size = new System.Drawing.Size(440, 15);
            this.label_CurFile.TabIndex = 1;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyToolStripMenuItem,
            this.selectAllToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(123, 48);
            // 
            // copyToolStripMenuItem
            // 
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.Size = new System.Drawing.Size(122, 22);
            this.copyToolStripMenuItem.Text = "Copy";
            this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
            // 
            // selectAllToolStripMenuItem
            // 
            this.selectAllToolStripMenuItem.Name = "selectAllToolStripMenuItem";
            this.selectAllToolStripMenuItem.Size = new System.Drawing.Size(122, 22);
            this.selectAllToolStripMenuItem.Text = "Select All";
            this.selectAllToolStripMenuItem.Click += new System.EventHandler(this.selectAllToolStripMenuItem_Click);
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.ContextMenuStrip = this.contextMenuStrip1;
            this.textBox1.Location = new System.Drawing.Point(3, 74);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(740, 290);
            this.textBox1.TabIndex = 13;
            // 
            // comboBox_PatchTarget
            // 
            this.comboBox_PatchTarget.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBox_PatchTarget.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_PatchTarget.FormattingEnabled = true;
            this.comboBox_PatchTarget.Location = new System.Drawing.Point(457, 4);
            this.comboBox_PatchTarget.Name = "comboBox_PatchTarget";
            this.comboBox_PatchTarget.Size = new System.Drawing.Size(121, 21);
            this.comboBox_PatchTarget.TabIndex = 14;
            this.comboBox_PatchTarget.SelectedIndexChanged += new System.EventHandler(this.comboBox_PatchTarget_SelectedIndexChanged);
            // 
            // button_Options
            // 
            this.button_Options.Location = new System.Drawing.Point(3, 4);
            this.button_Options.Name = "button_Options";
            this.button_Options.Size = new System.Drawing.Size(72, 23);
            this.button_Options.TabIndex = 11;
            this.button_Options.Text = "Options";
            this.button_Options.UseVisualStyleBackColor = true;
            this.button_Options.Click += new System.EventHandler(this.button_Options_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.Image = global::JALTEVORepairTool.Properties.Resources.OmicronDlgBanner;
            this.pictureBox1.Location = new System.Drawing.Point(581, 6);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(162, 60);
            this.pictureBox1.TabIndex = 15;
            this.pictureBox1.TabStop = false;
            // 
            // RepairToolForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(747, 413);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label_CurFile);
            this.Controls.Add(this.button_Options);
            this.Controls.Add(this.button_fix);
            this.Controls.Add(this.label_CurOp);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.button_Run);
            this.Controls.Add(this.comboBox_PatchTarget);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(763, 451);
            this.Name = "RepairToolForm";
            this.Text = "JALTEVO Repair Tool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem copyToolStripMenuItem;
        private ToolStripMenuItem selectAllToolStripMenuItem;
        private TextBox textBox1;
        private ComboBox comboBox_PatchTarget;
        private Button button_Options;
        private PictureBox pictureBox1;

    }

}
