/*
 * Shows five check boxes, one per repair option, in a modal dialog and returns the user's choices
 * as a new RepairOptions. The constructor is private, so ShowModal is the only way in. It seeds
 * the boxes from the caller's options, shows the dialog, and on OK copies every box into a fresh
 * object, leaving the caller's instance unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JALTEVORepairTool
{
    /// <summary>The repair options dialog: a check box per option.</summary>
    public class RepairToolOptionsForm : Form
    {
        private CheckBox checkBox_TwoWay;
        private CheckBox checkBox_Shaders;
        private CheckBox checkBox_FEData;
        private CheckBox checkBox_Profile;
        private CheckBox checkBox_SystemOverride;

        /// <summary>
        /// Private, so ShowModal is the only caller.
        /// </summary>
        private RepairToolOptionsForm(RepairOptions a_current)
        {
            this.Text = "Repair Options";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(360, 190);

            // Rows 0 to 4 land at y = 12, 39, 66, 93 and 120, which leaves room for the buttons at
            // y = 155.
            checkBox_TwoWay = addCheckBox("Remove local files the game does not need", a_current.TwoWayConsolidation, 0);
            checkBox_Shaders = addCheckBox("Clean shaders", a_current.CleanShaders, 1);
            checkBox_FEData = addCheckBox("Clean the local cache of FE data", a_current.CleanFEData, 2);
            checkBox_Profile = addCheckBox("Clean local profiles (resets profile settings)", a_current.CleanProfile, 3);
            checkBox_SystemOverride = addCheckBox("Clean systemoverride.cfg (resets rendering settings)", a_current.CleanSystemOverride, 4);

            Button buttonOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 155), Size = new Size(75, 23) };
            Button buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 155), Size = new Size(75, 23) };
            this.Controls.Add(buttonOk);
            this.Controls.Add(buttonCancel);
            // Enter confirms and Escape cancels, through the buttons' DialogResult values.
            this.AcceptButton = buttonOk;
            this.CancelButton = buttonCancel;
        }

        private CheckBox addCheckBox(string a_text, bool a_checked, int a_row)
        {
            // Each row is 27 pixels below the one before it, starting at 12; row 3, for example,
            // gives 12 + 3 × 27 = 93.
            CheckBox checkBox = new CheckBox { Text = a_text, Checked = a_checked, AutoSize = true, Location = new Point(12, 12 + a_row * 27) };
            this.Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>The options as the user leaves them, or null when the dialog is cancelled.</summary>
        public static RepairOptions ShowModal(RepairOptions a_current)
        {
            using (RepairToolOptionsForm dlg = new RepairToolOptionsForm(a_current))
            {
                // Any result but OK returns null, and closing the window from its title bar also
                // gives Cancel.
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }
                // The boxes are read inside the using block, before the dialog is disposed, into a
                // new object so a cancelled or reopened dialog never alters a_current.
                RepairOptions options = new RepairOptions();
                options.TwoWayConsolidation = dlg.checkBox_TwoWay.Checked;
                options.CleanShaders = dlg.checkBox_Shaders.Checked;
                options.CleanFEData = dlg.checkBox_FEData.Checked;
                options.CleanProfile = dlg.checkBox_Profile.Checked;
                options.CleanSystemOverride = dlg.checkBox_SystemOverride.Checked;
                return options;
            }
        }
    }
}
