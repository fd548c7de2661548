/*
 * Runs a modal wizard that pairs one card reader with this terminal, stores its name and ID in
 * `Program.config_` and saves them to the ini file. The screen is a state machine. `ChagneStep`
 * records the new `Status` in `status_` and rewrites the title, message, button texts and image
 * and button visibility. `nextButton_Click` reads `status_`, calls the reader APIs
 * (`GetCardReaderList`, `DetectCardSet`) or saves the config, and picks the next step from the
 * results. `pairList` and the `regist*` fields carry data from one click to the next. When a save
 * fails, `SettingLoad` restores the config from the ini file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace FaceCooperation
{
    public partial class PairingForm : Form
    {
        /// <summary>
        /// 画面管理
        /// </summary>
        private enum Status : uint
        {
            /// <summary>通常登録Ⅰ</summary>
            Normal_1 = 0,
            /// <summary>通常登録Ⅱ</summary>
            Normal_2 = 1,
            /// <summary>通常登録Ⅲ</summary>
            Normal_3 = 2,
            /// <summary>通常登録Ⅳ</summary>
            Normal_4 = 3,
            /// <summary>通常登録Ⅴ（実施の対象外）</summary>
            Normal_5 = 4,

            /// <summary>更新Ⅰ－１</summary>
            Update_1_1 = 5,
            /// <summary>更新Ⅰ－２</summary>
            Update_1_2 = 6,
            /// <summary>更新Ⅰ－３</summary>
            Update_1_3 = 7,
            /// <summary>更新Ⅱ</summary>
            Update_2 = 8,

            /// <summary>削除Ⅰ</summary>
            Delete_1 = 9,
            /// <summary>削除Ⅱ</summary>
            Delete_2 = 10,

            /// <summary>エラーⅠ</summary>
            Error_1 = 11,
            /// <summary>エラーⅡ</summary>
            Error_2 = 12,
            /// <summary>エラーⅢ</summary>
            Error_3 = 13,
            /// <summary>エラーⅣ</summary>
            Error_4 = 14,

            /// <summary>キャンセル</summary>
            Cancel = 15
        };

        /// <summary>現在状態</summary>
        private Status status_ = Status.Normal_1;

        /// <summary>カードリーダーリスト</summary>
        Dictionary<string, string> pairList = new Dictionary<string, string>();
        /// <summary>
        /// Filled from `DetectCardSet` in the Normal_2 click, shown on the Normal_3 screen, and
        /// written to the config only when Normal_3 is confirmed.
        /// </summary>
        string registReaderName;
        string registReaderId;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PairingForm()
        {
            // The controls must exist before `ChagneStep` sets their text. A null or empty stored
            // reader name starts the registration flow; any other value starts the update flow,
            // which shows the current pairing.
            InitializeComponent();

            //ペアリングリーダ名有無判定
            if (string.IsNullOrEmpty(Program.config_.pairReaderName))
            {
                //無しの場合
                //画面初期描画（ペアリング登録Ⅰ）
                ChagneStep(Status.Normal_1);
            }
            else
            {
                //有りの場合
                //画面初期描画（ペアリング登録更新Ⅰ－１）
                ChagneStep(Status.Update_1_1);
            }
        }

        /// <summary>
        /// ペアリング登録更新画面の表示
        /// </summary>
        public static void ShowPairingUpdate()
        {
            // `ShowDialog` blocks the caller until one of the terminal steps calls `Close` from
            // `nextButton_Click`.
            PairingForm f = new PairingForm();
            f.ShowDialog();
        }

        /// <summary>
        /// 画面遷移
        /// </summary>
        /// <param name="status"></param>
        private void ChagneStep(Status status)
        {
            // Both images are hidden on every step. Only Normal_1 shows `paringPictureBox` again
            // and only Normal_2 shows `scanPictureBox`, so no image carries over from an earlier
            // screen.
            paringPictureBox.Visible = false;
            scanPictureBox.Visible = false;

            // Each case stores its own status into `status_`, and `nextButton_Click` later
            // dispatches on that value. `backButton` is only ever hidden here. Every step that
            // hides it (Normal_4, Update_1_3, Delete_2, Error_3, Error_4, Cancel) maps to `Close`
            // in `nextButton_Click`, so a hidden back button is never needed again.
            switch (status)
            {
                case Status.Normal_1:
                    //普通の設定
                    status_ = Status.Normal_1;
                    title.Text = "ペアリング登録を開始します。";
                    message.Text =
                        "使用する 汎用カードリーダーを資格確認端末へ接続してください。" +
                        "\n登録にはマイナンバーカードが必要です。実物のマイナンバーカードを手元に準備したら、" +
                        "\n[登録を開始する]ボタンをクリックしてください。" +
                        "\n\n<汎用カードリーダー接続時の注意点>" +
                        "\n・USBハブやUSB延長ケーブルを使用すると、動作が不安定になる場合があります。" +
                        "\n  使用しないでください。" +
                        "\n・電波が発生する機器や電波に影響を及ぼす金属で出来たものなどの近くに" +
                        "\n  汎用カードリーダーを設置しますと動作が不安定になる場合があります。" +
                        "\n・ソニー株式会社のカードリーダー PaSoRi(パソリ) をペアリングすることはできません。" +
                        "\n・汎用カードリーダーが複数台設置されている場合、次のステップで行う実物のマイナンバーカードを使った登録作業を" +
                        "\n  実施した汎用カードリーダーのみがペアリングされます。" +
                        "\n・汎用カードリーダー登録後、本資格確認端末を再起動する必要がありますので、" +
                        "\n  登録作業は、端末再起動が可能な状況で行ってください。";
                    paringPictureBox.Visible = true;
                    nextButton.Text = "登録を開始する";
                    deleteButton.Visible = false;
                    break;
                // Reached only after `pairList` was filled with a non-empty result. The count and
                // the names come from that dictionary as it stands.
                case Status.Normal_2:
                    status_ = Status.Normal_2;
                    // For example, two connected readers give a title with "2つ".
                    title.Text = string.Format("接続されているカードリーダーの名称が {0}つ 見つかりました。", pairList.Count);
                    message.Text = "■接続されているカードリーダー名\n\n";

                    // The keys are the reader names; the IDs in the values are not shown on this
                    // screen.
                    foreach(string name in pairList.Keys)
                    {
                        message.Text += " ・" + name  + "\n";
                    }

                    message.Text += "\n\nペアリング登録したい汎用カードリーダーの上に、\n実物のマイナンバーカードを置いてから[次へ]ボタンをクリックしてください。";
                    scanPictureBox.Visible = true;
                    nextButton.Text = "次へ";
                    deleteButton.Visible = false;
                    break;
                case Status.Normal_3:
                    status_ = Status.Normal_3;
                    title.Text = "登録する汎用カードリーダー名の確認をします。";
                    // `registReaderName` was set by the `DetectCardSet` call that led here, so it
                    // names the reader where the card was detected.
                    message.Text = "いま、実物のマイナンバーカードがかざされている登録するカードリーダー名は、\n ・" + registReaderName + "です。\n\nこの汎用カードリーダーをスマホ用カードリーダーとしてペアリングする場合は、\n[登録する]ボタンをクリックしてください。";
                    nextButton.Text = "登録する";
                    deleteButton.Visible = false;
                    break;
                case Status.Normal_4:
                    status_ = Status.Normal_4;
                    title.Text = "ペアリング登録が完了しました。";
                    message.Text = "汎用カードリーダーに置いた実物のマイナンバーカードを取り外してください。\n[終了する]ボタンをクリックして終了してください。\n\nペアリング状態を更新したので資格確認端末の再起動が必要です。\n再起動するまでは、スマートフォンでの資格確認は行えません。\n\n【注意】\nオンライン資格確認等システムの環境設定情報の「スマホによる本人確認」を\n「利用する」に設定しないと「スマートフォンを利用」のボタンは表示されません。";
                    nextButton.Text = "終了する";
                    backButton.Visible = false;
                    deleteButton.Visible = false;
                    break;
                // This case neither stores the status nor changes any text. Only the image hiding
                // above takes effect, and the previous screen's text stays.
                case Status.Normal_5: //実施の対象外
                    break;

                // Shows the stored name and ID from the config. This is the only step that makes
                // the delete button visible.
                case Status.Update_1_1:
                    //マイナ保険証のペアリングを更新します
                    status_ = Status.Update_1_1;
                    title.Text = "既にペアリング登録されている汎用カードリーダーがあります。";
                    message.Text =
                        "既に、以下の汎用カードリーダーがペアリングされています。" +
                        "\n\nリーダー名：" + Program.config_.pairReaderName +
                        "\nリーダーID：" + Program.config_.pairReaderId +
                        "\n\nペアリングを上書き更新する場合は、更新する汎用カードリーダーを" +
                        "\n資格確認端末へ接続し、[更新する]ボタンをクリックしてください。" +
                        "\n登録されているペアリングを解除する場合は、[ペアリング解除]ボタンをクリックしてください。" +
                        "\nスマホ用カードリーダーペアリング設定を終了する場合は、[キャンセルする]ボタンをクリックしてください。" +
                        "\n\n<汎用カードリーダー接続時の注意点>" +
                        "\n・USBハブやUSB延長ケーブル使用すると、動作が不安定になる場合があります。使用しないでください。" +
                        "\n・電波が発生する機器や電波に影響及ぼす金属で出来たものなどの近くに汎用カードリーダーを設置しますと" +
                        "\n  動作が不安定になる場合があります。" +
                        "\n・ソニー株式会社のカードリーダー PaSoRi(パソリ) をペアリングすることはできません。" +
                        "\n・汎用カードリーダーを変更したい場合、「ペアリング解除」ボタンを押してペアリングを解除操作を行い、" +
                        "\n  解除後、再度、登録操作を行ってください。";
                    nextButton.Text = "更新する";
                    deleteButton.Visible = true;
                    break;
                // Chosen when the stored reader matches an entry in the list and at least one
                // other reader is also connected.
                case Status.Update_1_2:
                    //既に、登録したリーダー名とIDで、カードリーダーが一致し、リストもある場合
                    status_ = Status.Update_1_2;
                    title.Text = "既にペアリング登録されている汎用カードリーダーが接続されています。";
                    message.Text = "既に、ペアリング登録されている以下の汎用カードリーダーが接続されています。\n\nリーダー名：" + Program.config_.pairReaderName +
                                    "\nリーダーID：" + Program.config_.pairReaderId +
                                    "\n\n上記カードリーダーを使用する場合は、設定は不要です。[キャンセルする]ボタンをクリックしてください。" +
                                    "\n別で接続されている汎用カードリーダーでペアリングを上書きを更新する場合は、" +
                                    "\n[更新する]ボタンをクリックしてください。";
                    nextButton.Text = "更新する";
                    deleteButton.Visible = false;
                    break;
                // Chosen when the stored reader is the only reader connected. The next button then
                // simply closes the form.
                case Status.Update_1_3:
                    //既に、登録したリーダー名とIDで、カードリーダーが一致し、リストもない場合
                    status_ = Status.Update_1_3;
                    title.Text = "既にペアリング登録されている汎用カードリーダーのみが接続されています。";
                    message.Text = "既に、ペアリング登録されている以下の汎用カードリーダーのみが接続されています。\n\nリーダー名：" + Program.config_.pairReaderName +
                                    "\nリーダーID：" + Program.config_.pairReaderId + "\n\n接続されている汎用カードリーダーを使用する場合、ペアリング設定は不要です。" +
                                    "\n[終了する]ボタンをクリックして終了してください。";
                    nextButton.Text = "終了する";
                    backButton.Visible = false;
                    deleteButton.Visible = false;
                    break;
                // `deleteButton` visibility is not set here, so it keeps whatever state the
                // previous screen left.
                case Status.Update_2:
                    status_ = Status.Update_2;
                    title.Text = "ペアリング登録を更新します。";
                    message.Text =
                        "更新する場合は、汎用カードリーダーを資格確認端末へ接続し、" +
                        "\n実物のマイナンバーカードを準備して[更新を開始する]ボタンをクリックしてください。" +
                        "\n\n登録されているペアリングを解除する場合は、[ペアリング解除]ボタンをクリックしてください" +
                        "\n\n<汎用カードリーダー接続時の注意点>" +
                        "\n・USBハブやUSB延長ケーブルを使用すると、動作が不安定になる場合があります。使用しないでください。" +
                        "\n・電波が発生する機器や電波に影響を及ぼす金属で出来たものなどの近くに汎用カードリーダーを設置しますと" +
                        "\n  動作が不安定になる場合があります。" +
                        "\n・ソニー株式会社のカードリーダー PaSoRi(パソリ) をペアリングすることはできません。";
                    nextButton.Text = "更新を開始する";
                    break;
                // Only a confirmation screen. The config is cleared when the next button is
                // pressed in this state.
                case Status.Delete_1:
                    status_ = Status.Delete_1;
                    title.Text = "ペアリングを解除します。";
                    message.Text = "以下の汎用カードリーダーのペアリングを解除します。\n\nリーダー名：" + Program.config_.pairReaderName + "\nリーダーID：" + Program.config_.pairReaderId + "\n\n汎用カードリーダーのぺアリングを解除すると、新しくペアリングを行うまで\nスマートフォンでの資格確認は行えません。\n\nぺアリングを解除する場合は、[ペアリングを解除する]ボタンをクリックしてください。\n";
                    nextButton.Text = "ペアリングを解除する";
                    deleteButton.Visible = false;
                    break;
                case Status.Delete_2:
                    //マイナ保険証のペアリングを削除しました
                    status_ = Status.Delete_2;
                    title.Text = "ペアリング設定を解除しました。";
                    message.Text = "[終了する]ボタンをクリックして終了してください。\n\nペアリング状態を更新したので資格確認端末の再起動が必要です。";
                    nextButton.Text = "終了する";
                    backButton.Visible = false;
                    deleteButton.Visible = false;
                    break;
                case Status.Error_1:
                    status_ = Status.Error_1;
                    title.Text = "汎用カードリーダーが接続されていません。";
                    message.Text = "汎用カードリーダーのケーブル接続を再確認してください。\n別のUSBコネクタに接続し直してください。\n最初から始める場合は、[最初に戻る]ボタンをクリックしてください。\nスマホ用カードリーダーペアリング設定を終了する場合は、[キャンセルする]ボタンをクリックしてください。";
                    nextButton.Text = "最初に戻る";
                    deleteButton.Visible = false;
                    break;
                case Status.Error_2:
                    status_ = Status.Error_2;
                    title.Text = "汎用カードリーダーの上に実物のマイナンバーカードが置かれていません。";
                    message.Text = "一つ前に戻る場合は、[前に戻る]ボタンをクリックしてください。\nスマホ用カードリーダーペアリング設定を終了する場合は、[キャンセルする]ボタンをクリックしてください。";
                    nextButton.Text = "前に戻る";
                    deleteButton.Visible = false;
                    break;
                case Status.Error_3:
                    status_ = Status.Error_3;
                    title.Text = "予期せぬエラーが発生しました。";
                    message.Text = "アプリケーションを再起動して再度設定を行ってください。\nアプリケーションを再起動しても本エラーが発生する場合は、資格確認端末を再起動してください。";
                    nextButton.Text = "終了する";
                    backButton.Visible = false;
                    deleteButton.Visible = false;
                    break;
                case Status.Error_4:
                    status_ = Status.Error_4;
                    title.Text = "設定ファイルに保存できませんでした。";
                    message.Text = "設定ファイルにて保存できませんでした。\nアプリケーションを再起動して再度設定を行ってください。\nアプリケーションを再起動しても本エラーが発生する場合は、資格確認端末を再起動してください。";
                    nextButton.Text = "終了する";
                    backButton.Visible = false;
                    deleteButton.Visible = false;
                    break;
                case Status.Cancel:
                    status_ = Status.Cancel;
                    title.Text = "ペアリング登録をキャンセルしました。";
                    message.Text = "ペアリング登録が設定されていないと、スマホに搭載されたマイナ保険証は使用できません。\nスマホに搭載されたマイナ保険証を使用する場合は、ペアリング登録を行ってください。";
                    nextButton.Text = "終了する";
                    backButton.Visible = false;
                    deleteButton.Visible = false;
                    break;
            }
        }

        /// <summary>
        /// 確定ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void nextButton_Click(object sender, EventArgs e)
        {
            // The action depends on `status_`, the screen being shown, not on the button text.
            switch (status_)
            {
                case Status.Normal_1:
                {
                    //カードリーダー認識
                    pairList = new Dictionary<string, string>();
                    // `pairList` is replaced by the returned dictionary. A failed call is checked
                    // before `Count` is read, and a failure goes to Error_3 no matter what the
                    // list holds.
                    var (retErrCode, getPlist) = Program.mainManager_.apiRequest_.GetCardReaderList();
                    pairList = getPlist;
                    //(1)リストの取得に失敗しました(予期せぬエラー)
                    if (retErrCode != Messaging_Enums.ErrorCode.success)
                    {
                        //予期せぬエラー等
                        ChagneStep(Status.Error_3);
                    }
                    //(2)リストが取れません
                    else if (pairList.Count == 0)
                    {
                        ChagneStep(Status.Error_1);
                    }
                    //(3)リストは取れた
                    else
                    {
                        // Only this first-listing path calls `TaskReg`. The Error_2 retry path
                        // returns to Normal_2 without calling it.
                        SCardHelper.TaskReg(null, null);
                        ChagneStep(Status.Normal_2);
                    }
                    break;
                }
                case Status.Normal_2:
                {
                    //新刷新対応のペアリング登録
                    //ペアリング登録情報取得

                    var (ret, rid, rname) = Program.mainManager_.apiRequest_.DetectCardSet();
                    // Both fields are stored before the checks, so a failed or card-less detection
                    // overwrites any earlier detection. A success with an empty ID means no card
                    // was detected on any reader, and the flow goes to Error_2.
                    registReaderId = rid;
                    registReaderName = rname;
                    //NGの場合
                    if (ret != Messaging_Enums.ErrorCode.success)
                    {
                        ChagneStep(Status.Error_3);
                    }
                    else if (string.IsNullOrEmpty(registReaderId))
                    {
                        ChagneStep(Status.Error_2);
                    }
                    //OKの場合
                    else
                    {
                        ChagneStep(Status.Normal_3);
                    }
                    break;
                }
                case Status.Normal_3:
                {
                    //設定ファイルにIDを保存
                    Program.config_.pairReaderId = registReaderId;
                    // The in-memory config is changed before saving. If `save` fails,
                    // `SettingLoad` rereads the ini file, so memory and file agree again before
                    // Error_4 is shown.
                    Program.config_.pairReaderName = registReaderName;
                    //iniファイルに設定値を保存
                    bool ret = Program.config_.save();
                    // After a failed save, the old pairing comes back only if it could be read
                    // from the file. A key that cannot be read becomes an empty string.
                    if (ret == false)
                    {
                        //失敗した場合、前の設定値に戻しておく
                        SettingLoad();
                        ChagneStep(Status.Error_4);
                    }
                    //成功時、成功画面に遷移する
                    else
                    {
                        //true:登録成功
                        ChagneStep(Status.Normal_4);
                    }
                    break;
                }
                case Status.Delete_1:
                {
                    //現在のペアリングリストのID初期化
                    Program.config_.pairReaderId = "";
                    // Empty strings mean "not paired". The next time the form is built, the
                    // constructor sees an empty name and starts at Normal_1.
                    Program.config_.pairReaderName = "";
                    bool ret = Program.config_.save();
                    if (ret == false)
                    {
                        //失敗した場合、前の設定値に戻しておく
                        SettingLoad();
                        ChagneStep(Status.Error_4);
                    }
                    else
                    {
                        ChagneStep(Status.Delete_2);
                    }
                    break;
                }
                // Every terminal screen, whether finished, cancelled or failed, ends the modal
                // dialog here. None of them touches the config.
                case Status.Normal_4:
                case Status.Update_1_3:
                case Status.Delete_2:
                case Status.Error_3:
                case Status.Error_4:
                case Status.Cancel:
                    this.Close();
                    break;

                // Normal_1 does not list readers by itself. The user must press its button again,
                // which repeats the listing.
                case Status.Error_1:
                {
                    //前画面に戻る
                    ChagneStep(Status.Normal_1);
                    break;
                }
                // This retry lists the readers again before going back to Normal_2. If a reader
                // was unplugged meanwhile, the user gets Error_1 or Error_3 instead of a stale
                // list.
                case Status.Error_2:
                    {
                        //前画面
                        pairList = new Dictionary<string, string>();
                        var (retErrCode, getPlist) = Program.mainManager_.apiRequest_.GetCardReaderList();
                        pairList = getPlist;
                        //(1)リストの取得に失敗しました(予期せぬエラー)
                        if (retErrCode != Messaging_Enums.ErrorCode.success)
                        {
                            //予期せぬエラー等
                            ChagneStep(Status.Error_3);
                        }
                        //(2)リストが取れません
                        else if (pairList.Count == 0)
                        {
                            ChagneStep(Status.Error_1);
                        }
                        //リストが取れた
                        else
                        {
                            ChagneStep(Status.Normal_2);
                        }
                        break;
                    }
                // Checks whether the stored pairing is among the connected readers before offering
                // to replace it.
                case Status.Update_1_1:
                    {
                        //さらにペアリングを上書き更新
                        pairList = new Dictionary<string, string>();
                        var (retErrCode, getPlist) = Program.mainManager_.apiRequest_.GetCardReaderList();
                        pairList = getPlist;
                        //(1)リストの取得に失敗しました(予期せぬエラー)
                        if (retErrCode != Messaging_Enums.ErrorCode.success)
                        {
                            //予期せぬエラー等
                            ChagneStep(Status.Error_3);
                            // The early return skips the checks below; it has the same effect as
                            // the `else if` chains used in the other cases.
                            return;
                        }
                        //(2)リストが取れません
                        if (pairList.Count == 0)
                        {
                            ChagneStep(Status.Error_1);
                        }
                        //(3)リストは取れた
                        else
                        {
                            //ペアリング登録したローカルリーダーが接続されているか判定する為、下記判定処理実施
                            //判定フラグ
                            bool readerFlg = false;
                            // A match needs both the name key and the ID value to equal the stored
                            // pair. A reader with the same name but a different ID does not count.
                            foreach (var item in pairList)
                            {
                                //該当あり
                                if (item.Key == Program.config_.pairReaderName && item.Value == Program.config_.pairReaderId)
                                {
                                    readerFlg = true;
                                    break;
                                }
                            }
                            //次ステップ移行
                            //該当リーダー名とIDが存在する
                            if (readerFlg)
                            {
                                //且つリストが１つの時
                                if (pairList.Count == 1)
                                //あり
                                {
                                    ChagneStep(Status.Update_1_3);

                                }
                                else
                                //なしの場合
                                {
                                    ChagneStep(Status.Update_1_2);
                                }
                            }
                            //該当リーダー名とIDが存在しない
                            else
                            {
                                //接続されているカードリーダー（該当リーダー無しの場合）
                                ChagneStep(Status.Normal_2);
                            }
                        }
                        break;
                    }
                // Reuses the `pairList` filled by the Update_1_1 click without listing again, so
                // Normal_2 shows that earlier list.
                case Status.Update_1_2:
                    //明示的に更新
                    ChagneStep(Status.Normal_2);
                    break;
                // Only Normal_5 falls here, and `ChagneStep` never stores Normal_5 in `status_`.
                default:
                    break;
                // Same listing and matching as Update_1_1. The difference is that when the stored
                // reader is missing, the flow returns to Update_1_1 instead of going on to
                // Normal_2.
                case Status.Update_2:
                {
                    //ペアリングリスト取得および、登録したリーダー名とIDの一致判定、ペアリングリスト存在確認
                    pairList = new Dictionary<string, string>();
                    var (retErrCode, getPlist) = Program.mainManager_.apiRequest_.GetCardReaderList();
                    pairList = getPlist;
                    //(1)リストの取得に失敗しました(予期せぬエラー)
                    if (retErrCode != Messaging_Enums.ErrorCode.success)
                    {
                        ChagneStep(Status.Error_3);
                    }
                    //(2)リストが取れません						
                    else if (pairList.Count == 0)
                    {
                        ChagneStep(Status.Error_1);
                    }
                    //(3)リストは取れた
                    else
                    {
                        bool readerFlg = false;
                        foreach (var item in pairList)
                        {
                            //該当あり
                            if (item.Key == Program.config_.pairReaderName && item.Value ==
                                Program.config_.pairReaderId)
                            {
                                readerFlg = true;
                                break;
                            }
                        }

                        //該当あり時次のステップへ移行
                        if (readerFlg)
                        {
                            //該当リーダー名リストがあ
                            if (pairList.Count == 1)
                            {
                                ChagneStep(Status.Update_1_3); //あり
                            }
                            else
                            {
                                ChagneStep(Status.Update_1_2); //あり
                            }
                        }
                        //該当リーダーなし
                        else
                        {
                            ChagneStep(Status.Update_1_1);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// キャンセルボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void backButton_Click(object sender, EventArgs e)
        {
            // Goes to Cancel from any step without changing the config. Cancel's next button then
            // closes the form.
            ChagneStep(Status.Cancel);
        }

        /// <summary>
        /// ペアリング解除ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void deleteButton_Click(object sender, EventArgs e)
        {
            // Opens only the confirmation screen. The button is visible only on Update_1_1.
            ChagneStep(Status.Delete_1);
        }

        /// <summary>
        /// 設定値読込
        /// </summary>
        private void SettingLoad()
        {
            // Reads back the pairing saved in the "CARD READER 01" section of
            // `Config.cardReaderConfFile`. Each key has its own `try`, so if one read throws, only
            // that value becomes empty and the other is still loaded.
            IniOperation ini = new IniOperation();

            // ペアリングしたリーダー名
            try
            {
                Program.config_.pairReaderName = ini.GetValueString("CARD READER 01", "pairReaderName", Config.cardReaderConfFile);
            }
            catch
            {
                Program.config_.pairReaderName = "";
            }

            // ペアリングしたリーダーID
            try
            {
                Program.config_.pairReaderId = ini.GetValueString("CARD READER 01", "pairReaderId", Config.cardReaderConfFile);
            }
            catch
            {
                Program.config_.pairReaderId = "";
            }
        }
    }
}
