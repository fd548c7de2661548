/*
 * Shows a modal settings dialog for the card reader. It fills its controls from Program.config_
 * when built and writes them back through OnSave. ShowReaderSetting builds the form and shows it
 * modally; the constructor runs InitializeComponent and then copies config values into the
 * controls. The save button and the log/apply button both call OnSave, which copies the controls
 * into Program.config_ and calls save. The log/apply button also forces a reset on
 * Program.mainManager_.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Security.Permissions;
using System.Windows.Forms;

namespace FaceCooperation
{
    public partial class ReaderSetting : Form
    {
        /// <summary>
        /// Set by ShowReaderSetting before the form is built.
        /// </summary>
        static string readerName = "";

        /// <summary>
        /// InitializeComponent reads these flags to decide which controls it creates and which
        /// table rows it adds. They must hold their final values before it runs, or code that reads
        /// a conditional control will find it null.
        /// </summary>
        private bool enableStartOnBoot_;
        private bool enableUpdateTime_;
        private bool enableEmergencyResetter_;
        private bool readerNameVisible;
        private bool enableFaceRecognitionRetry_;

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message m)
        {
            // Swallowing this message stops a title-bar double-click from maximizing or restoring
            // the fixed-size dialog.
            if (m.Msg == 0XA3) //WM_NCLBUTTONDBLCLK
            {
                m.Result = IntPtr.Zero;
                return; 
            }
            base.WndProc(ref m);
        }

        public ReaderSetting()
        {
            InitializeComponent();
            this.excVersionValue.Text = Program.config_.tabletExeVersion;
            if (this.enableStartOnBoot_)
            {
                this.powerSupplyCheckBox.Checked = Program.config_.powerSupply;
            }
            this.pinRandomCheckBox.Checked = Program.config_.randomizePinNumbers;
            this.peepPreventionCheckBox.Checked = Program.config_.usePeepPreventionGrids;
            if (this.enableFaceRecognitionRetry_)
            {
                // Setting Text on a NumericUpDown is parsed into Value, clamped to Minimum and
                // Maximum, when Value is next read. A stored 9 retries therefore reads back as 5
                // in OnSave.
                this.faceRecognitionRetryNumeric.Text=Program.config_.facialRecogRetries.ToString();
            }
            this.loginIdValue.Text = Program.config_.deviceId;
            if (this.enableUpdateTime_)
            {
                // The TimeSpan format gives two-digit hours and minutes, so 5 hours becomes
                // "05:00", which the HH:mm picker parses back as a time.
                this.updateStartTime.Text = Program.config_.updateStartTime.ToString(@"hh\:mm");
                this.updateEndTime.Text = Program.config_.updateEndTime.ToString(@"hh\:mm");
            }
            this.staffPeepPreventionCheckBox.Checked = Program.config_.staffPeepGrids;
            this.staffPinRandomCheckBox.Checked = Program.config_.staffPinRandomize;
            // Out-of-range config values are clamped when the control is read. A stored
            // smartPhoneTimeout of 5 is saved back as 30, the minimum.
            this.smartPhoneTimeotNumeric.Text = Program.config_.smartPhoneTimeout.ToString ();
            this.staffPinTimeoutNumeric.Text = Program.config_.staffPinTimeOut.ToString();
            this.smartPhoneRemovalTimeoutNumeric.Text = Program.config_.smartPhoneRemovalTimeout.ToString();
            this.smartPhoneCompleteTimeoutNumeric.Text = Program.config_.smartPhoneCompleteTimeout.ToString();
            // Port name setting
            string[] ports = SerialPort.GetPortNames();
            // The combo is left empty when the machine reports no serial ports.
            if (ports.Length != 0)
            {
            try
            {
                this.serialPortCombo.Items.AddRange(ports);
                // FindStringExact matches the whole name and returns -1 when nothing matches.
                // Setting SelectedIndex to -1 leaves the list with no selection.
                int index = this.serialPortCombo.FindStringExact(Program.config_.portName);
                this.serialPortCombo.SelectedIndex = index;
            }
            catch(Exception ee)
            {
                  Communications.Log.diag("ComPort selection failed:" + ee.ToString());
            }

            }
            if (this.enableEmergencyResetter_)
            {
                // Only the in-table button created under this flag is enabled here.
                this.emergencyRestartButton.Enabled = true;
            }
            // This runs after the flag check so that the button is always disabled while
            // reception is not open.
            if (Program.mainManager_.state != MainState.ReceptionOpen)
                this.emergencyRestartButton.Enabled = false;
            this.equipmentNameText.Text = Program.config_.readerName;
       
        }

        /// <summary>
        /// Closes without calling OnSave, so edits never reach Program.config_.
        /// </summary>
        private void settingCancel_Click(object sender, EventArgs e)
        {
            Communications.Log.info("(Operation) Setting cancel button click","PC");
            this.Close();
        }

        /// <summary>
        /// Static entry point; blocks until the dialog closes.
        /// </summary>
        public static void ShowReaderSetting(string selectReaderName)
        {
            readerName = selectReaderName;
            // A dialog is not disposed by closing it, so it is disposed here, with the message
            // boxes it owns, rather than left to the finalizer.
            using (ReaderSetting settingForm = new ReaderSetting())
                settingForm.ShowDialog();
        }

        private void settingSave_Click(object sender, EventArgs e)
        {
            Communications.Log.info("(Operation) Setting save button click","PC");
            // Disabled while saving so that a second click cannot start another save. It is
            // re-enabled on both outcomes.
            this.settingSave.Enabled = false;
            if (OnSave())
            {
                MessageBox.Show("設定を保存しました", "保存成功", MessageBoxButtons.OK);
                this.settingSave.Enabled = true;
                this.Close();
            }
            else
            {
                MessageBox.Show("保存に失敗しました", "保存失敗", MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                this.settingSave.Enabled = true;
            }
        }
        /// <summary>
        /// Settings are saved first, but a save failure does not stop the forced reset; the user is
        /// only told that just the log is kept.
        /// </summary>
        private void emergencyRestartButton_Click(object sender, EventArgs e)
        {
            this.emergencyRestartButton.Enabled = false;
            if (!OnSave())
            MessageBox.Show("設定の保存に失敗しました\nログ保存のみ行います。", "保存失敗", MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            Program.mainManager_.onUserForcedReset();
            // The button stays usable only while the tablet is waiting for or processing a
            // customer.
            if (Program.mainManager_.tabletTracking_.state != TabletState.WaitingForCustomer && Program.mainManager_.tabletTracking_.state != TabletState.ProcessingCustomer)
                this.emergencyRestartButton.Enabled = false;
            else
                this.emergencyRestartButton.Enabled = true;
            MessageBox.Show("設定の適用とログ保存を実行しました", "設定適用/ログ保存 完了", MessageBoxButtons.OK);
            this.Close();
        }

        /// <summary>
        /// Returns true only when every assignment and save() complete. Any exception is logged
        /// with its stack trace and turned into false. Fields assigned before the failing step stay
        /// changed in Program.config_ in memory.
        /// </summary>
        private bool OnSave()
        {
            try
            {
                if (this.enableFaceRecognitionRetry_)
                {
                    // Convert.ToByte fits because the control's range is 0 to 5.
                    Program.config_.facialRecogRetries = Convert.ToByte(this.faceRecognitionRetryNumeric.Value);
                }
                Program.config_.portName = this.serialPortCombo.Text;
                if (this.enableStartOnBoot_)
                {
                    Program.config_.powerSupply = this.powerSupplyCheckBox.Checked;
                }
                Program.config_.randomizePinNumbers = this.pinRandomCheckBox.Checked;
                Program.config_.usePeepPreventionGrids = this.peepPreventionCheckBox.Checked;
                if (this.enableUpdateTime_)
                {
                    // The picker text is parsed as a date and time and only the time part is kept.
                    // For example, "05:00" becomes 05:00:00.
                    Program.config_.updateStartTime = Convert.ToDateTime(this.updateStartTime.Text).TimeOfDay;
                    Program.config_.updateEndTime = Convert.ToDateTime(this.updateEndTime.Text).TimeOfDay;
                }
                Program.config_.staffPeepGrids = this.staffPeepPreventionCheckBox.Checked;
                Program.config_.staffPinRandomize = this.staffPinRandomCheckBox.Checked;
                // The casts to uint cannot overflow because the controls hold 10 to 300 or 30 to
                // 600.
                Program.config_.smartPhoneRemovalTimeout = (uint)this.smartPhoneRemovalTimeoutNumeric.Value;
                Program.config_.smartPhoneTimeout = (uint)this.smartPhoneTimeotNumeric.Value;
                Program.config_.staffPinTimeOut = (uint)this.staffPinTimeoutNumeric.Value;
                Program.config_.smartPhoneCompleteTimeout = (uint)this.smartPhoneCompleteTimeoutNumeric.Value;
                // Called last so that the stored config is written only after all fields are
                // assigned.
                Program.config_.save();
                return true;
            }
            catch (Exception save)
            {
                Communications.Log.error("(FaceCooperation) ReaderSetting save Exception: " + save.Message, "PC");
                Communications.Log.error(save.StackTrace,"PC");
                return false;
            }
        }


        /// <summary>
        /// 操作ログ保存（ログを保存している状態であることを通知し、ログが保存できずにアプリケーションが異常終了して
        /// いないことを確認）設定中の項目は設定値が適用されないように注意する
        /// </summary>
        private Form openLoadDialog()
        {
            Form loadForm = new LoadDialog();
            //オープンに必要
            this.Invoke(new dlgt(loadForm.Show));
            loadForm.Refresh();
            return loadForm;
        }

        /// <summary>
        /// 操作ログ保存（ログを保存している状態であることを通知し、ログが保存できずにアプリケーションが異常終了して
        /// いないことを確認）設定中の項目は設定値が適用されないように注意する
        /// </summary>
        private void closeLoadDialog(ref Form frm)
        {
            this.Invoke(new dlgt(frm.Close));
            frm = null; 
        }

        /// <summary>
        /// オープンに必要なやつ
        /// </summary>
        private delegate void dlgt();
    }
}
