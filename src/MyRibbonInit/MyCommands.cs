/*
 * Adds a custom tab to the AutoCAD ribbon once the ribbon exists, and rebuilds or re-shows it
 * whenever a workspace, ribbon-state, menu, document or layout change could have removed or hidden
 * it. Startup subscribes to Idle. The first Idle either queues the build onto the ribbon's WPF
 * dispatcher or, if no ribbon exists yet, waits for ComponentManager.ItemInitialized. That queued
 * step binds RibbonSafe to the ribbon's dispatcher, which WithRibbon requires, so rebuilds
 * requested by change events do nothing until it has run. Each ribbon button sends a command
 * string to the active document, and RibbonSafe routes ribbon work and delayed command sends
 * through the bound UI dispatcher.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using RegionToolkit;   // 内测账户/许可检查（LicenseChecker 等）
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace MyRibbonInit
{
    /// <summary>
    /// Loaded by AutoCAD as an extension application. Initialize wires the event handlers and
    /// Terminate removes them. The instance fields are shared by all handlers, which run either on
    /// AutoCAD's idle loop or on the ribbon dispatcher.
    /// </summary>
    public class MyCommands : IExtensionApplication
    {
        /// <summary>
        /// Id used to find this tab on the ribbon; a tab found with it is reused and its panels
        /// rebuilt rather than adding a second tab.
        /// </summary>
        private const string TabId = "tuliangdashi.ribbon";
        private const string TabTitle = "图量大师";
        /// <summary>
        /// Set to true inside the dispatcher callbacks after the first build and by each INITRIBBON
        /// rebuild; Application_Idle and OnItemInitialized do nothing once it is true, and
        /// INITRIBBON needs it for its refresh-only path.
        /// </summary>
        private bool _ribbonLoaded = false;
        /// <summary>
        /// True while EnsureRibbonOnIdle is subscribed to Idle, so a burst of change events queues
        /// only one ensure pass.
        /// </summary>
        private bool _ensureQueued = false;
        /// <summary>
        /// The tab from the latest build; INITRIBBON compares it with ribbon.FindTab(TabId) to tell
        /// whether the ribbon was recreated without it.
        /// </summary>
        private Autodesk.Windows.RibbonTab _tab;
        /// <summary>
        /// Both are reset to null and then set to the newly built buttons on each build, so they
        /// only ever point into the current panels.
        /// </summary>
        private Autodesk.Windows.RibbonButton _btnExtractArea;
        private Autodesk.Windows.RibbonButton _btnExtractLine;

        /// <summary>
        /// Only subscribes handlers; no ribbon work happens here, because the ribbon may not exist
        /// yet and its objects belong to the UI dispatcher.
        /// </summary>
        public void Initialize()
        {
            // ===== FirstChance 异常监控：记录跨线程访问异常 =====
            // 这个钩子会在异常抛出时立即触发，即使后续被 try-catch 吞掉
            EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> firstChanceHandler = (sender, args) =>
            {
                // Runs for every exception thrown anywhere in the AppDomain, before any catch
                // block runs, so it must stay cheap and must not throw itself.
                Exception ex = args.Exception;
                // 只关注 InvalidOperationException 中的跨线程访问异常
                if (ex is InvalidOperationException ioe)
                {
                    string msg = ioe.Message ?? string.Empty;
                    // Matched by message text in both Chinese and English so localized runtimes
                    // are covered; any other exception passes through without being logged.
                    if (msg.Contains("调用线程无法访问此对象") || msg.Contains("The calling thread cannot access"))
                    {
                        System.Diagnostics.Debug.WriteLine("[FirstChance] " + ex.GetType().Name + ": " + msg);
                        System.Diagnostics.Debug.WriteLine(ex.StackTrace);
                        // 不要 rethrow，也不要尝试恢复 — 只是记录为了排查
                    }
                }
            };
            AppDomain.CurrentDomain.FirstChanceException += firstChanceHandler;
            // =========================================================

            RegionToolkit.LicenseChecker.Initialize();

            // Application_Idle starts the first ribbon build and RegionPanel_Idle sends
            // REGIONPANEL; both unsubscribe themselves after their first run.
            Application.Idle += Application_Idle;
            Application.Idle += RegionPanel_Idle;
            // These three events only request an ensure pass through QueueEnsureRibbon; none of
            // them touches the ribbon directly.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += OnSystemVariableChanged;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnDocActivated;
            Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.LayoutSwitched += OnLayoutSwitched;
        }

        public void Terminate()
        {
            // Mirrors Initialize by unsubscribing from the same events.
            Application.Idle -= Application_Idle;
            Application.Idle -= RegionPanel_Idle;
            // 兜底：Terminate 时也要解绑 ItemInitialized
            Autodesk.Windows.ComponentManager.ItemInitialized -= OnItemInitialized;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= OnSystemVariableChanged;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnDocActivated;
            Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.LayoutSwitched -= OnLayoutSwitched;
        }

        /// <summary>
        /// Document and layout switches can leave the custom tab hidden, so both handlers only
        /// request an ensure pass.
        /// </summary>
        private void OnDocActivated(object sender, DocumentCollectionEventArgs e)
        {
            QueueEnsureRibbon();
        }

        private void OnLayoutSwitched(object sender, LayoutEventArgs e)
        {
            QueueEnsureRibbon();
        }

        private void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            string name = e.Name;
            if (string.IsNullOrEmpty(name))
                return;

            // Only a workspace switch, a ribbon show/hide or a menu reload triggers a pass; names
            // compare case-insensitively, so "wscurrent" matches too, and every other variable is
            // ignored.
            if (name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase)
             || name.Equals("RIBBONSTATE", StringComparison.OrdinalIgnoreCase)
             || name.Equals("MENUNAME", StringComparison.OrdinalIgnoreCase))
            {
                QueueEnsureRibbon();
            }
        }

        /// <summary>
        /// Coalesces requests: if a workspace switch raises WSCURRENT and then DocumentActivated
        /// before the next Idle, the second call sees _ensureQueued true and returns, so
        /// EnsureRibbonOnIdle runs once.
        /// </summary>
        private void QueueEnsureRibbon()
        {
            if (_ensureQueued)
                return;

            _ensureQueued = true;
            Application.Idle += EnsureRibbonOnIdle;
        }

        private void EnsureRibbonOnIdle(object sender, EventArgs e)
        {
            // Unsubscribes first so the pass runs once per request, and clears the flag before
            // working so an event raised during the work queues a fresh pass instead of being
            // lost.
            Application.Idle -= EnsureRibbonOnIdle;
            _ensureQueued = false;
            // Runs outside WithRibbon, so a hidden ribbon (RIBBONSTATE 0) still gets _.RIBBON
            // scheduled even before the UI dispatcher is bound.
            EnsureNativeRibbonVisible();

            // WithRibbon skips this whole block until BindFrom has bound the UI dispatcher, and
            // also when ComponentManager.Ribbon is null.
            RibbonSafe.WithRibbon(ribbon =>
            {
                try
                {
                    Autodesk.Windows.RibbonTab tab = ribbon.FindTab(TabId);
                    // No tab with TabId means the ribbon was recreated, for example by a workspace
                    // switch, so the tab is built again from scratch.
                    if (tab == null)
                    {
                        InitRibbon(ribbon);
                        _ribbonLoaded = true;
                        return;
                    }

                    // The tab exists: only make it visible and selected; failures are swallowed
                    // because this restore is best-effort.
                    RibbonSafe.WithUI(() =>
                    {
                        try
                        {
                            tab.IsVisible = true;
                            tab.IsActive = true;
                        } catch { }
                    });
                    RefreshButtons();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("[EnsureRibbon] " + ex.GetType().Name + ": " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Reads a system variable as a short and returns -1 when the read or the conversion
        /// throws, for example for an unknown name or a value outside the short range.
        /// </summary>
        private static short GetSysVarShort(string name)
        {
            try
            {
                object v = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name);
                return Convert.ToInt16(v);
            }
            catch
            {
                return -1;
            }
        }

        private static void EnsureNativeRibbonVisible()
        {
            // Only 0 triggers an action; 1, and -1 from a failed read, both leave the ribbon
            // alone.
            short ribbonState = GetSysVarShort("RIBBONSTATE");

            // 只看 RIBBONSTATE：0 时发 _.RIBBON 命令显示，1 时直接放行
            if (ribbonState == 0)
            {
                // Sent through a 50 ms timer created on the UI thread rather than executed
                // immediately.
                RibbonSafe.ScheduleCadCommand("_.RIBBON", 50);
            }
        }

        /// <summary>
        /// First-build path; runs on the first Idle after load and unsubscribes itself in both
        /// branches.
        /// </summary>
        private void Application_Idle(object sender, EventArgs e)
        {
            if (_ribbonLoaded) return;

            Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;

            if (ribbon == null)
            {
                // Ribbon 尚未创建：等 ItemInitialized 再初始化
                Autodesk.Windows.ComponentManager.ItemInitialized += OnItemInitialized;
                // Unsubscribes so that waiting for the ribbon is handed over entirely to
                // OnItemInitialized.
                Application.Idle -= Application_Idle;
                return;
            }

            // ★ 确保从 UI 线程操作 WPF 控件 — BeginInvoke(Normal) 等主线程空闲再 init
            ribbon.Dispatcher.BeginInvoke(new Action(() =>
            {
                // ★★ 立刻绑定 UI Dispatcher
                RibbonSafe.BindFrom(ribbon);
                // Marks as handled only an InvalidOperationException whose message names a
                // cross-thread or VerifyAccess/CheckAccess failure; anything else is logged and
                // left unhandled.
                ribbon.Dispatcher.UnhandledException += (s2, args2) =>
                {
                    Exception ex = args2.Exception;
                    string msg = (ex != null && ex.Message != null) ? ex.Message : string.Empty;
                    System.Diagnostics.Debug.WriteLine("[WPF.Dispatcher.Unhandled] " + (ex != null ? ex.ToString() : "(null)"));

                    if (ex is InvalidOperationException)
                    {
                        if (msg.Contains("调用线程无法访问此对象") || msg.Contains("The calling thread cannot access")
                            || msg.Contains("VerifyAccess") || msg.Contains("CheckAccess") || msg.Contains("cross-thread") || msg.Contains("different thread"))
                        {
                            System.Diagnostics.Debug.WriteLine("[WPF.Dispatcher.Unhandled] Suppressing cross-thread access exception");
                            args2.Handled = true;
                        }
                    }
                };

                // ★ 同步执行 TryInitRibbon
                TryInitRibbon(ribbon);
                // Set only after TryInitRibbon returns; if it throws, the flag stays false and a
                // later INITRIBBON takes the full rebuild path.
                _ribbonLoaded = true;
            }), DispatcherPriority.Normal);

            // Unsubscribed right after queuing, so the build is queued exactly once even though
            // the dispatcher has not run it yet.
            Application.Idle -= Application_Idle;
        }

        /// <summary>
        /// Raised as ribbon items initialize; calls made before a ribbon exists are ignored. The
        /// first call that finds one queues the same build as Application_Idle and unsubscribes.
        /// </summary>
        private void OnItemInitialized(object sender, Autodesk.Windows.RibbonItemEventArgs e)
        {
            Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon != null && !_ribbonLoaded)
            {
                ribbon.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // ★★ 立刻绑定 UI Dispatcher — 必须在 _tab 等 WPF 对象创建之前
                    RibbonSafe.BindFrom(ribbon);
                    // Same filter as in Application_Idle: only a cross-thread
                    // InvalidOperationException is marked handled.
                    ribbon.Dispatcher.UnhandledException += (s2, args2) =>
                    {
                        Exception ex = args2.Exception;
                        string msg = (ex != null && ex.Message != null) ? ex.Message : string.Empty;
                        System.Diagnostics.Debug.WriteLine("[WPF.Dispatcher.Unhandled] " + (ex != null ? ex.ToString() : "(null)"));

                        if (ex is InvalidOperationException)
                        {
                            if (msg.Contains("调用线程无法访问此对象") || msg.Contains("The calling thread cannot access")
                                || msg.Contains("VerifyAccess") || msg.Contains("CheckAccess") || msg.Contains("cross-thread") || msg.Contains("different thread"))
                            {
                                System.Diagnostics.Debug.WriteLine("[WPF.Dispatcher.Unhandled] Suppressing cross-thread access exception");
                                args2.Handled = true;
                            }
                        }
                    };

                    // ★ 同步执行 TryInitRibbon
                    TryInitRibbon(ribbon);
                    _ribbonLoaded = true;
                }), DispatcherPriority.Normal);

                // 防止内存泄漏：取消事件订阅
                Autodesk.Windows.ComponentManager.ItemInitialized -= OnItemInitialized;
            }
        }

        /// <summary>
        /// One-shot: it unsubscribes on its first Idle whatever happens, so if no document is
        /// active at that moment, this handler never sends REGIONPANEL.
        /// </summary>
        private static void RegionPanel_Idle(object sender, EventArgs e)
        {
            Application.Idle -= RegionPanel_Idle;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // A document named Start, in any case, is skipped; otherwise REGIONPANEL is sent
                // about 800 ms later through a UI-thread timer.
                if (!doc.Name.Equals("Start", StringComparison.OrdinalIgnoreCase))
                {
                    RibbonSafe.ScheduleCadCommand("REGIONPANEL", 800);
                }
            }
        }

        /// <summary>
        /// Called on the ribbon dispatcher from the first-build callbacks. It shows the native
        /// ribbon if hidden, builds the tab, then refreshes the buttons and selects the tab,
        /// logging rather than throwing failures from those last two steps.
        /// </summary>
        private void TryInitRibbon(Autodesk.Windows.RibbonControl ribbon)
        {
            if (ribbon == null)
                return;

            EnsureNativeRibbonVisible();

            InitRibbon(ribbon);

            // InitRibbon already activates the tab; this also sets IsVisible, and each step has
            // its own try so one failure does not skip the other.
            RibbonSafe.WithUI(() =>
            {
                try { RefreshButtons(); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[TryInitRibbon.RefreshButtons] " + ex.GetType().Name + ": " + ex.Message); }

                try
                {
                    if (_tab != null)
                    { _tab.IsVisible = true; _tab.IsActive = true; }
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[TryInitRibbon.SetTabActive] " + ex.GetType().Name + ": " + ex.Message); }
            });

            // Exceptions from InitRibbon propagate out before this line and reach the dispatcher's
            // UnhandledException handler.
            System.Diagnostics.Debug.WriteLine("图量大师 Ribbon 加载成功");
        }

        /// <summary>
        /// Manual command for restoring the tab. It does nothing until the UI dispatcher is bound,
        /// and when the command runs off the UI thread the work is queued and happens after the
        /// command returns.
        /// </summary>
        [CommandMethod("INITRIBBON")]
        public void InitRibbon()
        {
            RibbonSafe.WithRibbon(ribbon =>
            {
                // If the tab is already built and still on the ribbon, only refresh and activate it.
                // This avoids clearing and rebuilding all panels on each INITRIBBON run; a ribbon
                // rebuilt since (workspace switch) lacks the tab, so it is built again below.
                if (_ribbonLoaded && _tab != null && ribbon.FindTab(TabId) == _tab)
                {
                    RefreshButtons();
                    RibbonSafe.WithUI(() =>
                    {
                        try { _tab.IsActive = true; } catch { }
                    });
                    return;
                }
                // Reached on the first run, or when the ribbon no longer holds this exact tab
                // object; InitRibbon reuses any tab with the same Id and rebuilds its panels.
                InitRibbon(ribbon);
                _ribbonLoaded = true;
            });
        }

        /// <summary>
        /// Builds six panels on the tab in fixed order: count, length, area, report, settings and
        /// account. It creates and mutates WPF ribbon objects, so it must run on the ribbon's UI
        /// thread; every caller reaches it through the dispatcher.
        /// </summary>
        private void InitRibbon(Autodesk.Windows.RibbonControl ribbon)
        {
            // 复用已存在的 Tab，避免重复添加
            _tab = ribbon.FindTab(TabId);
            if (_tab == null)
            {
                _tab = new Autodesk.Windows.RibbonTab();
                _tab.Title = TabTitle;
                _tab.Id = TabId;
                // Guards against adding the same tab object to the ribbon twice.
                if (!ribbon.Tabs.Contains(_tab))
                    ribbon.Tabs.Add(_tab);   // 必须 Add
            }
            else
            {
                // An existing tab keeps its identity but loses its panels, so the rebuild below
                // does not duplicate them.
                _tab.Panels.Clear();
            }

            _btnExtractArea = null;
            _btnExtractLine = null;

            // ===== 面板1: 个数 =====
            Autodesk.Windows.RibbonPanelSource countSource = new Autodesk.Windows.RibbonPanelSource();
            countSource.Title = "个数";
            Autodesk.Windows.RibbonPanel countPanel = new Autodesk.Windows.RibbonPanel();
            countPanel.Source = countSource;
            _tab.Panels.Add(countPanel);
            // Clicking a button sends its command name to the active document through
            // RibbonCommandHandler; see NewBtn.
            countSource.Items.Add(NewBtn("统计个数", "TLDCOUNT"));

            // ===== 面板2: 长度 =====
            Autodesk.Windows.RibbonPanelSource linSource = new Autodesk.Windows.RibbonPanelSource();
            linSource.Title = "长度";
            Autodesk.Windows.RibbonPanel linPanel = new Autodesk.Windows.RibbonPanel();
            linPanel.Source = linSource;
            _tab.Panels.Add(linPanel);
            Autodesk.Windows.RibbonButton btnDLength = NewBtn("画长度", "TL_HCD");
            // Unlike the other buttons, which stay local, this one is kept in a field so it can be
            // reached after the build.
            _btnExtractLine = NewBtn("提长度", "ExtractLine");
            linSource.Items.Add(btnDLength);
            linSource.Items.Add(_btnExtractLine);

            // ===== 面板3: 面积 =====
            Autodesk.Windows.RibbonPanelSource areaSource = new Autodesk.Windows.RibbonPanelSource();
            areaSource.Title = "面积";
            Autodesk.Windows.RibbonPanel areaPanel = new Autodesk.Windows.RibbonPanel();
            areaPanel.Source = areaSource;
            _tab.Panels.Add(areaPanel);
            Autodesk.Windows.RibbonButton btnDArea = NewBtn("画面积", "TL_HMJ");
            _btnExtractArea = NewBtn("提面积", "ExtractArea");
            Autodesk.Windows.RibbonButton btnBand = NewBtn("线转面", "TL_BAND");
            areaSource.Items.Add(btnDArea);
            areaSource.Items.Add(_btnExtractArea);
            areaSource.Items.Add(btnBand);

            // ===== 面板4: 导出报表(二级列表)=====
            Autodesk.Windows.RibbonPanelSource reportSource = new Autodesk.Windows.RibbonPanelSource();
            reportSource.Title = "报表";
            Autodesk.Windows.RibbonPanel reportPanel = new Autodesk.Windows.RibbonPanel();
            reportPanel.Source = reportSource;
            _tab.Panels.Add(reportPanel);
            // A split button shows one item and lists the rest in its drop-down; both report
            // commands hang off it.
            Autodesk.Windows.RibbonSplitButton btnExport = new Autodesk.Windows.RibbonSplitButton
            {
                Text = "导出报表",
                ShowText = true
            };
            btnExport.Items.Add(NewBtn("导出汇总", "EXPORTSUMMARY"));
            btnExport.Items.Add(NewBtn("导出明细", "EXPORTDETAIL"));
            reportSource.Items.Add(btnExport);

            // ===== 面板5: 设置(单位 + 明细显示)=====
            Autodesk.Windows.RibbonPanelSource settingsSource = new Autodesk.Windows.RibbonPanelSource();
            settingsSource.Title = "设置";
            Autodesk.Windows.RibbonPanel settingsPanel = new Autodesk.Windows.RibbonPanel();
            settingsPanel.Source = settingsSource;
            _tab.Panels.Add(settingsPanel);
            Autodesk.Windows.RibbonSplitButton btnSettings = new Autodesk.Windows.RibbonSplitButton
            {
                Text = "设置",
                ShowText = true
            };
            btnSettings.Items.Add(NewBtn("自动单位", "SETUNITAUTO"));    // item 0
            btnSettings.Items.Add(NewBtn("毫米(mm)", "SETUNITMM"));      // item 1
            btnSettings.Items.Add(NewBtn("米(m)", "SETUNITM"));          // item 2
            // ── 分隔符 ──
            Autodesk.Windows.RibbonButton bSep = new Autodesk.Windows.RibbonButton
            {
                Text = "────────",
                ShowText = true,
                IsEnabled = false
            };
            btnSettings.Items.Add(bSep);              // item 3 分隔符
            btnSettings.Items.Add(NewBtn("明细显示全部", "SETDETAILALL"));   // item 4
            btnSettings.Items.Add(NewBtn("明细显示选中", "SETDETAILSELECTED")); // item 5
            settingsSource.Items.Add(btnSettings);

            // ===== 面板6: 账户(licence)=====
            Autodesk.Windows.RibbonPanelSource accountSource = new Autodesk.Windows.RibbonPanelSource();
            accountSource.Title = "账户";
            Autodesk.Windows.RibbonPanel accountPanel = new Autodesk.Windows.RibbonPanel();
            accountPanel.Source = accountSource;
            _tab.Panels.Add(accountPanel);
            Autodesk.Windows.RibbonSplitButton btnAccount = new Autodesk.Windows.RibbonSplitButton
            {
                Text = "账户",
                ShowText = true
            };
            btnAccount.Items.Add(NewBtn("内测状态", "LICENSESTATUS"));
            btnAccount.Items.Add(NewBtn("输入内测邀请码", "INPUTLICENSE"));
            btnAccount.Items.Add(NewBtn("用户信息", "USERINFO"));
            Autodesk.Windows.RibbonButton btnAiQuote = NewBtn("AI自动组价(暂未开放)", "AIQUOTEPANEL");
            btnAiQuote.IsEnabled = false;   // ★ 暂未开放：按钮置灰
            btnAccount.Items.Add(btnAiQuote);
            accountSource.Items.Add(btnAccount);

            RibbonSafe.WithUI(() =>
            {
                try
                {
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[InitRibbon.RefreshButtons] " + ex.GetType().Name + ": " + ex.Message); }
            });
            // Both this refresh and the activation below go through WithUI, so they run
            // immediately when already on the UI thread and are queued otherwise.
            RefreshButtons();
            RibbonSafe.WithUI(() =>
            {
                try { if (_tab != null) _tab.IsActive = true; }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[InitRibbon.SetTabActive] " + ex.GetType().Name + ": " + ex.Message); }
            });
        }

        // ✅ 创建按钮的辅助方法
        private Autodesk.Windows.RibbonButton NewBtn(string text, string cmd)
        {
            // Each button gets its own RibbonCommandHandler holding the command name; no image is
            // set, so the text label is what the button shows.
            Autodesk.Windows.RibbonButton b = new Autodesk.Windows.RibbonButton();
            b.Text = text;
            b.ShowText = true;
            b.CommandHandler = new RibbonCommandHandler(cmd);
            return b;
        }

        // ✅ 刷新所有按钮状态
        private void RefreshButtons()
        {
            // Only logs the managed thread id from inside WithUI, which shows whether the
            // dispatched call actually ran on the UI thread.
            RibbonSafe.WithUI(() =>
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("[RefreshButtons] TID=" + System.Threading.Thread.CurrentThread.ManagedThreadId + " (UI)");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("[RefreshButtons.UI] " + ex.GetType().Name + ": " + ex.Message);
                    System.Diagnostics.Debug.WriteLine(ex.StackTrace);
                }
            });
        }

        // ===== Ribbon 命令处理器 =====
        public class RibbonCommandHandler : System.Windows.Input.ICommand
        {
            /// <summary>
            /// Command name sent on click, stored as given; a trailing space is appended when it is
            /// sent.
            /// </summary>
            private readonly string _command;
            public RibbonCommandHandler(string command) { _command = command; }
            /// <summary>
            /// Always executable, and with the empty CanExecuteChanged accessors below the ribbon
            /// is never told to re-query, so buttons are greyed only through their IsEnabled
            /// property.
            /// </summary>
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter)
            {
                System.Diagnostics.Debug.WriteLine("[Ribbon.Execute] CMD=" + _command + " TID=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing space acts as Enter to run the command; the flags activate the
                // document, leave other documents alone and do not echo the string. With no active
                // document a click does nothing.
                doc?.SendStringToExecute(_command + " ", true, false, false);
            }
            public event EventHandler CanExecuteChanged
            {
                // Subscriptions are discarded because CanExecute never changes.
                add { }
                remove { }
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        //  INITRIBBON 失效排查：运行命令 RBDIAG 查看当前环境诊断信息
        // ═══════════════════════════════════════════════════════════════════════
        [CommandMethod("RBDIAG")]
        public void RibbonDiag()
        {
            // Prints ribbon state to the command line for troubleshooting; each system variable
            // has its own try, so one failed read leaves its default -1 or (n/a) while the others
            // still print.
            try
            {
                short ribbonState = -1, clean = -1;
                string wsc = "(n/a)", menu = "(n/a)";
                try { ribbonState = Convert.ToInt16(Application.GetSystemVariable("RIBBONSTATE")); } catch { }
                try { clean = Convert.ToInt16(Application.GetSystemVariable("CLEANSCREENSTATE")); } catch { }
                try { wsc = Convert.ToString(Application.GetSystemVariable("WSCURRENT")); } catch { }
                try { menu = Convert.ToString(Application.GetSystemVariable("MENUNAME")); } catch { }

                Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
                // A count of -1 means ComponentManager.Ribbon was null.
                int tabCount = ribbon != null ? ribbon.Tabs.Count : -1;
                bool hasMyTab = false;
                if (ribbon != null)
                {
                    // Walks Tabs directly and compares Id case-insensitively, independently of
                    // FindTab.
                    foreach (Autodesk.Windows.RibbonTab t in ribbon.Tabs)
                        if (string.Equals(t.Id, TabId, StringComparison.OrdinalIgnoreCase)) { hasMyTab = true; break; }
                }
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                // Without an active document there is no editor and nothing is printed; the outer
                // catch hides any other failure.
                if (ed != null)
                {
                    ed.WriteMessage("\n=== TL Ribbon 诊断 ===\n"
                        + "RIBBONSTATE={0} CLEANSCREENSTATE={1}\n"
                        + "WSCURRENT={2} MENUNAME={3}\n"
                        + "Ribbon对象={4} Tabs={5} HasMyTab={6}\n"
                        + "======================\n",
                        ribbonState, clean, wsc, menu, ribbon != null, tabCount, hasMyTab);
                }
            }
            catch { }
        }
    }

    // ========================================================================
    //  ★ RibbonSafe：Ribbon 与 UI 对象跨线程访问的统一保护层
    // ----------------------------------------------------------------------
    //  _tab / _btnExtractArea 等 WPF 对象绑在创建它们的线程上，
    //  其他线程对它们的访问会被判为跨线程。
    //
    //  做法：把所有对 Ribbon / _tab / _btn* 的访问都收口到同一个调度器――
    //  AutoCAD 自身的 UI 线程。
    // ========================================================================
    public static class RibbonSafe
    {
        /// <summary>
        /// Set by BindFrom and never cleared; being static, it outlives any one MyCommands
        /// instance, and the latest bind wins.
        /// </summary>
        private static Dispatcher _ui;

        /// <summary>
        /// 记录 AutoCAD 的 UI Dispatcher，后续所有 Ribbon/_tab 访问都调度到该线程；
        /// 每次调用都覆盖旧的绑定
        /// </summary>
        public static void BindFrom(Autodesk.Windows.RibbonControl r)
        {
            // A null ribbon leaves any earlier binding in place.
            if (r == null) return;
            _ui = r.Dispatcher;
            System.Diagnostics.Debug.WriteLine("[RibbonSafe.BindFrom] UI Dispatcher bound, TID=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// 在 UI 线程上执行；尚未绑定 UI Dispatcher 时在当前线程执行
        /// </summary>
        public static void WithUI(System.Action action)
        {
            if (action == null) return;

            // ★ Fallback：如果没有 BindFrom 绑定，直接执行
            Dispatcher ui = _ui;
            // _ui is read once into a local, so the null check and the calls below see the same
            // dispatcher even if BindFrom rebinds meanwhile.
            if (ui == null)
            {
                System.Diagnostics.Debug.WriteLine("[RibbonSafe.WithUI] No UI Dispatcher available, executing on current thread TID=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
                try { action(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[RibbonSafe.WithUI.Fallback] " + ex.GetType().Name + ": " + ex.Message); }
                return;
            }

            try
            {
                // On the UI thread the action runs synchronously; from another thread it is queued
                // and this method returns at once, so exceptions from the queued action are not
                // caught here and go to the dispatcher's UnhandledException event.
                if (ui.CheckAccess())
                    action();
                else
                    ui.BeginInvoke(action, DispatcherPriority.Normal);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[RibbonSafe.WithUI] " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// 在 UI 线程上执行 Ribbon 专属操作
        /// 如果 UI Dispatcher 未初始化，跳过执行
        /// </summary>
        public static void WithRibbon(System.Action<Autodesk.Windows.RibbonControl> action)
        {
            if (action == null) return;
            // Unlike WithUI there is no fallback to the current thread: without a bound
            // dispatcher, ribbon work is dropped rather than run off the UI thread.
            if (!HasUIDispatcher())
            {
                System.Diagnostics.Debug.WriteLine("[RibbonSafe.WithRibbon] No UI Dispatcher available, skipping ribbon operation");
                return;
            }

            WithUI(() =>
            {
                try
                {
                    // The ribbon is fetched inside the UI callback, so a queued action sees the
                    // ribbon current when it runs, not when it was queued.
                    Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
                    if (ribbon == null) return;
                    action(ribbon);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("[RibbonSafe.WithRibbon] " + ex.GetType().Name + ": " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 在 UI 线程把命令发送到当前激活的文档；
        /// delayMs 大于 0 时用计时器延迟发送。
        /// </summary>
        public static void ScheduleCadCommand(string cmd, int delayMs = 0)
        {
            if (string.IsNullOrWhiteSpace(cmd))
                return;

            // The timer is created inside WithUI so it belongs to the UI thread, and its Tick is
            // raised there.
            WithUI(() =>
            {
                // A zero or negative delay sends at once on the UI thread.
                if (delayMs <= 0)
                {
                    Send(cmd);
                    return;
                }

                // 延迟触发（用于需要等其他 UI 线程操作完成后的命令）
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                t.Interval = delayMs;
                t.Tick += (s, e) =>
                {
                    // Stopped on the first tick so the command is sent once, and Dispose runs even
                    // if Send throws; for example, ScheduleCadCommand("REGIONPANEL", 800) sends a
                    // single "REGIONPANEL " about 800 ms later.
                    try { t.Stop(); Send(cmd); }
                    finally { t.Dispose(); }
                };
                t.Start();
            });
        }

        private static void Send(string cmd)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // TrimEnd and then one space, so "_.RIBBON" and "_.RIBBON  " both become "_.RIBBON ",
            // ending in exactly one space that acts as Enter; with no active document nothing is
            // sent.
            doc?.SendStringToExecute(cmd.TrimEnd() + " ", true, false, false);
        }

        /// <summary>
        /// 获取 UI Dispatcher
        /// </summary>
        public static Dispatcher GetUIDispatcher()
        {
            // Null until BindFrom has run with a non-null ribbon.
            return _ui;
        }

        /// <summary>
        /// 检查 UI Dispatcher 是否已初始化
        /// </summary>
        public static bool HasUIDispatcher()
        {
            // The gate WithRibbon checks before doing any ribbon work.
            return _ui != null;
        }
    }
}
