/*
 * Holds the application's settings as fields with defaults. load fills them from the "CARD READER
 * 01" section of card_reader_conf.ini and save writes them back, both through the IniOperation
 * created in the constructor. load asks OnshiAuthEngine for the connected reader name first and
 * returns false if that call throws. After that, most keys are read in their own try block, so a
 * bad or missing value is logged and loading goes on. For several keys whose text will not parse,
 * the current default is written back to the file. Version strings go to the INI file and, where a
 * path is set, to a text file under .\Update. Display flags are copied in from a dictionary by
 * loadDisplaySettings.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;

using System.Diagnostics;
using System.Management;
using Onshi;
using Communications;
using OnshiAuth;

namespace FaceCooperation
{
    public class Config {
        /// <summary>
        /// Absolute machine-wide folder, used only to build readerInfoFile. The paths starting with
        /// ".\" resolve against the process's current working directory.
        /// </summary>
        public static readonly string IniPath = @"C:\ProgramData\OQS-Auth\";
        public static readonly string appVersionPath = @".\Update\";
        public static readonly string targetVerFile = @".\targetVer.ini";
        public static readonly string cardReaderConfFile = @".\card_reader_conf.ini";
        public static readonly string readerInfoFile = IniPath + @"ReaderInfo.ini";
        public static readonly string pcExeVersionFile = appVersionPath + @"_FaceCooperationApp_version.txt";
        /// <summary>
        /// Null on purpose for WriteVersionInfo: that method returns after the INI write when the
        /// file path is null, so the PC OS version is stored only in the INI file.
        /// </summary>
        public static readonly string pcOsVersionFile = null;
        public static readonly string tabletExeVersionFile = appVersionPath + @"_EXC-9000App_version.txt";
        public static readonly string tabletOsVersionFile = appVersionPath + @"_EXC-9000Os_version.txt";
        public static readonly string tabletExeVersionTargetFile = appVersionPath + @"EXC-9000App_version.txt";
        public static readonly string tabletOsVersionTargetFile = appVersionPath + @"EXC-9000Os_version.txt";
        private IniOperation iniOperation;

        /// <summary>
        /// Section name for every key this class reads or writes in card_reader_conf.ini.
        /// </summary>
        private const string settingSection = "CARD READER 01";
        public const string telvimexDevice = "TELVIMEX EXC-9000CR 0";
        public const string sonyDevice = "Sony FeliCa Port/PaSoRi 3.0";
        public const string vendorId_ = "ATL";
        public const string MNP_Info_ID = "ATL_MNP_INFO";
        public const string MNP_Msg_ID = "ATL_MNP_MSG";

        public const string LogPath = @".\logs";
        public const int MaxLogDate = 15;

        public readonly string updateZipFileName = "Update.zip";
        public string osUpdateFilePath = @".\OsUpdate";
        public string uwpUpdateFilePath = @".\UwpUpdate";
        public string bathUpdateFilePath = @".\UwpUpdate\batch";
        public string stateSendFilePath = @".\UwpUpdate\batch\LocalState";
        public string tabletLogPath = @".\logs";

        public string messageLang = "JA";

        public string deviceId = "";

        public string passWord = "";

        public string portName = "COM3";

        public string readerName = "";
        public string configuredReaderName = "";
        /// <summary>
        /// The default window covers the whole day, 00:00 to 23:59. load replaces it only when
        /// updateTime_ is true.
        /// </summary>
        public TimeSpan updateEndTime = new TimeSpan(23, 59, 0);
        public TimeSpan updateStartTime = new TimeSpan(0, 0, 0);

        /// <summary>
        /// load and save do not check these two constants; they check the instance fields
        /// enableFaceRecognitionRetry_ and updateTime_ instead.
        /// </summary>
        public const bool enableFaceRecognitionRetry = false;
        public const bool updateTime = false;

        public bool powerSupply = true;

        public bool randomizePinNumbers = true;
        public bool updataNecessary;
        public bool usePeepPreventionGrids = true;
        public bool staffPinRandomize = true;


        public const uint stubVer = 3009007;

        public uint smartPhoneTimeout = 300;
        public uint staffPinTimeOut = 180;
        public uint smartPhoneCompleteTimeout = 30;
        public uint smartPhoneRemovalTimeout = 30;
        public uint facialRecogRetries = 5;
        /// <summary>
        /// Starts as NaN and is not assigned by load or save. Any comparison with NaN is false, so
        /// code that reads it needs float.IsNaN to tell an unset value apart.
        /// </summary>
        public float facialRecogAccuracy = float.NaN;
        public float facialRecogMaskAccuracy = float.NaN;

        // 対応バージョン定義
        public static uint onshiVersion = 0;
        public static readonly uint refillSupportVersion = 2002090;
        public static readonly uint publicExpenseSupportVersion = 3000000;
        public static readonly uint getVerificationNumberBSupportVersion = 3000005;
        public static readonly uint electronicMedicalRecordSupportVersion = 3009005;


        public const string translationResourcePath = @".\Properties\message.resx";

        public const string termsResourcePath = @".\Properties\terms.resx";

        /// <summary>
        /// The same key encrypts "status" in save and UpdatePassword and decrypts it in load. If it
        /// changes, stored passwords no longer decrypt; load logs the exception and leaves passWord
        /// as it was.
        /// </summary>
        public static readonly byte[] cryptoKey = Encoding.ASCII.GetBytes("PLACEHOLDER_KEY_32_BYTES_LONG___");

        public static readonly string termsVerFile = @".\Properties\terms_ver.txt";

        /// <summary>
        /// load sets only the string. tabletVersionInt is filled only by WriteTabletExeVersion, so
        /// it stays 0 until that runs.
        /// </summary>
        public string tabletExeVersion;
        public uint tabletVersionInt;

        public bool staffPeepGrids = false;

        /// <summary>
        /// Read from the first line of targetVer.ini. An empty file gives a null line, which
        /// Convert.ToUInt32 turns into 0.
        /// </summary>
        public uint targetVersion = 0;

        public uint current_termsVer = 0;
        public uint get_termsVer = 0;

        /// <summary>
        /// These flags stay false until loadDisplaySettings receives a non-null dictionary.
        /// </summary>
        public bool displayDiseasesConsent = false;

        public bool displayMedicalRecordsConsent = false;

        public bool displayPharmaceuticalConsent = false;

        public bool displayDiagnosisConsent = false;

        public bool displaySurgeryConsent = false;

        public bool displayPrescriptionIssuing = false;

        public bool displayPrescriptionProcessing = false;

        public bool displayPointCodeDispensing = false;

        public bool displayCISUsageFlg = false;

        public bool displaySPUsageFlg = false;
        public bool displayPasscodeSetFlg = false;

        public bool displayTermsUpdate = false;
        public bool enableFaceRecognitionRetry_ = false;
        public bool updateTime_ = false;
        public bool getVerificationNumberB_Request = false;
        public bool pinB_Response = false;


        public string pairReaderName = "";

        public string pairReaderId = "";



        public Config() {
            iniOperation = new IniOperation();
        }

        /// <summary>
        /// Returns false only when the reader-name lookup throws. Later steps outside a try block
        /// (the camera query, the ReaderInfo.ini fallback and the opening of the two version files)
        /// can throw out of load instead of returning. Otherwise it returns true, even if some keys
        /// failed.
        /// </summary>
        public bool load() {
            try {
                // readerName is the reader actually connected now. configuredReaderName below is
                // the name stored in the INI file; the two are kept apart so callers can compare
                // them.
                readerName = OnshiAuthEngine.GetReaderName();
                Communications.Log.info("(ReaderCheck) Connect ReaderName: " + readerName, "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(ReaderCheck) " + e.Message, "PC");
                return false;
            }

            // Only logs whether a matching camera is present and never stops loading.
            GetCameraDevice();

            // 設定読み込み
            try {
                configuredReaderName = iniOperation.GetValueString(settingSection, "readerName", cardReaderConfFile);
                Communications.Log.info("(ConfigLoad) readerName: " + readerName, "PC");
            }
            catch (ArgumentNullException) {
                Communications.Log.info("(Config Load) ReaderName ArgumentNullException", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) ReaderName Exception: " + e.Message, "PC");
            }

            try {
                deviceId = iniOperation.GetValueString(settingSection, "deviceId", cardReaderConfFile);
                Communications.Log.info("(ConfigLoad) deviceId: " + deviceId, "PC");
            }
            catch (ArgumentNullException) {
                Communications.Log.info("(Config Load) deviceId ArgumentNullException", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) deviceId Exception: " + e.Message, "PC");
            }

            // If the conf file has no deviceId, the ID is looked up in ReaderInfo.ini under a
            // section named after the connected reader. This lookup is not in a try block.
            if (deviceId == null || deviceId == "") {
                deviceId = iniOperation.GetValueString(readerName, "deviceId", readerInfoFile);
            }

            try {
                // "status" holds the password encrypted with AesEngine. A decrypt failure is
                // logged at info level and passWord keeps its empty default.
                var pwd_enc = iniOperation.GetValueString(settingSection, "status", cardReaderConfFile);
                passWord = AesEngine.decrypt(pwd_enc, cryptoKey);
                Communications.Log.info("(ConfigLoad) status loaded", "PC");
            }
            catch (ArgumentNullException) {
                Communications.Log.info("(Config Load) status: null", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.info("(Config Load) status Exception: " + e.Message, "PC");
            }

            try {
                portName = iniOperation.GetValueString(settingSection, "serial_port", cardReaderConfFile);
                Communications.Log.info("(ConfigLoad) serial_port: " + portName, "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) serial_port Exception: " + e.Message, "PC");
            }

            try {
                tabletExeVersion = iniOperation.GetValueString(settingSection, "tablet_exe_version", cardReaderConfFile);
                Communications.Log.info("(ConfigLoad) tablet_exe_version: " + tabletExeVersion, "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) tablet_exe_version Exception: " + e.Message, "PC");
            }

            try {
                // Convert.ToBoolean accepts "True" and "False" in any case, which is what save
                // writes with bool.ToString. A null string gives false rather than keeping the
                // default of true.
                powerSupply = Convert.ToBoolean(iniOperation.GetValueString(settingSection, "power_supply", cardReaderConfFile));
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) power_supply Exception: " + e.Message, "PC");
            }

            try {
                usePeepPreventionGrids = Convert.ToBoolean(iniOperation.GetValueString(settingSection, "peep_prevention", cardReaderConfFile));
                Communications.Log.info($"(ConfigLoad) peep_prevention: {usePeepPreventionGrids}", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) peep_prevention Exception: " + e.Message, "PC");
            }

            try {
                randomizePinNumbers = Convert.ToBoolean(iniOperation.GetValueString(settingSection, "pin_random", cardReaderConfFile));
                Communications.Log.info($"(ConfigLoad) pin_random: {randomizePinNumbers}", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) pin_random Exception: " + e.Message, "PC");
            }

            // Read only when the instance flag is set. save uses the same flag, so the retry count
            // goes into or out of the file together.
            if (enableFaceRecognitionRetry_) {
                try {
                    facialRecogRetries = Convert.ToUInt32(iniOperation.GetValueString(settingSection, "face_recognition_retry", cardReaderConfFile));
                } catch (System.Exception e) {
                    Communications.Log.error("(Config Load) face_recognition_retry Exception: " + e.Message, "PC");
                }
            }

            if (updateTime_) {
                try {
                    // Convert.ToDateTime reads a time such as "06:30" as today's date at 06:30,
                    // and TimeOfDay keeps only 06:30:00. This matches the hh:mm text that save
                    // writes.
                    updateStartTime = Convert.ToDateTime(iniOperation.GetValueString(settingSection, "update_start_time", cardReaderConfFile)).TimeOfDay;
                }
                catch (System.Exception e) {
                    Communications.Log.error("(Config Load) update_start_time Exception: " + e.Message, "PC");
                }
                try {
                    updateEndTime = Convert.ToDateTime(iniOperation.GetValueString(settingSection, "update_end_time", cardReaderConfFile)).TimeOfDay;
                }
                catch (System.Exception e) {
                    Communications.Log.error("(Config Load) update_end_time Exception: " + e.Message, "PC");
                }
            }

            // Only the parse is inside the try. A missing targetVer.ini throws from the
            // StreamReader constructor and leaves load without a return value.
            using (StreamReader sr = new StreamReader(targetVerFile)) {
                try {
                    targetVersion = Convert.ToUInt32(sr.ReadLine());
                }
                catch (System.Exception e) {
                    Communications.Log.error("(Config Load) Load targetVerFile Exception: " + e.Message, "PC");
                }
            }

            // Same pattern as targetVer.ini. current_termsVer is the terms version shipped in
            // Properties, and get_termsVer is left for other code to fill.
            using (StreamReader sr = new StreamReader(termsVerFile)) {
                try {
                    current_termsVer = Convert.ToUInt32(sr.ReadLine());
                }
                catch (System.Exception e) {
                    Communications.Log.error("(Config Load) Load termsVerFile Exception: " + e.Message, "PC");
                }
            }

            try {
                pairReaderName = iniOperation.GetValueString(settingSection, "pairReaderName", cardReaderConfFile);
                if (string.IsNullOrEmpty(pairReaderName)) {
                    iniOperation.SetValue(settingSection, "pairReaderName", pairReaderName, cardReaderConfFile);
                }
                Communications.Log.info("(ConfigLoad) pairReaderName: " + pairReaderName, "PC");
            }
            catch {
                Communications.Log.info("(Config Load) pairReaderName Exception", "PC");
            }
            try {
                pairReaderId = iniOperation.GetValueString(settingSection, "pairReaderId", cardReaderConfFile);
                if (string.IsNullOrEmpty(pairReaderId)) {
                    iniOperation.SetValue(settingSection, "pairReaderId", pairReaderId, cardReaderConfFile);
                }
                Communications.Log.info("(ConfigLoad) pairReaderId: " + pairReaderId, "PC");
            }
            catch {
                Communications.Log.info("(Config Load) pairReaderId Exception", "PC");
            }


            try {
                // A FormatException, for example from "yes", keeps the default false and writes
                // "False" back so the file becomes readable. Any other exception is only logged.
                staffPeepGrids = Convert.ToBoolean(iniOperation.GetValueString(settingSection, "staff_peep_grids", cardReaderConfFile));
                Communications.Log.info($"(ConfigLoad) staff_peep_grids: {staffPeepGrids}", "PC");
            }
            catch (FormatException) {
                iniOperation.SetValue(settingSection, "staff_peep_grids", staffPeepGrids.ToString(), cardReaderConfFile);
                Communications.Log.info($"(ConfigLoad) staff_peep_grids: {staffPeepGrids}", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) staff_peep_grids Exception: " + e.Message, "PC");
            }

            try {
                staffPinRandomize = Convert.ToBoolean(iniOperation.GetValueString(settingSection, "staff_pin_randomize", cardReaderConfFile));
                Communications.Log.info($"(ConfigLoad) staff_pin_randomize: {staffPinRandomize}", "PC");
            }
            catch (FormatException) {
                iniOperation.SetValue(settingSection, "staff_pin_randomize", staffPinRandomize.ToString(), cardReaderConfFile);
                Communications.Log.info($"(ConfigLoad) staff_pin_randomize: {staffPinRandomize}", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) staff_pin_randomize Exception: " + e.Message, "PC");
            }

            try {
                // Text such as "abc" raises a FormatException, so 300 is kept and written back.
                // "-5" raises an OverflowException, which lands in the general catch, so 300 is
                // kept but nothing is written. A null string converts to 0 without any exception.
                smartPhoneTimeout = Convert.ToUInt32(iniOperation.GetValueString(settingSection, "smartphone_timeout", cardReaderConfFile));
                Communications.Log.info($"(ConfigLoad) smartphone_timeout: {smartPhoneTimeout}", "PC");
            }
            catch (FormatException) {
                iniOperation.SetValue(settingSection, "smartphone_timeout", smartPhoneTimeout.ToString(), cardReaderConfFile);
                Communications.Log.info($"(ConfigLoad) smartphone_timeout: {smartPhoneTimeout}", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) smartphone_timeout Exception: " + e.Message, "PC");
            }

            try {
                staffPinTimeOut = Convert.ToUInt32(iniOperation.GetValueString(settingSection, "staff_pin_timeout", cardReaderConfFile));
                Communications.Log.info($"(ConfigLoad) staff_pin_timeout: {staffPinTimeOut}", "PC");
            }
            catch (FormatException) {
                iniOperation.SetValue(settingSection, "staff_pin_timeout", staffPinTimeOut.ToString(), cardReaderConfFile);
                Communications.Log.info($"(ConfigLoad) staff_pin_timeout: {staffPinTimeOut}", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) staff_pin_timeout Exception: " + e.Message, "PC");
            }

            try {
                smartPhoneRemovalTimeout = Convert.ToUInt32(iniOperation.GetValueString(settingSection, "smartphone_removal_timeout", cardReaderConfFile));
                Communications.Log.info($"(ConfigLoad) smartphone_removal_timeout: {smartPhoneRemovalTimeout}", "PC");
            }
            catch (FormatException) {
                iniOperation.SetValue(settingSection, "smartphone_removal_timeout", smartPhoneRemovalTimeout.ToString(), cardReaderConfFile);
                Communications.Log.info($"(ConfigLoad) smartphone_removal_timeout: {smartPhoneRemovalTimeout}", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) smartphone_removal_timeout Exception: " + e.Message, "PC");
            }

            try {
                smartPhoneCompleteTimeout = Convert.ToUInt32(iniOperation.GetValueString(settingSection, "smartphone_complete_timeout", cardReaderConfFile));
                Communications.Log.info($"(ConfigLoad) smartphone_complete_timeout: {smartPhoneCompleteTimeout}", "PC");
            }
            catch (FormatException) {
                iniOperation.SetValue(settingSection, "smartphone_complete_timeout", smartPhoneCompleteTimeout.ToString(), cardReaderConfFile);
                Communications.Log.info($"(ConfigLoad) smartphone_complete_timeout: {smartPhoneCompleteTimeout}", "PC");
            }
            catch (System.Exception e) {
                Communications.Log.error("(Config Load) smartphone_complete_timeout Exception: " + e.Message, "PC");
            }

            return true;
        }
        /// <summary>
        /// Writes every persisted field, one key at a time. The first SetValue that throws stops
        /// the rest and returns false, and keys already written stay changed. Returns true only
        /// when all writes succeed.
        /// </summary>
        public bool save() {
            try {
                iniOperation.SetValue(settingSection, "power_supply", powerSupply.ToString(), cardReaderConfFile);
                iniOperation.SetValue(settingSection, "pin_random", randomizePinNumbers.ToString(), cardReaderConfFile);
                iniOperation.SetValue(settingSection, "peep_prevention", usePeepPreventionGrids.ToString(), cardReaderConfFile);
                if (enableFaceRecognitionRetry_) {
                    iniOperation.SetValue(settingSection, "face_recognition_retry", facialRecogRetries.ToString(), cardReaderConfFile);
                }
                iniOperation.SetValue(settingSection, "serial_port", portName, cardReaderConfFile);
                // The hh\:mm format gives two-digit hours and minutes, so 23:59 is written as
                // "23:59", which load's Convert.ToDateTime reads back.
                iniOperation.SetValue(settingSection, "update_start_time", this.updateStartTime.ToString(@"hh\:mm", null), cardReaderConfFile);
                iniOperation.SetValue(settingSection, "update_end_time", this.updateEndTime.ToString(@"hh\:mm", null), cardReaderConfFile);
                // The connected reader name is stored as the configured one, and
                // configuredReaderName is updated below to match after a successful write.
                iniOperation.SetValue(settingSection, "readerName", readerName, cardReaderConfFile);
                iniOperation.SetValue(settingSection, "deviceId", deviceId, cardReaderConfFile);

                // An empty passWord skips the write, so clearing the field does not erase the
                // stored "status".
                if (!string.IsNullOrEmpty(passWord)) {
                    var pwd_enc = AesEngine.encrypt(passWord, cryptoKey);
                    iniOperation.SetValue(settingSection, "status", pwd_enc, cardReaderConfFile);
                }

                configuredReaderName = readerName;

                iniOperation.SetValue(settingSection, "pairReaderName", pairReaderName, cardReaderConfFile);
                iniOperation.SetValue(settingSection, "pairReaderId", pairReaderId, cardReaderConfFile);


                iniOperation.SetValue(settingSection, "staff_peep_grids", staffPeepGrids.ToString(), cardReaderConfFile);
                iniOperation.SetValue(settingSection, "staff_pin_randomize", staffPinRandomize.ToString(), cardReaderConfFile);
                iniOperation.SetValue(settingSection, "smartphone_timeout", smartPhoneTimeout.ToString(), cardReaderConfFile);
                iniOperation.SetValue(settingSection, "staff_pin_timeout", staffPinTimeOut.ToString(), cardReaderConfFile);
                iniOperation.SetValue(settingSection, "smartphone_removal_timeout", smartPhoneRemovalTimeout.ToString(), cardReaderConfFile);
                iniOperation.SetValue(settingSection, "smartphone_complete_timeout", smartPhoneCompleteTimeout.ToString(), cardReaderConfFile);
                return true;
            }
            catch (Exception e) {
                Communications.Log.error("(Config Save) Exception: " + e.Message, "PC");
            }

            return false;
        }

        /// <summary>
        /// Returns defaultValue when the dictionary is null or has no entry for the key. Otherwise
        /// it returns the stored value, even when that value is false.
        /// </summary>
        public static bool GetValueOrDefault(Dictionary<string, bool> dictionary, string key, bool defaultValue) {
            if (dictionary == null) {
                return defaultValue;
            }
            bool value;
            if (!dictionary.TryGetValue(key, out value)) {
                return defaultValue;
            }
            return value;
        }

        /// <summary>
        /// A null dictionary leaves every flag as it was. A non-null one reassigns the ten flags
        /// listed below, and each missing key becomes false. displayPointCodeDispensing is not set
        /// here.
        /// </summary>
        public void loadDisplaySettings(Dictionary<string, bool> displayConfig) {
            if (displayConfig == null) {
                return;
            }
            displayDiseasesConsent = GetValueOrDefault(displayConfig, OnshiConfigKeys.DiseasesDisplayFlg, false);
            displayMedicalRecordsConsent = GetValueOrDefault(displayConfig, OnshiConfigKeys.HealthDisplayFlg, false);
            displayPharmaceuticalConsent = GetValueOrDefault(displayConfig, OnshiConfigKeys.PharmDisplayFlg, false);
            displayDiagnosisConsent = GetValueOrDefault(displayConfig, OnshiConfigKeys.DiagnosisDisplayFlg, false);
            displaySurgeryConsent = GetValueOrDefault(displayConfig, OnshiConfigKeys.SurgeryDisplayFlg, false);
            displayPrescriptionIssuing = GetValueOrDefault(displayConfig, OnshiConfigKeys.PrescriptionPublishDisplayFlag, false);
            displayPrescriptionProcessing = GetValueOrDefault(displayConfig, OnshiConfigKeys.PrescriptionHandlingDisplayFlag, false);
            displayCISUsageFlg = GetValueOrDefault(displayConfig, OnshiConfigKeys.CISUsageFlg, false);
            displaySPUsageFlg = GetValueOrDefault(displayConfig, OnshiConfigKeys.SPUsageFlg, false);
            displayPasscodeSetFlg = GetValueOrDefault(displayConfig, OnshiConfigKeys.PasscodeSetFlg, false);

            // Issuing and processing are never both left on. For example, if both come in as true,
            // issuing is cleared and only processing stays true.
            if (displayPrescriptionIssuing && displayPrescriptionProcessing) {
                displayPrescriptionIssuing = false;
                displayPrescriptionProcessing = true;
            }
        }


        /// <summary>
        /// Write errors are logged and swallowed. Callers such as UpdateDeviceId therefore update
        /// their field even when the file write failed.
        /// </summary>
        public void WriteIniInfo(string value, string iniIdent) {
            try {
                iniOperation.SetValue(settingSection, iniIdent, value, cardReaderConfFile);
            } catch (Exception e) {
                Communications.Log.error("(Initialize) " + iniIdent + " Write Exception: " + e.Message, "PC");
            }

        }

        /// <summary>
        /// Logs the value, writes it under iniIdent, and then, if plainTextFile is not null,
        /// replaces that file with a single line holding the version.
        /// </summary>
        public void WriteVersionInfo(string version, string plainTextFile, string iniIdent) {
            Communications.Log.info("(Initialize) " + iniIdent + ": " + version, "PC");
            WriteIniInfo(version, iniIdent);

            if (plainTextFile == null) {
                return;
            }

            try {
                var dir = Path.GetDirectoryName(plainTextFile);
                if (!File.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }

                // StreamWriter with only a path overwrites any existing file, so the file always
                // holds just the latest version.
                StreamWriter sw = new StreamWriter(plainTextFile);
                sw.WriteLine(version);
                sw.Close();
            } catch (Exception e) {
                Communications.Log.error("(Initialize) " + plainTextFile + " Write Exception: " + e.Message, "PC");
            }
        }

        public void WriteTabletOsVersion(string version) {
            WriteVersionInfo(version, tabletOsVersionFile, "Tablet_os_version");
        }

        public void WriteTabletExeVersion(string version) {

            tabletExeVersion = version;
            // Removes the dots and parses the rest, so "1.2.3" becomes 123. A value with other
            // characters, an empty string or one too large for uint throws here, before anything
            // is written.
            tabletVersionInt = uint.Parse(tabletExeVersion.Replace(".", ""));

            WriteVersionInfo(version, tabletExeVersionFile, "Tablet_exe_version");
        }

        public string getPcExeVersion() {
            // FileVersion comes from the version resource of the running assembly's file and can
            // be null if that resource is absent.
            var fileInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return fileInfo.FileVersion;
        }

        public string getPcOsVersion() {
            var os = System.Environment.OSVersion;
            // Example shape: "Win32NT - 10.0.x.y - Microsoft Windows NT 10.0.x.y", that is the
            // platform, the numeric version and the full version string.
            return String.Format("{0} - {1} - {2}", os.Platform, os.Version, os.VersionString);
        }

        public void WritePcOsVersion(string version) {
            WriteVersionInfo(version, pcOsVersionFile, "PC_os_version");
        }

        public void WritePcExeVersion(string version) {
            WriteVersionInfo(version, pcExeVersionFile, "PC_exe_version");
        }

        /// <summary>
        /// Writes the file first and then sets the field. Because WriteIniInfo swallows errors, the
        /// field changes even if the write failed.
        /// </summary>
        public void UpdateDeviceId(string value) {
            WriteIniInfo(value, "deviceId");
            deviceId = value;
        }

        /// <summary>
        /// Takes the plain password and writes it encrypted, as save does, since load decrypts
        /// "status".
        /// </summary>
        public void UpdatePassword(string value) {
            WriteIniInfo(AesEngine.encrypt(value, cryptoKey), "status");
            passWord = value;
        }

        public void UpdateConfiguredReaderName(string value) {
            WriteIniInfo(value, "readerName");
            configuredReaderName = value;
        }

        /// <summary>
        /// Runs a WMI query for Plug and Play devices whose name contains "ME Cam" and only logs
        /// whether any matched. The result is not returned.
        /// </summary>
        public void GetCameraDevice() {
            var deviceName = "ME Cam";
            ManagementObjectCollection mbsList;

            using (ManagementObjectSearcher mbs = new ManagementObjectSearcher("Select * From Win32_PnPEntity WHERE Name LIKE \"%" + deviceName + "%\"")) {
                mbsList = mbs.Get();
            }

            if (mbsList.Count == 0) {
                Communications.Log.error("(CameraCheck) CameraDeviceName not found", "PC");
            }
            else {
                Communications.Log.info("(CameraCheck) CameraDeviceName found", "PC");
            }
            mbsList.Dispose();
        }
    }
}
