/*
 * Lets the user edit a sync configuration in a dialog. SetOptions takes a config, or a
 * DefaultSyncConfig when given null, and fills the action lists. It then checks the matching mode
 * button and copies the config's values into the controls. Clicking a mode button swaps
 * CurrentMethod for a new object of that mode but keeps its filter, hash and old-file settings. OK
 * writes the control values back into CurrentMethod, which the caller reads after the dialog
 * closes.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Shared.Helpers;
using SyncModes.Custom;
using SyncModes.Bidirectional;
using FileFilter;
using SyncProfiles;
using MirrorProfiles;
using MirrorUpdateProfiles;
using UpdateProfiles;

#endregion

namespace FolderSync.Forms
{
    internal partial class SyncOptionsForm : Form
    {
        /// <summary>
        /// The config being edited. It is the object passed to SetOptions until a mode button is
        /// clicked; after that it is a new object, so callers should read this field rather than
        /// keep their own reference.
        /// </summary>
        internal SyncConfig CurrentMethod;

        public SyncOptionsForm ()
        {
            // The controls exist only after InitializeComponent, so localizing and theming must
            // come after it.
            this.InitializeComponent();
            this.LocalizeControls();
            CommonHelpers.ApplyThemeToForm( this );
        }

        /// <summary>
        /// Estimates the wrapped height as the line count, ceiling(text width / box width), times
        /// the line height, plus 4 px. For example, text 600 px wide in a 388 px box gives
        /// ceil(1.55) = 2 lines; at 13 px per line that is 26 + 4 = 30.
        /// </summary>
        private static int CalculateCheckBoxHeight( CheckBox checkBox )
        {
            using (System.Drawing.Graphics graphics = checkBox.CreateGraphics())
            {
                SizeF textSize = graphics.MeasureString( checkBox.Text,
                                                         checkBox.Font );
                return (int)(System.Math.Ceiling( textSize.Width / checkBox.Width ) * textSize.Height) + 4;
            }
        }

        /// <summary>
        /// Replaces the designer's texts with localized strings looked up by key.
        /// </summary>
        private void LocalizeControls()
        {
            this.Text = Configuration2.Localizer.GetInstance()[ "SYNCHRONIZE" ] + " - " + Configuration2.Localizer.GetInstance()[ "OPTIONS" ];

            buttonCancel.Text = Configuration2.Localizer.GetInstance()[ "CANCEL" ];
            buttonOK.Text = Configuration2.Localizer.GetInstance()[ "OK" ];

            labelOnlyLeft.Text = Configuration2.Localizer.GetInstance()[ "ONLYLEFT" ];
            labelOnlyRight.Text = Configuration2.Localizer.GetInstance()[ "ONLYRIGHT" ];
            labelLeftNewer.Text = Configuration2.Localizer.GetInstance()[ "LEFTNEWER" ];
            labelRightNewer.Text = Configuration2.Localizer.GetInstance()[ "RIGHTNEWER" ];

            radioButtonMirror.Text = Configuration2.Localizer.GetInstance()[ "MIRROR" ];
            radioButtonMirrorUpdate.Text = Configuration2.Localizer.GetInstance()[ "MIRRORUPDATE" ];
            radioButtonUpdate.Text = Configuration2.Localizer.GetInstance()[ "UPDATE" ];
            radioButtonBidirectional.Text = Configuration2.Localizer.GetInstance()[ "BIDIRECTIONAL" ];
            radioButtonCustomized.Text = Configuration2.Localizer.GetInstance()[ "CUSTOM" ];
            checkBoxCompare.Text = Configuration2.Localizer.GetInstance()[ "HASHCOMPAREOPTION" ];

            buttonFilter.Text = Configuration2.Localizer.GetInstance()[ "FILTER" ];

            linkLabelHelpHash.Text = Configuration2.Localizer.GetInstance()[ "HELP" ];

            checkBoxExcludeOldFiles.Text = Configuration2.Localizer.GetInstance()[ "EXCLUDEOLDER" ];

            // Runs after the localized hash text is set, because the height depends on the text's
            // measured width.
            checkBoxCompare.Height = SyncOptionsForm.CalculateCheckBoxHeight( checkBoxCompare );
        }

        /// <summary>
        /// FillComboBoxes must run before UpdateMethodControls, since SelectedItem and
        /// SelectedValue can only pick entries already in the lists.
        /// </summary>
        internal void SetOptions( SyncConfig config, bool hashCompareAvailable )
        {
            if (config == null)
            {
                config = new DefaultSyncConfig();
            }

            CurrentMethod = config;
            this.FillComboBoxes();
            this.SelectMethodButton();
            this.UpdateMethodControls();

            // UpdateMethodControls has already copied CompareHash while the box was still enabled.
            // When hashing is unavailable, the box is disabled and unchecked here, so OK later
            // stores false.
            checkBoxCompare.Enabled = hashCompareAvailable;
            if (!hashCompareAvailable)
            {
                checkBoxCompare.Checked = false;
            }

            labelFilter.Text = config.Filter.Replace( System.Environment.NewLine, "; " );
        }

        /// <summary>
        /// The tests run in order and the first match wins. If CurrentMethod matches none of them,
        /// no mode button is checked.
        /// </summary>
        private void SelectMethodButton()
        {
            if (CurrentMethod is DefaultSyncConfig)
            {
                radioButtonMirror.Checked = true;
            }
            else if (CurrentMethod is MirrorUpdateSyncMethod)
            {
                radioButtonMirrorUpdate.Checked = true;
            }
            else if (CurrentMethod is UpdateSyncMethod)
            {
                radioButtonUpdate.Checked = true;
            }
            else if (CurrentMethod is BidirectionalMode)
            {
                radioButtonBidirectional.Checked = true;
            }
            else if (CurrentMethod is CustomMode)
            {
                radioButtonCustomized.Checked = true;
            }
        }

        /// <summary>
        /// Each action list holds three display texts from GetLicenseText. UpdateMethodControls
        /// selects entries by that text and buttonOK_Click parses it back with ParseLicenseType, so
        /// the text is the only link between a list entry and its SyncAction.
        /// </summary>
        private void FillComboBoxes()
        {
            comboBoxLeftNewer.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.LeftNewer ) );
            comboBoxLeftNewer.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.SelectAction ) );
            comboBoxLeftNewer.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.RightNewer ) );

            comboBoxRightNewer.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.LeftNewer ) );
            comboBoxRightNewer.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.SelectAction ) );
            comboBoxRightNewer.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.RightNewer ) );

            comboBoxOnlyLeft.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.LeftNewer ) );
            comboBoxOnlyLeft.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.SelectAction ) );
            comboBoxOnlyLeft.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.DoNothing ) );

            comboBoxOnlyRight.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.RightNewer ) );
            comboBoxOnlyRight.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.SelectAction ) );
            comboBoxOnlyRight.Items.Add( CommonHelpers.GetLicenseText( LicenseHost.SyncAction.Delete ) );

            // The unit list is bound as localized name / ExcludeAgeUnit pairs. The name is shown,
            // and SelectedValue returns the unit read in buttonOK_Click.
            List<KeyValuePair<string, SyncConfig.ExcludeAgeUnit>> units = new List<KeyValuePair<string, SyncConfig.ExcludeAgeUnit>>();
            units.Add( new KeyValuePair<string, SyncConfig.ExcludeAgeUnit>( Configuration2.Localizer.GetInstance()[ "DAYS" ],
                                                                            SyncConfig.ExcludeAgeUnit.Day ) );
            units.Add( new KeyValuePair<string, SyncConfig.ExcludeAgeUnit>( Configuration2.Localizer.GetInstance()[ "HOURS" ],
                                                                            SyncConfig.ExcludeAgeUnit.Hour ) );
            units.Add( new KeyValuePair<string, SyncConfig.ExcludeAgeUnit>( Configuration2.Localizer.GetInstance()[ "MINUTES" ],
                                                                            SyncConfig.ExcludeAgeUnit.Minute ) );
            comboBoxExcludeOldFiles.DataSource = units;
            comboBoxExcludeOldFiles.DisplayMember = "key";
            comboBoxExcludeOldFiles.ValueMember = "value";
        }

        /// <summary>
        /// Copies CurrentMethod into the controls. Called after SetOptions and after each mode
        /// switch.
        /// </summary>
        private void UpdateMethodControls()
        {
            labelDescription.Text = CurrentMethod.Description;

            // Only CustomMode lets the user edit the four action lists. Other modes still display
            // their fixed actions, but the lists are locked.
            if (CurrentMethod is CustomMode)
            {
                comboBoxLeftNewer.Enabled = true;
                comboBoxRightNewer.Enabled = true;
                comboBoxOnlyLeft.Enabled = true;
                comboBoxOnlyRight.Enabled = true;
            }
            else
            {
                comboBoxLeftNewer.Enabled = false;
                comboBoxRightNewer.Enabled = false;
                comboBoxOnlyLeft.Enabled = false;
                comboBoxOnlyRight.Enabled = false;
            }

            comboBoxLeftNewer.SelectedItem = CommonHelpers.GetLicenseText( CurrentMethod.LeftIsNewer );
            comboBoxRightNewer.SelectedItem = CommonHelpers.GetLicenseText( CurrentMethod.RightIsNewer );
            comboBoxOnlyLeft.SelectedItem = CommonHelpers.GetLicenseText( CurrentMethod.OnlyExistsOnLeft );
            comboBoxOnlyRight.SelectedItem = CommonHelpers.GetLicenseText( CurrentMethod.OnlyExistsOnRight );

            // Multi-line filters are shown on one line, so "*.tmp" and "*.bak" on separate lines
            // display as "*.tmp; *.bak".
            labelFilter.Text = CurrentMethod.Filter.Replace( System.Environment.NewLine, "; " );
            // A disabled box means hash comparison is unavailable, so it is left unchecked instead
            // of taking the config's value.
            if (checkBoxCompare.Enabled)
            {
                checkBoxCompare.Checked = CurrentMethod.CompareHash;
            }

            checkBoxExcludeOldFiles.Checked = CurrentMethod.DontSyncOldFiles;
            // NumericUpDown throws if Value is outside its Minimum (1) and Maximum, so
            // OldFilesValue must be in that range.
            numericUpDownExcludeOldFiles.Value = CurrentMethod.OldFilesValue;
            comboBoxExcludeOldFiles.SelectedValue = CurrentMethod.OldFilesUnit;
        }

        private void buttonCancel_Click( object sender,
                                         System.EventArgs e )
        {
            Close();
        }

        /// <summary>
        /// Maps the button's Tag ("0" to "4") to a new mode object. The new object supplies its own
        /// default actions, so custom list choices not yet confirmed with OK are dropped. An
        /// unknown Tag keeps the current object.
        /// </summary>
        private void radioButtonMethod_Click( object sender,
                                              System.EventArgs e )
        {
            RadioButton radioButton = (RadioButton)sender;
            // The shared settings are read from CurrentMethod, not from the controls.
            // UpdateMethodControls then resets the hash and age controls to these stored values.
            string filter = CurrentMethod.Filter;
            bool compareHash = CurrentMethod.CompareHash;
            bool excludeOldFiles = CurrentMethod.DontSyncOldFiles;
            int excludeOlderThan = CurrentMethod.OldFilesValue;
            SyncConfig.ExcludeAgeUnit excludeOlderThanUnit = CurrentMethod.OldFilesUnit;

            switch ((string)(radioButton.Tag))
            {
            case "0":
                CurrentMethod = new DefaultSyncConfig();
                break;
            case "1":
                CurrentMethod = new MirrorUpdateSyncMethod();
                break;
            case "2":
                CurrentMethod = new UpdateSyncMethod();
                break;
            case "3":
                CurrentMethod = new BidirectionalMode();
                break;
            case "4":
                CurrentMethod = new CustomMode();
                break;
            }

            CurrentMethod.Filter = filter;
            CurrentMethod.CompareHash = compareHash;
            CurrentMethod.DontSyncOldFiles = excludeOldFiles;
            CurrentMethod.OldFilesValue = excludeOlderThan;
            CurrentMethod.OldFilesUnit = excludeOlderThanUnit;

            UpdateMethodControls();
        }

        /// <summary>
        /// Reads the action lists back only in custom mode; other modes keep their own actions. The
        /// hash, age and unit settings are taken from the controls in every mode.
        /// </summary>
        private void buttonOK_Click( object sender,
                                     System.EventArgs e )
        {
            if (radioButtonCustomized.Checked)
            {
                CurrentMethod.LeftIsNewer = CommonHelpers.ParseLicenseType( comboBoxLeftNewer.Text );
                CurrentMethod.RightIsNewer = CommonHelpers.ParseLicenseType( comboBoxRightNewer.Text );
                CurrentMethod.OnlyExistsOnLeft = CommonHelpers.ParseLicenseType( comboBoxOnlyLeft.Text );
                CurrentMethod.OnlyExistsOnRight = CommonHelpers.ParseLicenseType( comboBoxOnlyRight.Text );
            }

            CurrentMethod.CompareHash = checkBoxCompare.Checked;
            CurrentMethod.DontSyncOldFiles = checkBoxExcludeOldFiles.Checked;
            CurrentMethod.OldFilesValue = (int)numericUpDownExcludeOldFiles.Value;
            // SelectedValue is the ExcludeAgeUnit from the bound pairs set up in FillComboBoxes.
            CurrentMethod.OldFilesUnit = (SyncConfig.ExcludeAgeUnit)comboBoxExcludeOldFiles.SelectedValue;

            Close();
        }

        private void linkLabelHelpHash_LinkClicked( object sender,
                                                    System.Windows.Forms.LinkLabelLinkClickedEventArgs e )
        {
            // Opens the hash-comparison help address with the system handler. Any exception is
            // ignored, so a failed launch leaves the dialog open and unchanged.
            try
            {
                System.Diagnostics.Process.Start( CommonHelpers.GetHashComparisonUrl() );
            }
            catch { }
        }

        private void buttonFilter_Click( object sender,
                                         System.EventArgs e )
        {
            // The filter dialog starts from the current filter. Only an OK result replaces the
            // filter and refreshes the label; cancelling leaves both unchanged.
            using (FilterForm filterForm = new FilterForm( CurrentMethod.Filter ))
            {
                if (filterForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    CurrentMethod.Filter = filterForm.Filter;
                    labelFilter.Text = CurrentMethod.Filter.Replace( System.Environment.NewLine, "; " );
                }
            }
        }

        /// <summary>
        /// The mode-switch handler is attached here rather than in InitializeComponent, so mode
        /// switching only takes effect once the form is displayed. Shown is raised once per form
        /// instance, so each button gets the handler once.
        /// </summary>
        private void SyncOptionsForm_Shown( object sender,
                                            System.EventArgs e )
        {
            radioButtonMirror.Click += new System.EventHandler( radioButtonMethod_Click );
            radioButtonMirrorUpdate.Click += new System.EventHandler( radioButtonMethod_Click );
            radioButtonUpdate.Click += new System.EventHandler( radioButtonMethod_Click );
            radioButtonBidirectional.Click += new System.EventHandler( radioButtonMethod_Click );
            radioButtonCustomized.Click += new System.EventHandler( radioButtonMethod_Click );
        }
    }
}
