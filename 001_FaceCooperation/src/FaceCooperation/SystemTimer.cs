using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Timers;

namespace FaceCooperation {
    // SystemTimer ############################################################

    /// <summary>
    /// タイマーマネージャ（スーパークラス）
    /// </summary>
    public class SystemTimer {
        /// <summary>
        /// タイマーハンドラのリスト
        /// </summary>
        protected List<Timer> timers_;

        /// <summary>
        /// コンストラクタ
        /// 機能：オブジェクトの初期化
        /// </summary>
        public SystemTimer() {
            // Timers registered through add; the list is only appended to, never pruned.
            this.timers_ = new List<Timer>();
        }

        /// <summary>
        /// デストラクタ
        /// 機能：リソースの解放
        /// </summary>
        ~SystemTimer() {
            // stop the timer
            this.stop();
        }

        /// <summary>
        /// タイマーハンドラ登録
        /// 機能：定期起動するハンドラを登録する
        /// </summary>
        /// <param name="timer">定期起動ハンドラ</param>
        public void add(Timer timer) {
            // add the timer to the list
            this.timers_.Add(timer);
        }

        /// <summary>
        /// タイマーハンドラ検索
        /// </summary>
        /// <param name="name">タイマーハンドラの実行クラス名</param>
        /// <returns>登録されていたタイマーハンドラ / nullの場合は未登録</returns>
        public Timer find(string name) {
            // Linear search by name; with duplicate names the first one registered wins.
            for (int i = 0; i < this.timers_.Count; i++) {
                if (this.timers_[i].name == name) {
                    return this.timers_[i];
                }
            }

            // Callers must treat null as "no timer with this name registered".
            return null;
        }

        /// <summary>
        /// タイマー開始（スーパークラス用）
        /// </summary>
        public virtual void start() {
        }

        /// <summary>
        /// タイマー停止（スーパークラス用）
        /// </summary>
        public virtual void stop() {
        }
    }


    /// <summary>
    /// 定期起動するハンドラ
    /// </summary>
    public class SystemTimerImpl : SystemTimer {
        /// <summary>
        /// 動作中フラグ
        /// </summary>
        private bool running_;
        /// <summary>
        /// 定期起動用タイマー
        /// </summary>
        private System.Timers.Timer timer_;

        /// <summary>
        /// タイマーイベント受信ハンドラ
        /// </summary>
        /// <param name="sender">送信オブジェクト</param>
        /// <param name="e">イベント引数</param>
		private void timerTick(object sender, ElapsedEventArgs e) {
            // Every tick calls update on each registered timer in registration order, on a
            // thread-pool thread, not the UI thread.
            for (int i = 0; i < this.timers_.Count; i++) {
                this.timers_[i].update();
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SystemTimerImpl() {
            this.running_ = false;

            // One shared 1000 ms ticker drives all registered timers.
            this.timer_ = new System.Timers.Timer();
            this.timer_.Elapsed += new ElapsedEventHandler(this.timerTick);
            this.timer_.Interval = 1000;
        }

        /// <summary>
        /// デストラクタ
        /// 機能：リソースの解放
        /// </summary>
        ~SystemTimerImpl() {
            // The finalizer must stop the ticker before disposing it, so no Elapsed event fires on
            // a disposed timer.
            this.stop();

            // タイマーリソースの解放
            this.timer_.Dispose();
            this.timer_ = null;
        }

        /// <summary>
        /// タイマー開始（上書き）
        /// </summary>
        public override void start() {
            // 動作中なら戻る
            if (true == this.running_) {
                // The running flag makes start idempotent, so a second call does not restart the
                // interval.
                return;
            }

            this.running_ = true;           // 動作中に変更

            this.timer_.Start();
        }

        /// <summary>
        /// タイマー停止
        /// </summary>
        public override void stop() {
            // 停止中なら戻る
            if (false == this.running_) {
                // A stop before start, or a second stop, does nothing.
                return;
            }

            this.timer_.Stop();             // 停止

            this.running_ = false;          // 停止中に変更
        }
    }

    // SystemTimer ############################################################

    // ModeUpdateTimer ########################################################

    /// <summary>
    /// UIアップデート
    /// </summary>
    public class ModeUpdateTimer : Timer {
        /// <summary>
        /// 起動するアクションへのポインタ
        /// </summary>
        private Action action_;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="systemTimer">親のハンドラ</param>
        /// <param name="action">アクションへのポインタ</param>
        public ModeUpdateTimer(SystemTimer systemTimer, Action action) {
            // The name is the key that find matches, so it must stay unique among registered
            // timers.
            this.name = "ModeUpdateTimer";
            this.limit = 1;

            this.action_ = action;

            // 親のハンドラに登録する
            systemTimer.add(this);
        }

        /// <summary>
        /// タイマー処理定義
        /// </summary>
        public override void act() {
            // The action runs on the ticker thread, so any UI work must marshal itself.
            this.action_();
        }
    }

    // ModeUpdateTimer ########################################################

    //TabletResponseTimeout

    /// <summary>
    /// 返答時間取得クラス
    /// </summary>
    public class TabletResponseTimeout : Timer {
        /// <summary>
        /// 起動するアクションへのポインタ
        /// </summary>
        private Action action_;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="systemTimer">親のハンドラ</param>
        /// <param name="action">アクションへのポインタ</param>
        public TabletResponseTimeout(SystemTimer systemTimer, Action action) {
            this.name = "TabletResponseTimeout";
            // Stopping itself after firing makes this a one-shot timeout until it is started
            // again.
            this.limit = 3;
            this.action_ = action;

            // 親のハンドラに登録する
            systemTimer.add(this);
        }

        /// <summary>
        /// タイマー処理定義
        /// </summary>
        public override void act() {
            this.action_();
            // Stop comes after the action, so the action runs even if it throws nothing back here.
            this.stop();
        }
    }


    //ConnectionStatusTimeout

    /// <summary>
    /// タブレットとの接続失敗時にエラーを表示するクラス
    /// </summary>
    public class ConnectionStatusTimeout : Timer {
        /// <summary>
        /// Registers itself with the ticker at construction; no action is injected because the
        /// check reads global state.
        /// </summary>
        public ConnectionStatusTimeout(SystemTimer SystemTimer) {
            this.name = "ConnectionStatusTimeout";
            this.limit = 30;

            // 親のハンドラに登録する
            SystemTimer.add(this);
        }

        /// <summary>
        /// タイマー処理
        /// </summary>
        public override async void act() {
            
            // タブレットと未接続の場合
            if (Program.mainManager_.state == MainState.ReceptionOpen && Program.mainManager_.messaging_.isConnected() == false) {

                // The timeout handler runs off the ticker thread so a slow handler does not hold
                // up other timers. An async void method means exceptions here are not observed by
                // the caller.
                await Task.Run(() => {
                    Program.mainManager_.onTabletConnectionTimedOut();
                });
            }
        }
    }


    //InitRetryTimer

    /// <summary>
    /// 初期化失敗時リトライを管理するクラス
    /// </summary>
    public class InitRetryTimer : Timer {
        public InitRetryTimer(SystemTimer SystemTimer) {
            this.name = "InitRetryTimer";
            this.limit = 60;
            SystemTimer.add(this);
        }

        /// <summary>
        /// タイマー処理
        /// </summary>
        public override async void act() {
            
            // 初期化失敗かつリトライ中の場合
            if (Program.mainManager_.state == MainState.ReceptionOpenRetry) {

                // Retry runs only while the main state is ReceptionOpenRetry; in any other state
                // the tick is ignored.
                await Task.Run(() => {
                    Program.readerManagementForm_.InitRetry();
                });
            }
        }
    }
}
