/*
 * Builds the tray icon and its menu, then polls health every 2 s: a pool thread takes a
 * HealthSnapshot, passes it to ServerManager.Refresh and posts UpdateView back to the UI thread.
 * UpdateView redraws the icon, tooltip and menu enablement only when the state or last error has
 * changed. Menu actions call into ServerManager and refresh the view at once, and Exit stops the
 * timer and releases the server, window and icon before ending the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TorleNix {
    // The tray icon, its menu and the health timer that drives ServerManager.Refresh.
    sealed class TrayContext : ApplicationContext {
        private readonly TrayConfig _config;
        private readonly ServerManager _server;
        private readonly SynchronizationContext _ui;
        private readonly System.Windows.Forms.Timer _timer;
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();
        internal readonly NotifyIcon TrayIcon = new NotifyIcon();
        internal readonly ToolStripMenuItem StartItem, StopItem, RestartItem, OutputItem,
            AutostartItem, ExitItem;
        /// <summary>
        /// Volatile because it is cleared on a pool thread and read on the UI thread.
        /// </summary>
        private volatile bool _probing;
        /// <summary>
        /// Makes the first UpdateView draw even though the state and error still equal the field
        /// defaults.
        /// </summary>
        private bool _shownOnce;
        private ServerState _shownState;
        private string _shownError;
        private Form _outputWindow;

        public TrayContext(TrayConfig config, List<string> notices) {
            _config = config;
            _server = new ServerManager(config);
            // Created on the thread that later runs Application.Run, so posts from the probe
            // thread reach the UI thread.
            _ui = new WindowsFormsSynchronizationContext();
            StartItem = AddItem("启动服务", delegate { StartServer(); });
            // The view is refreshed right away so the state the call leaves is shown without
            // waiting for the next tick.
            StopItem = AddItem("停止服务", delegate { _server.StopAsync(); UpdateView(); });
            RestartItem = AddItem("重启服务", delegate { _server.RestartAsync(); UpdateView(); });
            OutputItem = AddItem("查看服务输出", delegate { ShowOutput(); });
            _menu.Items.Add(new ToolStripSeparator());
            AutostartItem = AddItem("开机自启动", delegate { ToggleAutostart(); });
            AutostartItem.Checked = AutostartHelper.IsEnabled();
            _menu.Items.Add(new ToolStripSeparator());
            ExitItem = AddItem("退出", delegate { Exit(); });
            TrayIcon.ContextMenuStrip = _menu;
            // The first draw happens before the icon is made visible, so it appears with its image
            // and tooltip already set.
            UpdateView();
            TrayIcon.Visible = true;
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 2000;
            _timer.Tick += delegate { Probe(); };
            _timer.Start();
            if (!Program.SilentMode) {
                // The version notice goes first in the balloon unless --silent was given.
                notices.Insert(0, "TorleNix 托盘已在运行（v" + Program.AppVersion + "）");
            }
            if (notices.Count > 0) {
                TrayIcon.ShowBalloonTip(5000, "TorleNix", string.Join("\n", notices.ToArray()),
                    ToolTipIcon.Info);
            }
            // --start-server starts the server once the tray is ready.
            if (Program.StartServerRequested) {
                StartServer();
            }
        }

        private ToolStripMenuItem AddItem(string text, EventHandler onClick) {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Click += onClick;
            _menu.Items.Add(item);
            return item;
        }

        // The probe runs off the UI thread so the menu never freezes; one at a time.
        private void Probe() {
            // Ticks run on the UI thread, so checking and setting the flag there cannot race with
            // another tick; finally clears it even when Refresh throws.
            if (_probing) {
                return;
            }
            _probing = true;
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    _server.Refresh(HealthSnapshot.Take(_config.Port));
                    // Posted because UpdateView touches controls, which must happen on the UI
                    // thread.
                    _ui.Post(delegate { UpdateView(); }, null);
                } catch (Exception ex) {
                    AppLog.Write("状态检查失败: " + ex.Message);
                } finally {
                    _probing = false;
                }
            });
        }

        private void UpdateView() {
            ServerState state = _server.State;
            string error = _server.LastError;
            if (_shownOnce && state == _shownState && error == _shownError) {
                return;
            }
            _shownOnce = true;
            _shownState = state;
            _shownError = error;
            Icon old = TrayIcon.Icon;
            // The old icon is disposed only after the new one is in place.
            TrayIcon.Icon = IconFactory.Create(state);
            if (old != null) {
                old.Dispose();
            }
            TrayIcon.Text = Tooltip(state, error);
            // Example: in Error, Start and Restart are enabled and Stop is not; in Stopping, all
            // three are disabled.
            bool up = state == ServerState.Running || state == ServerState.Starting;
            StartItem.Enabled = !up && state != ServerState.Stopping;
            StopItem.Enabled = up;
            RestartItem.Enabled = up || state == ServerState.Error;
        }

        // NotifyIcon.Text takes at most 63 characters.
        internal static string Tooltip(ServerState state, string lastError) {
            string text = "TorleNix - ";
            switch (state) {
            case ServerState.Running:
                text += "运行中";
                break;
            case ServerState.Starting:
                text += "启动中";
                break;
            case ServerState.Stopping:
                text += "停止中";
                break;
            case ServerState.Error:
                text += "错误：" + lastError;
                break;
            default:
                text += "已停止";
                break;
            }
            // A long error is cut so the whole text, prefix included, is 63 characters.
            return text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private void StartServer() {
            try {
                _server.Start();
            } catch (TrayException ex) {
                AppLog.Write(ex.Message);
                MessageBox.Show(ex.Message, "TorleNix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            UpdateView();
        }

        private void ToggleAutostart() {
            try {
                AutostartHelper.SetEnabled(!AutostartHelper.IsEnabled());
            } catch (Exception ex) {
                AppLog.Write("设置开机自启动失败: " + ex.Message);
                MessageBox.Show(ex.Message, "TorleNix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Re-read after the attempt so the checkmark follows the actual setting even when
            // SetEnabled failed.
            AutostartItem.Checked = AutostartHelper.IsEnabled();
        }

        private void ShowOutput() {
            // One output window is reused; a closed one is replaced by a new one.
            if (_outputWindow != null && !_outputWindow.IsDisposed) {
                _outputWindow.Activate();
                return;
            }
            Form form = new Form();
            form.Text = "服务输出";
            form.Size = new Size(760, 420);
            TextBox box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Both;
            box.WordWrap = false;
            box.Dock = DockStyle.Fill;
            box.Font = new Font(FontFamily.GenericMonospace, 9);
            form.Controls.Add(box);
            // Follows the output while the window is open.
            System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer();
            refresh.Interval = 1000;
            refresh.Tick += delegate {
                string tail = _server.Tail;
                // The text is replaced and scrolled to the end only when the tail has changed.
                if (box.Text != tail) {
                    box.Text = tail;
                    box.SelectionStart = box.TextLength;
                    box.ScrollToCaret();
                }
            };
            // The refresh timer dies with the window so it does not keep reading the tail.
            form.FormClosed += delegate { refresh.Dispose(); };
            box.Text = _server.Tail;
            refresh.Start();
            _outputWindow = form;
            form.Show();
        }

        // The server keeps running: Dispose releases only the handle and the log.
        private void Exit() {
            // Stopped first so no new probe is started while the server is being released.
            _timer.Stop();
            _server.Dispose();
            if (_outputWindow != null && !_outputWindow.IsDisposed) {
                _outputWindow.Close();
            }
            // Hidden before disposal so the icon leaves the tray at once.
            TrayIcon.Visible = false;
            TrayIcon.Dispose();
            // Ends Application.Run, so Main returns.
            ExitThread();
        }
    }
}
