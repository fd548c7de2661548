using System.ComponentModel;
using System.Windows.Forms;

namespace FaceCooperation
{
    partial class ReaderSetting
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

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


        #region コンポーネント デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.settingLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.excVersionValue = new System.Windows.Forms.Label();
            this.excVersionLabel = new System.Windows.Forms.Label();
            if (this.enableStartOnBoot_)
            {
                this.powerSupplyLabel = new System.Windows.Forms.Label();
                this.powerSupplyCheckBox = new System.Windows.Forms.CheckBox();
            }
            this.pinRandomLabel = new System.Windows.Forms.Label();
            this.pinRandomCheckBox = new System.Windows.Forms.CheckBox();
            this.peepPreventionLabel = new System.Windows.Forms.Label();
            this.peepPreventionCheckBox = new System.Windows.Forms.CheckBox();
            this.staffPinRandomLabel = new System.Windows.Forms.Label();
            this.staffPinRandomCheckBox = new System.Windows.Forms.CheckBox();
            this.staffPeepPreventionLabel = new System.Windows.Forms.Label();
            this.staffPeepPreventionCheckBox = new System.Windows.Forms.CheckBox();
            if (this.enableFaceRecognitionRetry_)
            {
                this.faceRecognitionRetryLabel = new System.Windows.Forms.Label();
                this.faceRecognitionRetryNumeric = new System.Windows.Forms.NumericUpDown();
            }
            this.serialPortLabel = new System.Windows.Forms.Label();
            this.serialPortCombo = new System.Windows.Forms.ComboBox();
            this.equipmentNameLabel = new System.Windows.Forms.Label();
            this.equipmentNameText = new System.Windows.Forms.TextBox();
            this.loginIdLabel = new System.Windows.Forms.Label();
            this.loginIdValue = new System.Windows.Forms.Label();
            this.smartPhoneTimeoutLabel = new System.Windows.Forms.Label();
            this.smartPhoneTimeotNumeric = new System.Windows.Forms.NumericUpDown();
            this.staffPinTimeoutLabel = new System.Windows.Forms.Label();
            this.staffPinTimeoutNumeric = new System.Windows.Forms.NumericUpDown();
            this.smartPhoneRemovalTimeoutLabel = new System.Windows.Forms.Label();
            this.smartPhoneRemovalTimeoutNumeric = new System.Windows.Forms.NumericUpDown();
            this.smartPhoneCompleteTimeoutLabel = new System.Windows.Forms.Label();
            this.smartPhoneCompleteTimeoutNumeric = new System.Windows.Forms.NumericUpDown();
            if (this.enableUpdateTime_)
            {
                this.updateTimeLabel = new System.Windows.Forms.Label();
                this.timePanel = new System.Windows.Forms.TableLayoutPanel();
                this.updateEndTime = new System.Windows.Forms.DateTimePicker();
                this.updateTimeDividerLabel = new System.Windows.Forms.Label();
                this.updateStartTime = new System.Windows.Forms.DateTimePicker();
                this.timePanel.SuspendLayout();
            }
            if (this.enableEmergencyResetter_)
            {
                this.emergencyRestartLabel = new System.Windows.Forms.Label();
                this.emergencyRestartButton = new System.Windows.Forms.Button();
            }
            this.emergencyRestartButton = new System.Windows.Forms.Button();
            this.settingSave = new System.Windows.Forms.Button();
            this.settingCancel = new System.Windows.Forms.Button();
            this.settingLayoutPanel.SuspendLayout();
            if (this.enableFaceRecognitionRetry_)
            {
                ((System.ComponentModel.ISupportInitialize)(this.faceRecognitionRetryNumeric)).BeginInit();
            }
            this.SuspendLayout();
            // 
            // settingLayoutPanel
            // 
            this.settingLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.settingLayoutPanel.AutoSize = true;
            this.settingLayoutPanel.BackColor = System.Drawing.Color.White;
            this.settingLayoutPanel.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
            this.settingLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 45F));
            this.settingLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 55F));
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            int row = 0;
            if (this.enableStartOnBoot_)
            {
                this.settingLayoutPanel.Controls.Add(this.powerSupplyLabel, 0, row);
                this.settingLayoutPanel.Controls.Add(this.powerSupplyCheckBox, 1, row);
                this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
                row++;
            }
            this.settingLayoutPanel.Controls.Add(this.pinRandomLabel, 0, row);
            this.settingLayoutPanel.Controls.Add(this.pinRandomCheckBox, 1, row);
            this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
            row++;
            this.settingLayoutPanel.Controls.Add(this.peepPreventionLabel, 0, row);
            this.settingLayoutPanel.Controls.Add(this.peepPreventionCheckBox, 1, row);
            this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
            row++;
            this.settingLayoutPanel.Controls.Add(this.staffPinRandomLabel, 0, row);
            this.settingLayoutPanel.Controls.Add(this.staffPinRandomCheckBox, 1, row);
            this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
            row++;
            this.settingLayoutPanel.Controls.Add(this.staffPeepPreventionLabel, 0, row);
            this.settingLayoutPanel.Controls.Add(this.staffPeepPreventionCheckBox, 1, row);
            this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
            row++;
            if (this.enableFaceRecognitionRetry_)
            {
                this.settingLayoutPanel.Controls.Add(this.faceRecognitionRetryLabel, 0, row);
                this.settingLayoutPanel.Controls.Add(this.faceRecognitionRetryNumeric, 1, row);
                this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
                row++;
            }
            this.settingLayoutPanel.Controls.Add(this.serialPortLabel, 0, row);
            this.settingLayoutPanel.Controls.Add(this.serialPortCombo, 1, row);
            this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
            row++;
            if (this.readerNameVisible)
            {
                this.settingLayoutPanel.Controls.Add(this.equipmentNameLabel, 0, row);
                this.settingLayoutPanel.Controls.Add(this.equipmentNameText, 1, row);
                this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
                row++;
            }
            if (this.enableUpdateTime_)
            {
                this.settingLayoutPanel.Controls.Add(this.updateTimeLabel, 0, row);
                this.settingLayoutPanel.Controls.Add(this.timePanel, 1, row);
                this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
                row++;
            }
            if (this.enableEmergencyResetter_)
            {
                this.settingLayoutPanel.Controls.Add(this.emergencyRestartLabel, 0, row);
                this.settingLayoutPanel.Controls.Add(this.emergencyRestartButton, 1, row);
                this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
                row++;
            }
            this.settingLayoutPanel.Controls.Add(this.smartPhoneTimeoutLabel, 0, row);
            this.settingLayoutPanel.Controls.Add(this.smartPhoneTimeotNumeric, 1, row);
            this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
            row++;
            this.settingLayoutPanel.Controls.Add(this.smartPhoneCompleteTimeoutLabel, 0, row);
            this.settingLayoutPanel.Controls.Add(this.smartPhoneCompleteTimeoutNumeric, 1, row);
            this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
            row++;
            this.settingLayoutPanel.Controls.Add(this.smartPhoneRemovalTimeoutLabel, 0, row);
            this.settingLayoutPanel.Controls.Add(this.smartPhoneRemovalTimeoutNumeric, 1, row);
            this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
            row++;
            this.settingLayoutPanel.Controls.Add(this.staffPinTimeoutLabel, 0, row);
            this.settingLayoutPanel.Controls.Add(this.staffPinTimeoutNumeric, 1, row);
            this.settingLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 1F));
            row++;
            this.settingLayoutPanel.ColumnCount = 2;
            this.settingLayoutPanel.RowCount = row;
            this.settingLayoutPanel.Location = new System.Drawing.Point(65, 20);
            this.settingLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.settingLayoutPanel.Name = "settingLayoutPanel";
            this.settingLayoutPanel.Size = new System.Drawing.Size(650, 480);
            this.settingLayoutPanel.TabIndex = 0;
            // 
            // excVersionValue
            // 
            this.excVersionValue.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.excVersionValue.AutoSize = true;
            this.excVersionValue.BackColor = System.Drawing.Color.White;
            this.excVersionValue.Location = new System.Drawing.Point(245, 1);
            this.excVersionValue.Margin = new System.Windows.Forms.Padding(0);
            this.excVersionValue.Name = "excVersionValue";
            this.excVersionValue.Size = new System.Drawing.Size(411, 42);
            this.excVersionValue.TabIndex = 20;
            this.excVersionValue.Text = "0";
            this.excVersionValue.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // excVersionLabel
            // 
            this.excVersionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.excVersionLabel.AutoSize = true;
            this.excVersionLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.excVersionLabel.Location = new System.Drawing.Point(1, 1);
            this.excVersionLabel.Margin = new System.Windows.Forms.Padding(0);
            this.excVersionLabel.Name = "excVersionLabel";
            this.excVersionLabel.Size = new System.Drawing.Size(243, 42);
            this.excVersionLabel.Text = "EXC-9000バージョン";
            this.excVersionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            if (this.enableStartOnBoot_)
            {
                // 
                // powerSupplyLabel
                // 
                this.powerSupplyLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
                this.powerSupplyLabel.AutoSize = true;
                this.powerSupplyLabel.BackColor = System.Drawing.Color.AliceBlue;
                this.powerSupplyLabel.Location = new System.Drawing.Point(1, 44);
                this.powerSupplyLabel.Margin = new System.Windows.Forms.Padding(0);
                this.powerSupplyLabel.Name = "powerSupplyLabel";
                this.powerSupplyLabel.Size = new System.Drawing.Size(243, 42);
                this.powerSupplyLabel.TabIndex = 2;
                this.powerSupplyLabel.Text = "EXC-9000電源連動";
                this.powerSupplyLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                // 
                // powerSupplyCheckBox
                // 
                this.powerSupplyCheckBox.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.powerSupplyCheckBox.AutoSize = true;
                this.powerSupplyCheckBox.Checked = true;
                this.powerSupplyCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
                this.powerSupplyCheckBox.Location = new System.Drawing.Point(390, 53);
                this.powerSupplyCheckBox.Margin = new System.Windows.Forms.Padding(0);
                this.powerSupplyCheckBox.Name = "powerSupplyCheckBox";
                this.powerSupplyCheckBox.Size = new System.Drawing.Size(121, 24);
                this.powerSupplyCheckBox.TabIndex = 20;
                this.powerSupplyCheckBox.Text = "有効/無効";
                this.powerSupplyCheckBox.UseVisualStyleBackColor = true;
            }
            // 
            // pinRandomLabel
            // 
            this.pinRandomLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pinRandomLabel.AutoSize = true;
            this.pinRandomLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.pinRandomLabel.Location = new System.Drawing.Point(1, 87);
            this.pinRandomLabel.Margin = new System.Windows.Forms.Padding(0);
            this.pinRandomLabel.Name = "pinRandomLabel";
            this.pinRandomLabel.Size = new System.Drawing.Size(243, 42);
            this.pinRandomLabel.Text = "テンキーのランダム化";
            this.pinRandomLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pinRandomCheckBox
            // 
            this.pinRandomCheckBox.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.pinRandomCheckBox.AutoSize = true;
            this.pinRandomCheckBox.Checked = true;
            this.pinRandomCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.pinRandomCheckBox.Location = new System.Drawing.Point(390, 96);
            this.pinRandomCheckBox.Margin = new System.Windows.Forms.Padding(0);
            this.pinRandomCheckBox.Name = "pinRandomCheckBox";
            this.pinRandomCheckBox.Size = new System.Drawing.Size(121, 24);
            this.pinRandomCheckBox.TabIndex = 21;
            this.pinRandomCheckBox.Text = "有効/無効";
            this.pinRandomCheckBox.UseVisualStyleBackColor = true;
            // 
            // peepPreventionLabel
            // 
            this.peepPreventionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.peepPreventionLabel.AutoSize = true;
            this.peepPreventionLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.peepPreventionLabel.Location = new System.Drawing.Point(1, 130);
            this.peepPreventionLabel.Margin = new System.Windows.Forms.Padding(0);
            this.peepPreventionLabel.Name = "peepPreventionLabel";
            this.peepPreventionLabel.Size = new System.Drawing.Size(243, 42);
            this.peepPreventionLabel.Text = "覗き見ブロック";
            this.peepPreventionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // peepPreventionCheckBox
            // 
            this.peepPreventionCheckBox.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.peepPreventionCheckBox.AutoSize = true;
            this.peepPreventionCheckBox.Checked = true;
            this.peepPreventionCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.peepPreventionCheckBox.Location = new System.Drawing.Point(390, 139);
            this.peepPreventionCheckBox.Margin = new System.Windows.Forms.Padding(0);
            this.peepPreventionCheckBox.Name = "peepPreventionCheckBox";
            this.peepPreventionCheckBox.Size = new System.Drawing.Size(121, 24);
            this.peepPreventionCheckBox.TabIndex = 22;
            this.peepPreventionCheckBox.Text = "有効/無効";
            this.peepPreventionCheckBox.UseVisualStyleBackColor = true;
            // 
            // staffPinRandomLabel
            // 
            this.staffPinRandomLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.staffPinRandomLabel.AutoSize = true;
            this.staffPinRandomLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.staffPinRandomLabel.Location = new System.Drawing.Point(1, 131);
            this.staffPinRandomLabel.Margin = new System.Windows.Forms.Padding(0);
            this.staffPinRandomLabel.Name = "staffPinRandomLabel";
            this.staffPinRandomLabel.Size = new System.Drawing.Size(243, 42);
            this.staffPinRandomLabel.Text = "職員モード テンキーのランダム化";
            this.staffPinRandomLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // staffPinRandomCheckBox
            // 
            this.staffPinRandomCheckBox.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.staffPinRandomCheckBox.AutoSize = true;
            this.staffPinRandomCheckBox.Checked = true;
            this.staffPinRandomCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.staffPinRandomCheckBox.Location = new System.Drawing.Point(390, 139);
            this.staffPinRandomCheckBox.Margin = new System.Windows.Forms.Padding(0);
            this.staffPinRandomCheckBox.Name = "staffPinRandomCheckBox";
            this.staffPinRandomCheckBox.Size = new System.Drawing.Size(121, 24);
            this.staffPinRandomCheckBox.TabIndex = 23;
            this.staffPinRandomCheckBox.Text = "有効/無効";
            this.staffPinRandomCheckBox.UseVisualStyleBackColor = true;
            // 
            // staffPeepPreventionLabel
            // 
            this.staffPeepPreventionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.staffPeepPreventionLabel.AutoSize = true;
            this.staffPeepPreventionLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.staffPeepPreventionLabel.Location = new System.Drawing.Point(1, 130);
            this.staffPeepPreventionLabel.Margin = new System.Windows.Forms.Padding(0);
            this.staffPeepPreventionLabel.Name = "staffPeepPreventionLabel";
            this.staffPeepPreventionLabel.Size = new System.Drawing.Size(243, 42);
            this.staffPeepPreventionLabel.Text = "職員モード 覗き見ブロック";
            this.staffPeepPreventionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // staffPeepPreventionCheckBox
            // 
            this.staffPeepPreventionCheckBox.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.staffPeepPreventionCheckBox.AutoSize = true;
            this.staffPeepPreventionCheckBox.Checked = true;
            this.staffPeepPreventionCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.staffPeepPreventionCheckBox.Location = new System.Drawing.Point(390, 139);
            this.staffPeepPreventionCheckBox.Margin = new System.Windows.Forms.Padding(0);
            this.staffPeepPreventionCheckBox.Name = "staffPeepPreventionCheckBox";
            this.staffPeepPreventionCheckBox.Size = new System.Drawing.Size(121, 24);
            this.staffPeepPreventionCheckBox.TabIndex = 24;
            this.staffPeepPreventionCheckBox.Text = "有効/無効";
            this.staffPeepPreventionCheckBox.UseVisualStyleBackColor = true;
            if (this.enableFaceRecognitionRetry_)
            {
                // 
                // faceRecognitionRetryLabel
                // 
                this.faceRecognitionRetryLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
                this.faceRecognitionRetryLabel.AutoSize = true;
                this.faceRecognitionRetryLabel.BackColor = System.Drawing.Color.AliceBlue;
                this.faceRecognitionRetryLabel.Location = new System.Drawing.Point(1, 173);
                this.faceRecognitionRetryLabel.Margin = new System.Windows.Forms.Padding(0);
                this.faceRecognitionRetryLabel.Name = "faceRecognitionRetryLabel";
                this.faceRecognitionRetryLabel.Size = new System.Drawing.Size(243, 42);
                this.faceRecognitionRetryLabel.TabIndex = 24;
                this.faceRecognitionRetryLabel.Text = "顔認証リトライ回数";
                this.faceRecognitionRetryLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                // 
                // faceRecognitionRetryNumeric
                // 
                this.faceRecognitionRetryNumeric.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.faceRecognitionRetryNumeric.Location = new System.Drawing.Point(381, 180);
                this.faceRecognitionRetryNumeric.Margin = new System.Windows.Forms.Padding(0);
                this.faceRecognitionRetryNumeric.Maximum = new decimal(new int[] {5,0,0,0});
                this.faceRecognitionRetryNumeric.Name = "faceRecognitionRetryNumeric";
                this.faceRecognitionRetryNumeric.ReadOnly = true;
                this.faceRecognitionRetryNumeric.Size = new System.Drawing.Size(138, 27);
                this.faceRecognitionRetryNumeric.TabIndex = 26;
            }
            // 
            // serialPortLabel
            // 
            this.serialPortLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.serialPortLabel.AutoSize = true;
            this.serialPortLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.serialPortLabel.Location = new System.Drawing.Point(1, 216);
            this.serialPortLabel.Margin = new System.Windows.Forms.Padding(0);
            this.serialPortLabel.Name = "serialPortLabel";
            this.serialPortLabel.Size = new System.Drawing.Size(243, 42);
            this.serialPortLabel.Text = "シリアルポート";
            this.serialPortLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // serialPortCombo
            // 
            this.serialPortCombo.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.serialPortCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.serialPortCombo.FormattingEnabled = true;
            this.serialPortCombo.Location = new System.Drawing.Point(382, 225);
            this.serialPortCombo.Margin = new System.Windows.Forms.Padding(0, 0, 0, 12);
            this.serialPortCombo.Name = "serialPortCombo";
            this.serialPortCombo.Size = new System.Drawing.Size(100, 28);
            this.serialPortCombo.TabIndex = 26;
            if (this.readerNameVisible)
            {
                // 
                // equipmentNameLabel
                // 
                this.equipmentNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
                this.equipmentNameLabel.AutoSize = true;
                this.equipmentNameLabel.BackColor = System.Drawing.Color.AliceBlue;
                this.equipmentNameLabel.Location = new System.Drawing.Point(1, 302);
                this.equipmentNameLabel.Margin = new System.Windows.Forms.Padding(0);
                this.equipmentNameLabel.Name = "equipmentNameLabel";
                this.equipmentNameLabel.Size = new System.Drawing.Size(243, 42);
                this.equipmentNameLabel.Text = "カードリーダー名";
                this.equipmentNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                // 
                // equipmentNameText
                // 
                this.equipmentNameText.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.equipmentNameText.Location = new System.Drawing.Point(322, 309);
                this.equipmentNameText.Margin = new System.Windows.Forms.Padding(0);
                this.equipmentNameText.Name = "equipmentNameText";
                this.equipmentNameText.ReadOnly = true;
                this.equipmentNameText.Size = new System.Drawing.Size(257, 27);
                this.equipmentNameText.TabIndex = 19;
                this.equipmentNameText.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            }
            // 
            // loginIdLabel
            //
            this.loginIdLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.loginIdLabel.AutoSize = true;
            this.loginIdLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.loginIdLabel.Location = new System.Drawing.Point(1, 259);
            this.loginIdLabel.Margin = new System.Windows.Forms.Padding(0);
            this.loginIdLabel.Name = "loginIdLabel";
            this.loginIdLabel.Size = new System.Drawing.Size(243, 42);
            this.loginIdLabel.Text = "ログインID";
            this.loginIdLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // loginIdValue
            //
            this.loginIdValue.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.loginIdValue.AutoSize = true;
            this.loginIdValue.Location = new System.Drawing.Point(249, 259);
            this.loginIdValue.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.loginIdValue.Name = "loginIdValue";
            this.loginIdValue.Size = new System.Drawing.Size(403, 42);
            this.loginIdValue.Text = "F0";
            this.loginIdValue.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            if (this.enableUpdateTime_)
            {
                // 
                // updateTimeLabel
                //
                this.updateTimeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
                this.updateTimeLabel.AutoSize = true;
                this.updateTimeLabel.BackColor = System.Drawing.Color.AliceBlue;
                this.updateTimeLabel.Location = new System.Drawing.Point(1, 345);
                this.updateTimeLabel.Margin = new System.Windows.Forms.Padding(0);
                this.updateTimeLabel.Name = "updateTimeLabel";
                this.updateTimeLabel.Size = new System.Drawing.Size(243, 42);
                this.updateTimeLabel.TabIndex = 29;
                this.updateTimeLabel.Text = "EXC-9000Ver.UP許可時間";
                this.updateTimeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                // 
                // timePanel
                // 
                this.timePanel.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.timePanel.ColumnCount = 3;
                this.timePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 44.44444F));
                this.timePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
                this.timePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 44.44444F));
                this.timePanel.Controls.Add(this.updateEndTime, 2, 0);
                this.timePanel.Controls.Add(this.updateTimeDividerLabel, 1, 0);
                this.timePanel.Controls.Add(this.updateStartTime, 0, 0);
                this.timePanel.Location = new System.Drawing.Point(350, 345);
                this.timePanel.Margin = new System.Windows.Forms.Padding(0);
                this.timePanel.Name = "timePanel";
                this.timePanel.RowCount = 1;
                this.timePanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
                this.timePanel.Size = new System.Drawing.Size(200, 42);
                this.timePanel.TabIndex = 30;
                // 
                // updateEndTime
                // 
                this.updateEndTime.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.updateEndTime.Cursor = System.Windows.Forms.Cursors.IBeam;
                this.updateEndTime.CustomFormat = "HH:mm";
                this.updateEndTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
                this.updateEndTime.ImeMode = System.Windows.Forms.ImeMode.NoControl;
                this.updateEndTime.Location = new System.Drawing.Point(110, 7);
                this.updateEndTime.Margin = new System.Windows.Forms.Padding(0);
                this.updateEndTime.Name = "updateEndTime";
                this.updateEndTime.ShowUpDown = true;
                this.updateEndTime.Size = new System.Drawing.Size(90, 27);
                this.updateEndTime.TabIndex = 2;
                this.updateEndTime.Value = new System.DateTime(2021, 8, 18, 5, 0, 0, 0);
                // 
                // updateTimeDividerLabel
                //
                this.updateTimeDividerLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.updateTimeDividerLabel.AutoSize = true;
                this.updateTimeDividerLabel.Location = new System.Drawing.Point(91, 11);
                this.updateTimeDividerLabel.Name = "updateTimeDividerLabel";
                this.updateTimeDividerLabel.Size = new System.Drawing.Size(16, 20);
                this.updateTimeDividerLabel.TabIndex = 0;
                this.updateTimeDividerLabel.Text = "～";
                this.updateTimeDividerLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                // 
                // updateStartTime
                //
                this.updateStartTime.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.updateStartTime.Cursor = System.Windows.Forms.Cursors.IBeam;
                this.updateStartTime.CustomFormat = "HH:mm";
                this.updateStartTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
                this.updateStartTime.ImeMode = System.Windows.Forms.ImeMode.NoControl;
                this.updateStartTime.Location = new System.Drawing.Point(0, 7);
                this.updateStartTime.Margin = new System.Windows.Forms.Padding(0);
                this.updateStartTime.Name = "updateStartTime";
                this.updateStartTime.ShowUpDown = true;
                this.updateStartTime.Size = new System.Drawing.Size(88, 27);
                this.updateStartTime.TabIndex = 1;
                this.updateStartTime.Value = new System.DateTime(2021, 8, 18, 0, 0, 0, 0);
            }
            if (this.enableEmergencyResetter_)
            {
                // 
                // emergencyRestartLabel
                //
                this.emergencyRestartLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
                this.emergencyRestartLabel.AutoSize = true;
                this.emergencyRestartLabel.BackColor = System.Drawing.Color.PowderBlue;
                this.emergencyRestartLabel.Location = new System.Drawing.Point(1, 388);
                this.emergencyRestartLabel.Margin = new System.Windows.Forms.Padding(0);
                this.emergencyRestartLabel.Name = "emergencyRestartLabel";
                this.emergencyRestartLabel.Size = new System.Drawing.Size(243, 47);
                this.emergencyRestartLabel.TabIndex = 16;
                this.emergencyRestartLabel.Text = "ログ保存";
                this.emergencyRestartLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                // 
                // emergencyRestartButton
                //
                this.emergencyRestartButton.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.emergencyRestartButton.Location = new System.Drawing.Point(381, 391);
                this.emergencyRestartButton.Margin = new System.Windows.Forms.Padding(0);
                this.emergencyRestartButton.Name = "emergencyRestartButton";
                this.emergencyRestartButton.Size = new System.Drawing.Size(146, 47);
                this.emergencyRestartButton.TabIndex = 27;
                this.emergencyRestartButton.Text = "ログ保存";
                this.emergencyRestartButton.UseVisualStyleBackColor = true;
                this.emergencyRestartButton.Click += new System.EventHandler(this.emergencyRestartButton_Click);
            }
            this.smartPhoneTimeoutLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.smartPhoneTimeoutLabel.AutoSize = true;
            this.smartPhoneTimeoutLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.smartPhoneTimeoutLabel.Location = new System.Drawing.Point(1, 173);
            this.smartPhoneTimeoutLabel.Margin = new System.Windows.Forms.Padding(0);
            this.smartPhoneTimeoutLabel.Name = "smartPhoneTimeoutLabel";
            this.smartPhoneTimeoutLabel.Size = new System.Drawing.Size(243, 42);
            this.smartPhoneTimeoutLabel.TabIndex = 24;
            this.smartPhoneTimeoutLabel.Text = "スマホタイムアウト時間(秒)\n設定時間：30秒～600秒(10分)";
            this.smartPhoneTimeoutLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.smartPhoneCompleteTimeoutLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.smartPhoneCompleteTimeoutLabel.AutoSize = true;
            this.smartPhoneCompleteTimeoutLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.smartPhoneCompleteTimeoutLabel.Location = new System.Drawing.Point(1, 173);
            this.smartPhoneCompleteTimeoutLabel.Margin = new System.Windows.Forms.Padding(0);
            this.smartPhoneCompleteTimeoutLabel.Name = "smartPhoneCompleteTimeoutLabel";
            this.smartPhoneCompleteTimeoutLabel.Size = new System.Drawing.Size(243, 42);
            this.smartPhoneCompleteTimeoutLabel.TabIndex = 24;
            this.smartPhoneCompleteTimeoutLabel.Text = "スマホ完了画面タイムアウト時間(秒)\n設定時間：10秒～300秒(5分)";
            this.smartPhoneCompleteTimeoutLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.smartPhoneRemovalTimeoutLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.smartPhoneRemovalTimeoutLabel.AutoSize = true;
            this.smartPhoneRemovalTimeoutLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.smartPhoneRemovalTimeoutLabel.Location = new System.Drawing.Point(1, 173);
            this.smartPhoneRemovalTimeoutLabel.Margin = new System.Windows.Forms.Padding(0);
            this.smartPhoneRemovalTimeoutLabel.Name = "smartPhoneRemovalTimeoutLabel";
            this.smartPhoneRemovalTimeoutLabel.Size = new System.Drawing.Size(243, 42);
            this.smartPhoneRemovalTimeoutLabel.TabIndex = 24;
            this.smartPhoneRemovalTimeoutLabel.Text = "スマホ取り外しタイムアウト時間(秒)\n設定時間：10秒～300秒(5分)";
            this.smartPhoneRemovalTimeoutLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.staffPinTimeoutLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.staffPinTimeoutLabel.AutoSize = true;
            this.staffPinTimeoutLabel.BackColor = System.Drawing.Color.AliceBlue;
            this.staffPinTimeoutLabel.Location = new System.Drawing.Point(1, 173);
            this.staffPinTimeoutLabel.Margin = new System.Windows.Forms.Padding(0);
            this.staffPinTimeoutLabel.Name = "staffPinTimeoutLabel";
            this.staffPinTimeoutLabel.Size = new System.Drawing.Size(243, 42);
            this.staffPinTimeoutLabel.TabIndex = 24;
            this.staffPinTimeoutLabel.Text = "職員認証番号タイムアウト時間(秒)\n設定時間：30秒～600秒(10分)";
            this.staffPinTimeoutLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // smartPhoneTimeout
            // 
            this.smartPhoneTimeotNumeric.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.smartPhoneTimeotNumeric.Location = new System.Drawing.Point(381, 180);
            this.smartPhoneTimeotNumeric.Margin = new System.Windows.Forms.Padding(0);
            this.smartPhoneTimeotNumeric.Maximum = new decimal(new int[] { 600, 0, 0, 0 });
            this.smartPhoneTimeotNumeric.Minimum = new decimal(new int[] { 30, 0, 0, 0 });
            this.smartPhoneTimeotNumeric.Name = "smartPhoneTimeotNumeric";
            this.smartPhoneTimeotNumeric.Size = new System.Drawing.Size(100, 27);
            this.smartPhoneTimeotNumeric.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.smartPhoneTimeotNumeric.TabIndex = 26;
            this.staffPinTimeoutNumeric.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.staffPinTimeoutNumeric.Location = new System.Drawing.Point(381, 180);
            this.staffPinTimeoutNumeric.Margin = new System.Windows.Forms.Padding(0);
            this.staffPinTimeoutNumeric.Maximum = new decimal(new int[] { 600, 0, 0, 0 });
            this.staffPinTimeoutNumeric.Minimum = new decimal(new int[] { 30, 0, 0, 0 });
            this.staffPinTimeoutNumeric.Name = "staffPinTimeotNumeric";
            this.staffPinTimeoutNumeric.Size = new System.Drawing.Size(100, 27);
            this.staffPinTimeoutNumeric.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.staffPinTimeoutNumeric.TabIndex = 26;
            this.smartPhoneCompleteTimeoutNumeric.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.smartPhoneCompleteTimeoutNumeric.Location = new System.Drawing.Point(381, 180);
            this.smartPhoneCompleteTimeoutNumeric.Margin = new System.Windows.Forms.Padding(0);
            this.smartPhoneCompleteTimeoutNumeric.Maximum = new decimal(new int[] { 300, 0, 0, 0 });
            this.smartPhoneCompleteTimeoutNumeric.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
            this.smartPhoneCompleteTimeoutNumeric.Name = "smartPhoneCompleteTimeotNumeric";
            this.smartPhoneCompleteTimeoutNumeric.Size = new System.Drawing.Size(100, 27);
            this.smartPhoneCompleteTimeoutNumeric.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.smartPhoneCompleteTimeoutNumeric.TabIndex = 26;
            this.smartPhoneRemovalTimeoutNumeric.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.smartPhoneRemovalTimeoutNumeric.Location = new System.Drawing.Point(381, 180);
            this.smartPhoneRemovalTimeoutNumeric.Margin = new System.Windows.Forms.Padding(0);
            this.smartPhoneRemovalTimeoutNumeric.Maximum = new decimal(new int[] { 300, 0, 0, 0 });
            this.smartPhoneRemovalTimeoutNumeric.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
            this.smartPhoneRemovalTimeoutNumeric.Name = "smartPhoneRemovalTimeotNumeric";
            this.smartPhoneRemovalTimeoutNumeric.Size = new System.Drawing.Size(100, 27);
            this.smartPhoneRemovalTimeoutNumeric.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.smartPhoneRemovalTimeoutNumeric.TabIndex = 26;
            if (!this.enableEmergencyResetter_)
            {
                // 
                // emergencyRestartButton
                //
                this.emergencyRestartButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
                this.emergencyRestartButton.Location = new System.Drawing.Point(65, 510);
                this.emergencyRestartButton.Margin = new System.Windows.Forms.Padding(4);
                this.emergencyRestartButton.Name = "emergencyRestartButton";
                this.emergencyRestartButton.Size = new System.Drawing.Size(200, 60);
                this.emergencyRestartButton.TabIndex = 1;
                this.emergencyRestartButton.Text = "ログ保存 / 設定適用";
                this.emergencyRestartButton.UseVisualStyleBackColor = true;
                this.emergencyRestartButton.Click += new System.EventHandler(this.emergencyRestartButton_Click);
            }
            // 
            // settingSave
            //
            this.settingSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.settingSave.Location = new System.Drawing.Point(290, 510);
            this.settingSave.Margin = new System.Windows.Forms.Padding(4);
            this.settingSave.Name = "settingSave";
            this.settingSave.Size = new System.Drawing.Size(200, 60);
            this.settingSave.TabIndex = 2;
            this.settingSave.Text = "保存";
            this.settingSave.UseVisualStyleBackColor = true;
            this.settingSave.Click += new System.EventHandler(this.settingSave_Click);
            // 
            // settingCancel
            //
            this.settingCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.settingCancel.Location = new System.Drawing.Point(515, 510);
            this.settingCancel.Margin = new System.Windows.Forms.Padding(4);
            this.settingCancel.Name = "settingCancel";
            this.settingCancel.Size = new System.Drawing.Size(200, 60);
            this.settingCancel.TabIndex = 3;
            this.settingCancel.Text = "キャンセル";
            this.settingCancel.UseVisualStyleBackColor = true;
            this.settingCancel.Click += new System.EventHandler(this.settingCancel_Click);
            // 
            // ReaderSetting
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.ClientSize = new System.Drawing.Size(782, 580);
            if (!this.enableEmergencyResetter_)
            {
                this.Controls.Add(this.emergencyRestartButton);
            }
            this.Controls.Add(this.settingCancel);
            this.Controls.Add(this.settingSave);
            this.Controls.Add(this.settingLayoutPanel);
            this.Font = new System.Drawing.Font("Yu Gothic UI", 13.8F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "ReaderSetting";
            this.ShowIcon = false;
            this.Text = "顔認証付きカードリーダー　EXC-9000　設定";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.settingLayoutPanel.ResumeLayout(false);
            this.settingLayoutPanel.PerformLayout();
            if (this.enableFaceRecognitionRetry_)
            {
                ((System.ComponentModel.ISupportInitialize)(this.faceRecognitionRetryNumeric)).EndInit();
            }
            if (this.enableUpdateTime_)
            {
                this.timePanel.ResumeLayout(false);
                this.timePanel.PerformLayout();
            }
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private TableLayoutPanel settingLayoutPanel;

        private Label excVersionLabel;
        private Label excVersionValue;

        private Label powerSupplyLabel;
        private CheckBox powerSupplyCheckBox;

        private Label pinRandomLabel;
        private CheckBox pinRandomCheckBox;

        private Label peepPreventionLabel;
        private CheckBox peepPreventionCheckBox;

        private Label faceRecognitionRetryLabel;
        private NumericUpDown faceRecognitionRetryNumeric;

        private Label serialPortLabel;
        private ComboBox serialPortCombo;

        private Label loginIdLabel;
        private Label loginIdValue;

        // カードリーダー名
        private Label equipmentNameLabel;
        private TextBox equipmentNameText;

        // EXC更新許可時間
        private Label updateTimeLabel;
        private TableLayoutPanel timePanel;
        private Label updateTimeDividerLabel;
        private DateTimePicker updateStartTime;
        private DateTimePicker updateEndTime;

        //非常時用リセット
        private Label emergencyRestartLabel;
        public Button emergencyRestartButton;

        // 保存キャンセル
        private Button settingSave;
        private Button settingCancel;

        private Label staffPinRandomLabel;
        private CheckBox staffPinRandomCheckBox;

        private Label staffPeepPreventionLabel;
        private CheckBox staffPeepPreventionCheckBox;


        private Label smartPhoneTimeoutLabel;
        private NumericUpDown smartPhoneTimeotNumeric;

        private Label staffPinTimeoutLabel;
        private NumericUpDown staffPinTimeoutNumeric;

        private Label smartPhoneRemovalTimeoutLabel;
        private NumericUpDown smartPhoneRemovalTimeoutNumeric;

        private Label smartPhoneCompleteTimeoutLabel;
        private NumericUpDown smartPhoneCompleteTimeoutNumeric;
    }
}
