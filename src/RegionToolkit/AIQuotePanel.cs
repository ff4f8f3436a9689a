/*
 * Hosts a WinForms control that lists project items (name, quantity, unit) in a grid and prices
 * them by posting each one, together with fields parsed from a free-text project-features box, as
 * JSON to a remote quote service. Items arrive from RegionPanel's static DataRefreshed event and
 * are held in _projectItems; the grid is always rebuilt from that list, so a grid row index equals
 * a list index. Quote results are assigned onto the items and the grid is then rebuilt to show
 * them. A collapsible side pane offers a chat that sends typed messages and the features text to a
 * chat endpoint from a worker thread, routing every UI change back through Invoke. The constructor
 * subscribes to the static event and Dispose must unsubscribe.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CADRuntime = Autodesk.AutoCAD.Runtime;
using CADGraphics = Autodesk.AutoCAD.GraphicsInterface;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;

namespace RegionToolkit
{
    /// <summary>
    /// AI组价面板 - 专门负责组价功能
    /// </summary>
    internal class AIQuotePanel : UserControl
    {
        // === UI控件 ===
        private readonly DataGridView _gridAIQuote = new DataGridView();
        /// <summary>
        /// Free text of "key：value" lines; both quote paths read it, and the chat request also
        /// sends it; ExtractFromFeatures pulls the material, base-layer and location values out of
        /// it.
        /// </summary>
        private readonly TextBox _txtProjectFeatures = new TextBox();
        private readonly Button _btnAIAutoQuote = new Button { Text = "AI自动组价" };
        private readonly Button _btnQuoteSelected = new Button { Text = "组价选中行" };
        /// <summary>
        /// Gates both quote buttons twice: CheckedChanged enables or disables them, and each click
        /// handler checks Checked again before doing any work.
        /// </summary>
        private readonly CheckBox _chkAIEnabled = new CheckBox { Text = "启用AI组价", Checked = true };
        /// <summary>
        /// Base font for the control; every other font in the panel is built from its family,
        /// mostly at the same 9pt size.
        /// </summary>
        private readonly Font _uiFont = new Font("Microsoft YaHei UI", 9f);

        // === Chat UI 控件 ===
        private readonly SplitContainer _mainSplit = new SplitContainer();
        /// <summary>
        /// Three stacked rows: a fixed 45px button bar, then the result grid and the features box
        /// sharing the rest 60/40.
        /// </summary>
        private readonly TableLayoutPanel _tableMain = new TableLayoutPanel();
        private readonly Panel _chatPanel = new Panel();
        private readonly RichTextBox _rtbChat = new RichTextBox();
        private readonly TextBox _txtChatInput = new TextBox();
        private readonly Button _btnSend = new Button();
        private readonly Button _btnToggleChat = new Button();

        // === 数据 ===
        private List<ProjectItem> _projectItems = new List<ProjectItem>();

        /// <summary>
        /// InitializeComponents must run before SetupEventHandlers, because the handlers are
        /// attached to controls that InitializeComponents configures. Subscribing to the static
        /// event keeps this instance referenced by RegionPanel until Dispose removes the handler.
        /// </summary>
        public AIQuotePanel()
        {
            Font = _uiFont;
            BackColor = Color.White;
            Size = new Size(600, 600);
            Width = 600;

            this._mainSplit.SplitterDistance = 380;
            this._mainSplit.Panel2Collapsed = false;

            InitializeComponents();
            SetupEventHandlers();
            
            // 订阅数据刷新事件
            RegionPanel.DataRefreshed += OnRegionPanelDataRefreshed;
        }
        
        /// <summary>
        /// The unsubscribe must stay in the disposing branch; otherwise the static event would keep
        /// referencing this control and keep calling its handler after the panel is gone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // 取消订阅数据刷新事件
                RegionPanel.DataRefreshed -= OnRegionPanelDataRefreshed;
            }
            // Runs on both the disposing and finalizer paths, so the base class always gets to
            // release the child controls and the window handle.
            base.Dispose(disposing);
        }

        private void InitializeComponents()
        {
            _mainSplit.Dock = DockStyle.Fill;
            _mainSplit.Orientation = Orientation.Vertical;
            _mainSplit.SplitterDistance = 380;
            _mainSplit.Panel2Collapsed = false;

            _tableMain.Dock = DockStyle.Fill;
            _tableMain.RowCount = 3;
            _tableMain.RowStyles.Clear();
            // Row 0 is an absolute 45px for the button bar; rows 1 and 2 split the remaining
            // height 60% to 40%, so at 600px total about 333px go to the grid and 222px to the
            // features box.
            _tableMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 45f));
            _tableMain.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            _tableMain.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            _tableMain.ColumnCount = 1;
            _tableMain.ColumnStyles.Clear();
            _tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // With WinForms docking, the control added last is docked first, so the checkbox takes
            // the left edge, the quote-selected button takes the far right edge and the auto-quote
            // button sits just to its left.
            var buttonPanel = new Panel { Dock = DockStyle.Top, Height = 45 };
            _tableMain.Controls.Add(buttonPanel, 0, 0);
            _tableMain.Controls.Add(_gridAIQuote, 0, 1);
            _tableMain.Controls.Add(_txtProjectFeatures, 0, 2);

            _chkAIEnabled.Dock = DockStyle.Left;
            _chkAIEnabled.Width = 100;
            _chkAIEnabled.TextAlign = ContentAlignment.MiddleLeft;

            _btnQuoteSelected.Dock = DockStyle.Right;
            _btnQuoteSelected.Width = 100;
            _btnQuoteSelected.FlatStyle = FlatStyle.Flat;
            _btnQuoteSelected.FlatAppearance.BorderSize = 1;
            _btnQuoteSelected.BackColor = Color.FromArgb(0, 150, 136);
            _btnQuoteSelected.ForeColor = Color.White;
            _btnQuoteSelected.Font = new Font(_uiFont.FontFamily, _uiFont.Size, FontStyle.Bold);

            _btnAIAutoQuote.Dock = DockStyle.Right;
            _btnAIAutoQuote.Width = 120;
            _btnAIAutoQuote.FlatStyle = FlatStyle.Flat;
            _btnAIAutoQuote.FlatAppearance.BorderSize = 1;
            _btnAIAutoQuote.BackColor = Color.FromArgb(0, 120, 215);
            _btnAIAutoQuote.ForeColor = Color.White;
            _btnAIAutoQuote.Font = new Font(_uiFont.FontFamily, _uiFont.Size, FontStyle.Bold);

            buttonPanel.Controls.Add(_btnAIAutoQuote);
            buttonPanel.Controls.Add(_btnQuoteSelected);
            buttonPanel.Controls.Add(_chkAIEnabled);

            var gridLabel = new Label
            {
                Text = "组价结果",
                Dock = DockStyle.Top,
                Height = 28,
                Font = new Font(_uiFont.FontFamily, _uiFont.Size, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 4, 0, 0),
                BackColor = Color.FromArgb(250, 250, 250)
            };

            _gridAIQuote.Dock = DockStyle.Fill;
            _gridAIQuote.ReadOnly = true;
            _gridAIQuote.AllowUserToAddRows = false;
            _gridAIQuote.RowHeadersVisible = false;
            _gridAIQuote.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _gridAIQuote.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _gridAIQuote.BackgroundColor = Color.White;
            _gridAIQuote.BorderStyle = BorderStyle.FixedSingle;

            // Column names equal their header text. RefreshAIGrid fills rows by position in
            // exactly this order, so adding or reordering columns here requires the same change to
            // its Rows.Add arguments.
            _gridAIQuote.Columns.Add("序号", "序号");
            _gridAIQuote.Columns.Add("项目名称", "项目名称");
            _gridAIQuote.Columns.Add("工程量", "工程量");
            _gridAIQuote.Columns.Add("单位", "单位");
            _gridAIQuote.Columns.Add("综合", "综合");
            _gridAIQuote.Columns.Add("单价", "单价");
            _gridAIQuote.Columns.Add("合价", "合价");

            // The weights add up to 100 (8+25+12+8+12+15+20), so under Fill mode each value is
            // roughly that column's percentage of the grid width.
            _gridAIQuote.Columns["序号"].FillWeight = 8;
            _gridAIQuote.Columns["项目名称"].FillWeight = 25;
            _gridAIQuote.Columns["工程量"].FillWeight = 12;
            _gridAIQuote.Columns["单位"].FillWeight = 8;
            _gridAIQuote.Columns["综合"].FillWeight = 12;
            _gridAIQuote.Columns["单价"].FillWeight = 15;
            _gridAIQuote.Columns["合价"].FillWeight = 20;

            var featureLabel = new Label
            {
                Text = "项目特征",
                Dock = DockStyle.Top,
                Height = 28,
                Font = new Font(_uiFont.FontFamily, _uiFont.Size, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 4, 0, 0),
                BackColor = Color.FromArgb(250, 250, 250)
            };

            _txtProjectFeatures.Dock = DockStyle.Fill;
            _txtProjectFeatures.Multiline = true;
            _txtProjectFeatures.ScrollBars = ScrollBars.Vertical;
            _txtProjectFeatures.Font = new Font(_uiFont.FontFamily, 9f);
            _txtProjectFeatures.BorderStyle = BorderStyle.FixedSingle;
            // Preset features use the full-width colon, one of the separators ExtractFromFeatures
            // splits on; the first three lines carry the keys GetAIQuoteAsync looks up, and the
            // remaining lines are only sent as raw text by the chat request.
            _txtProjectFeatures.Text = "材料：商品混凝土C30\r\n" +
                "基层：标准基层做法\r\n" +
                "位置：室内地面\r\n" +
                "强度等级：C30\r\n" +
                "抗渗等级：符合设计和施工规范要求\r\n" +
                "综合价包含：清单费用、电费、水费等所有加工费用\r\n" +
                "不包含：税金和运输费\r\n" +
                "其他：按标准定额执行";

            // === Chat Panel Setup ===
            _chatPanel.Dock = DockStyle.Fill;
            _chatPanel.BackColor = Color.FromArgb(248, 248, 248);

            _rtbChat.Dock = DockStyle.Fill;
            _rtbChat.ReadOnly = true;
            _rtbChat.BackColor = Color.White;
            _rtbChat.BorderStyle = BorderStyle.FixedSingle;
            _rtbChat.Font = new Font(_uiFont.FontFamily, 9f);
            _rtbChat.ScrollBars = RichTextBoxScrollBars.Vertical;

            var chatInputPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                Padding = new Padding(8, 6, 8, 6)
            };

            // Single-line input, so Enter never inserts a newline; TxtChatInput_KeyDown treats it
            // as send.
            _txtChatInput.Dock = DockStyle.Fill;
            _txtChatInput.Font = new Font(_uiFont.FontFamily, 9f);
            _txtChatInput.BorderStyle = BorderStyle.FixedSingle;
            _txtChatInput.Multiline = false;
            _txtChatInput.ImeMode = ImeMode.On;

            _btnSend.Text = "发送";
            _btnSend.Dock = DockStyle.Right;
            _btnSend.Width = 60;
            _btnSend.FlatStyle = FlatStyle.Flat;
            _btnSend.FlatAppearance.BorderSize = 1;
            _btnSend.BackColor = Color.FromArgb(0, 150, 136);
            _btnSend.ForeColor = Color.White;
            _btnSend.Font = new Font(_uiFont.FontFamily, 9f, FontStyle.Bold);

            // BtnToggleChat_Click rewrites this arrow on every click from the collapse state: »
            // when the chat pane is collapsed, « when it is shown.
            _btnToggleChat.Text = "»"; 
            _btnToggleChat.Size = new Size(30, 30);
            _btnToggleChat.Dock = DockStyle.Right;
            _btnToggleChat.BringToFront();
            _btnToggleChat.FlatStyle = FlatStyle.Flat;
            _btnToggleChat.FlatAppearance.BorderSize = 1;
            _btnToggleChat.BackColor = Color.FromArgb(0, 120, 215);
            _btnToggleChat.ForeColor = Color.White;
            _btnToggleChat.Font = new Font(_uiFont.FontFamily, 12f, FontStyle.Bold);

            // Inside the padded input panel, the send button is docked right and the text box
            // fills whatever width is left.
            chatInputPanel.Controls.Add(_txtChatInput);
            chatInputPanel.Controls.Add(_btnSend);

            _chatPanel.Controls.Add(_rtbChat);
            _chatPanel.Controls.Add(chatInputPanel);

            _mainSplit.Panel1.Controls.Add(_tableMain);
            // The toggle button is docked right inside Panel1, so it stays visible next to the
            // quote table even when Panel2 (the chat) is collapsed.
            _mainSplit.Panel1.Controls.Add(_btnToggleChat);
            _mainSplit.Panel2.Controls.Add(_chatPanel);

            // Clearing first leaves the split container as the control's only child.
            Controls.Clear();
            Controls.Add(_mainSplit);

            // Header styling and the greeting line come last, after every control has been created
            // and placed.
            BeautifyGrid(_gridAIQuote);
            InitializeChatHistory();
        }

        private void SetupEventHandlers()
        {
            _btnAIAutoQuote.Click += BtnAIAutoQuote_Click;
            _btnQuoteSelected.Click += BtnQuoteSelected_Click;
            _chkAIEnabled.CheckedChanged += ChkAIEnabled_CheckedChanged;

            _btnToggleChat.Click += BtnToggleChat_Click;
            _btnSend.Click += BtnSend_Click;
            _txtChatInput.KeyDown += TxtChatInput_KeyDown;
        }
        
        /// <summary>
        /// The event may be raised off the UI thread; Invoke re-enters this same method on the UI
        /// thread and waits for it before returning. Exceptions are only logged, so they do not
        /// propagate back to whoever raised the event.
        /// </summary>
        private void OnRegionPanelDataRefreshed(List<ProjectItem> projectItems)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action<List<ProjectItem>>(OnRegionPanelDataRefreshed), projectItems);
                    return;
                }
                
                Debug.WriteLine($"AI面板接收到数据刷新事件，项目数量: {projectItems?.Count ?? 0}");
                UpdateProjectData(projectItems);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("处理数据刷新事件失败: " + ex.Message);
            }
        }

        private void BeautifyGrid(DataGridView grid)
        {
            // Column header colours and fonts only take effect once EnableHeadersVisualStyles is
            // false; with visual styles on, the system theme draws the headers instead.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(_uiFont.FontFamily, _uiFont.Size, FontStyle.Bold);
            grid.ColumnHeadersHeight = 28;
            
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(51, 153, 255);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 248);
        }

        /// <summary>
        /// Stores the list reference exactly as passed, and turns null into an empty list so every
        /// later Count and index access works. The grid is rebuilt immediately, discarding rows and
        /// selection.
        /// </summary>
        public void UpdateProjectData(List<ProjectItem> items)
        {
            _projectItems = items ?? new List<ProjectItem>();
            Debug.WriteLine($"AI面板接收到 {_projectItems.Count} 个项目数据");
            
            for (int i = 0; i < _projectItems.Count; i++)
            {
                var item = _projectItems[i];
                Debug.WriteLine($"项目 {i+1}: {item.Name}, {item.Quantity}, {item.Unit}");
            }
            
            RefreshAIGrid();
        }
        
        /// <summary>
        /// Feeds three fixed items through the same UpdateProjectData path, so the grid and both
        /// quote buttons can be exercised without real region data.
        /// </summary>
        public void AddTestData()
        {
            var testItems = new List<ProjectItem>
            {
                new ProjectItem { Name = "混凝土墙", Quantity = 120.5, Unit = "m²" },
                new ProjectItem { Name = "钢筋", Quantity = 8.75, Unit = "t" },
                new ProjectItem { Name = "砖砌体", Quantity = 85.3, Unit = "m³" }
            };
            
            Debug.WriteLine("添加测试数据到AI面板");
            UpdateProjectData(testItems);
        }

        #region Chat Event Handlers
        private void BtnToggleChat_Click(object sender, EventArgs e)
        {
            // Flips the chat pane, sets the arrow to match the new state, and moves focus to the
            // input only when the pane has just opened.
            _mainSplit.Panel2Collapsed = !_mainSplit.Panel2Collapsed;
            _btnToggleChat.Text = _mainSplit.Panel2Collapsed ? "»" : "«";
            if (!_mainSplit.Panel2Collapsed)
            {
                _txtChatInput.Focus();
            }
        }

        private void BtnSend_Click(object sender, EventArgs e)
        {
            SendChat();
        }

        private void TxtChatInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter without Shift sends the message; SuppressKeyPress keeps the key from also
            // being processed by the text box.
            if (e.KeyCode == Keys.Enter && (e.Modifiers & Keys.Shift) == 0)
            {
                e.SuppressKeyPress = true;
                SendChat();
            }
        }

        /// <summary>
        /// The user's line is echoed and the input cleared on the UI thread before the network call
        /// starts, so a slow reply never blocks typing. An empty or whitespace-only message is
        /// ignored.
        /// </summary>
        private void SendChat()
        {
            var msg = _txtChatInput.Text.Trim();
            if (string.IsNullOrEmpty(msg)) return;

            AppendChat("👤", msg);
            _txtChatInput.Clear();

            // The request runs on the thread pool; every UI change inside this lambda therefore
            // goes through Invoke.
            Task.Run(async () =>
            {
                try
                {
                    // The placeholder is written by AppendChat as sender, a space, the message and
                    // a newline, producing exactly the "🤖 正在思考中...\n" text that the removal code
                    // below searches for and measures.
                    this.Invoke(new Action(() => AppendChat("🤖", "正在思考中...")));
                    var aiReply = await GetAIChatReplyAsync(msg);
                    this.Invoke(new Action(() =>
                    {
                        // The length check only guards against an empty chat box; it does not
                        // confirm that the placeholder text is present.
                        if (_rtbChat.Lines.Length > 0)
                        {
                            // Removes the last "thinking" placeholder line only, so the messages
                            // and replies after it stay. If that marker is missing, LastIndexOf
                            // returns -1 and Remove throws. Reassigning Text also drops any
                            // formatting in the RichTextBox.
                            _rtbChat.Text = _rtbChat.Text.Remove(_rtbChat.Text.LastIndexOf("🤖 正在思考中..."), "🤖 正在思考中...\n".Length);
                        }
                        AppendChat("🤖", aiReply);
                    }));
                }
                catch (Exception ex)
                {
                    this.Invoke(new Action(() =>
                    {
                        if (_rtbChat.Lines.Length > 0)
                        {
                            // The same placeholder removal runs on failure, so the error reply
                            // takes the placeholder's place instead of appearing below it.
                            _rtbChat.Text = _rtbChat.Text.Remove(_rtbChat.Text.LastIndexOf("🤖 正在思考中..."), "🤖 正在思考中...\n".Length);
                        }
                        // ex.Message already carries the prefixes added by GetAIChatReplyAsync,
                        // for example 聊天服务请求失败：聊天API返回错误：1 - msg.
                        AppendChat("🤖", "抱歉，AI服务暂时不可用：" + ex.Message);
                    }));
                }
            });
        }

        private void AppendChat(string sender, string message)
        {
            // When called from a worker thread, it re-invokes itself on the UI thread and blocks
            // until the text has been appended.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, string>(AppendChat), sender, message);
            }
            else
            {
                // Each entry becomes one line in the form sender, space, message; ScrollToCaret
                // then scrolls to the caret after the append.
                _rtbChat.AppendText(sender + " " + message + "\n");
                _rtbChat.ScrollToCaret();
            }
        }

        /// <summary>
        /// Posts the message, a fixed description and the current features text as JSON, then
        /// returns the reply only when the response has code 0 and a non-empty reply. Success is
        /// decided solely by those JSON fields, not by the HTTP status. Any other outcome is raised
        /// as an exception for SendChat to show.
        /// </summary>
        private async Task<string> GetAIChatReplyAsync(string userMessage)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // A new HttpClient is created for each call with a 30-second limit; exceeding
                    // that limit surfaces as the TaskCanceledException handled below.
                    client.Timeout = TimeSpan.FromSeconds(30);

                    // The features text is read through Invoke because this method runs on a
                    // worker thread and the text box belongs to the UI thread.
                    var requestData = new
                    {
                        message = userMessage,
                        project_description = "AI组价助手，专门帮助用户进行工程项目的组价和报价咨询。",
                        project_features = (string)Invoke(new Func<string>(() => _txtProjectFeatures.Text?.Trim() ?? ""))
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(ServiceUrl.Resolve("https://quote-service.example/api/chat.php"), content);
                    var responseJson = await response.Content.ReadAsStringAsync();

                    // A body that is not valid JSON makes DeserializeObject throw; an empty body
                    // gives null, which fails the code check below and falls into the error
                    // branch.
                    var responseObj = JsonConvert.DeserializeObject<ChatResponseWrapper>(responseJson);
                    if (responseObj?.code == 0 && !string.IsNullOrEmpty(responseObj.data?.reply))
                    {
                        return responseObj.data.reply;
                    }
                    else
                    {
                        var errorMsg = responseObj?.message ?? "未知错误";
                        // This exception is caught by the general handler below and wrapped again,
                        // so the final message reads 聊天服务请求失败：聊天API返回错误：code - message.
                        throw new Exception($"聊天API返回错误：{responseObj?.code} - {errorMsg}");
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Only the timeout case gets its own message; every other failure is wrapped with
                // the 聊天服务请求失败 prefix.
                throw new Exception("请求超时，请检查网络连接");
            }
            catch (Exception ex)
            {
                throw new Exception($"聊天服务请求失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Seeds the chat box with a single greeting line, written in the same "sender message"
        /// format that AppendChat uses.
        /// </summary>
        private void InitializeChatHistory()
        {
            _rtbChat.AppendText("🤖 AI组价助手已就绪，请输入您的问题。\n");
        }
        #endregion

        /// <summary>
        /// Guards run in this order: AI enabled, items present, features non-empty. The first guard
        /// that fails shows a notice and stops. Items are then quoted one at a time with awaits on
        /// the UI thread, while the button stays disabled so the loop cannot be started a second
        /// time. A failure on one item is logged, and the loop moves on to the next item.
        /// </summary>
        private async void BtnAIAutoQuote_Click(object sender, EventArgs e)
        {
            Debug.WriteLine("=== AI组价调试信息 ===");
            Debug.WriteLine($"AI功能启用状态: {_chkAIEnabled.Checked}");
            Debug.WriteLine($"项目数据数量: {_projectItems.Count}");
            
            if (!_chkAIEnabled.Checked)
            {
                Debug.WriteLine("AI功能已关闭");
                MessageBox.Show("AI功能已关闭，请先开启AI组价功能。", "提示", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Debug.WriteLine($"开始AI组价，项目数量: {_projectItems.Count}");
            
            if (_projectItems.Count == 0)
            {
                Debug.WriteLine("没有项目数据");
                MessageBox.Show("没有可组价的项目数据，请先在主面板中刷新数据。", "提示", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string projectFeatures = _txtProjectFeatures.Text?.Trim() ?? "";
            Debug.WriteLine($"项目特征信息: {projectFeatures}");
            
            if (string.IsNullOrEmpty(projectFeatures))
            {
                Debug.WriteLine("项目特征信息为空");
                MessageBox.Show("请输入项目特征信息。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _btnAIAutoQuote.Enabled = false;
            _btnAIAutoQuote.Text = "AI组价中...";

            try
            {
                int successCount = 0;
                // The loop works on the list captured here; a DataRefreshed arriving during an
                // await replaces _projectItems but not this local, and RefreshAIGrid afterwards
                // shows whichever list is current.
                var items = _projectItems;
                int totalCount = items.Count;
                
                Debug.WriteLine($"开始处理 {totalCount} 个项目");
                
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    Debug.WriteLine($"处理项目 {i+1}: {item.Name}, 工程量: {item.Quantity}, 单位: {item.Unit}");
                    
                    // Items skipped here are not counted and get no 500 ms pause. For example,
                    // with 3 items where the second has quantity 0 and the others succeed,
                    // progress shows 1/3 then 3/3 and the summary reads 2/3.
                    if (string.IsNullOrEmpty(item.Name) || item.Quantity <= 0)
                    {
                        Debug.WriteLine($"跳过项目 {i+1}: 名称为空或工程量<=0");
                        continue;
                    }
                    
                    // The total shown includes skipped items, because it is the list count taken
                    // before the loop.
                    _btnAIAutoQuote.Text = $"组价中... ({i + 1}/{totalCount})";
                    
                    try
                    {
                        Debug.WriteLine($"调用AI API: {item.Name}, {item.Quantity}, {item.Unit}");
                        // The same features text is passed for every item, so each item is quoted
                        // with identical material, base-layer and location values.
                        var result = await GetAIQuoteAsync(item.Name, item.Quantity, item.Unit, projectFeatures);
                        
                        if (result != null)
                        {
                            // The returned bill item, unit price and total are copied onto the
                            // item; the grid only shows them after the loop ends, when
                            // RefreshAIGrid runs.
                            item.AIItem = result.清单编码与名称;
                            item.UnitPrice = result.综合单价;
                            item.TotalPrice = result.合价;
                            successCount++;
                            Debug.WriteLine($"项目 {i+1} 组价成功: {result.清单编码与名称}, 单价: {result.综合单价}, 合价: {result.合价}");
                        }
                        else
                        {
                            Debug.WriteLine($"项目 {i+1} 组价失败: API返回null");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"项目 {i+1} 组价异常: {ex.Message}");
                        Debug.WriteLine($"异常堆栈: {ex.StackTrace}");
                    }
                    
                    // This pause follows every attempted request, whether it succeeded or failed,
                    // spacing consecutive calls to the service at least 500 ms apart.
                    await Task.Delay(500);
                }

                RefreshAIGrid();

                Debug.WriteLine($"AI组价完成: 成功 {successCount}/{totalCount}");
                MessageBox.Show($"AI自动组价完成！\n\n成功组价：{successCount}/{totalCount} 个项目", "组价完成",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"AI组价过程中发生错误：{ex.Message}");
                Debug.WriteLine($"错误堆栈：{ex.StackTrace}");
                MessageBox.Show($"AI组价过程中发生错误：{ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block restores the button's text and enabled state on every exit
                // path, including when an exception escapes the loop.
                _btnAIAutoQuote.Enabled = true;
                _btnAIAutoQuote.Text = "AI自动组价";
            }
        }

        /// <summary>
        /// Prices a single item after a confirmation prompt. It takes only the first selected row
        /// and relies on row index matching list index, which holds because RefreshAIGrid adds one
        /// row per item in list order and user-added rows are disabled.
        /// </summary>
        private async void BtnQuoteSelected_Click(object sender, EventArgs e)
        {
            if (!_chkAIEnabled.Checked)
            {
                MessageBox.Show("AI功能已关闭，请先开启AI组价功能。", "提示", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_gridAIQuote.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要组价的行。", "提示", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var selectedRow = _gridAIQuote.SelectedRows[0];
            int rowIndex = selectedRow.Index;

            // Rejects an index outside the list, which happens when the grid and _projectItems
            // fall out of step.
            if (rowIndex < 0 || rowIndex >= _projectItems.Count)
            {
                MessageBox.Show("选中的行数据无效。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var item = _projectItems[rowIndex];
            if (string.IsNullOrEmpty(item.Name) || item.Quantity <= 0)
            {
                MessageBox.Show("选中的项目数据无效，请检查项目名称和工程量。", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string projectFeatures = _txtProjectFeatures.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(projectFeatures))
            {
                MessageBox.Show("请输入项目特征信息。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The confirmation states that one API call will be made; anything other than Yes
            // returns with nothing sent.
            var result = MessageBox.Show($"确定要对以下项目进行AI组价吗？\n\n项目名称：{item.Name}\n工程量：{item.Quantity} {item.Unit}\n\n这将消耗1次API调用。", 
                "确认组价", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
                return;

            _btnQuoteSelected.Enabled = false;
            _btnQuoteSelected.Text = "组价中...";

            try
            {
                Debug.WriteLine($"开始对选中行进行AI组价: {item.Name}, {item.Quantity}, {item.Unit}");
                var quoteResult = await GetAIQuoteAsync(item.Name, item.Quantity, item.Unit, projectFeatures);
                
                if (quoteResult != null)
                {
                    item.AIItem = quoteResult.清单编码与名称;
                    item.UnitPrice = quoteResult.综合单价;
                    item.TotalPrice = quoteResult.合价;

                    // RefreshAIGrid clears and re-adds every row, so the selection is set again on
                    // the same index, now showing the new prices.
                    RefreshAIGrid();
                    
                    if (_gridAIQuote.Rows.Count > rowIndex)
                    {
                        _gridAIQuote.Rows[rowIndex].Selected = true;
                    }
                    
                    Debug.WriteLine($"选中行组价成功: {quoteResult.清单编码与名称}, 单价: {quoteResult.综合单价}, 合价: {quoteResult.合价}");
                    // F2 prints the prices with two decimals, so a unit price of 35.5 shows as
                    // 35.50 元 per the item's unit.
                    MessageBox.Show($"组价成功！\n\n项目：{item.Name}\n清单：{quoteResult.清单编码与名称}\n单价：{quoteResult.综合单价:F2} 元/{item.Unit}\n合价：{quoteResult.合价:F2} 元", 
                        "组价完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    Debug.WriteLine("选中行组价失败: API返回null");
                    MessageBox.Show("组价失败，请检查网络连接或稍后重试。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"选中行组价异常: {ex.Message}");
                Debug.WriteLine($"异常堆栈: {ex.StackTrace}");
                MessageBox.Show($"组价过程中发生错误：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnQuoteSelected.Enabled = true;
                _btnQuoteSelected.Text = "组价选中行";
            }
        }

        /// <summary>
        /// Both quote buttons follow the checkbox state; the click handlers check the same flag
        /// again before starting.
        /// </summary>
        private void ChkAIEnabled_CheckedChanged(object sender, EventArgs e)
        {
            _btnAIAutoQuote.Enabled = _chkAIEnabled.Checked;
            _btnQuoteSelected.Enabled = _chkAIEnabled.Checked;
        }

        /// <summary>
        /// Rebuilds every row from _projectItems with a 1-based sequence number. Quantity uses two
        /// decimals, so 120.5 shows as 120.50. The AI bill item goes in the 综合 column. A unit price
        /// or total of zero or below is shown blank, so unpriced items show empty price cells.
        /// Errors are logged only.
        /// </summary>
        private void RefreshAIGrid()
        {
            try
            {
                _gridAIQuote.Rows.Clear();

                for (int i = 0; i < _projectItems.Count; i++)
                {
                    var item = _projectItems[i];
                    _gridAIQuote.Rows.Add(
                        (i + 1).ToString(),
                        item.Name ?? "",
                        item.Quantity.ToString("F2"),
                        item.Unit ?? "",
                        item.AIItem ?? "",
                        item.UnitPrice > 0 ? item.UnitPrice.ToString("F2") : "",
                        item.TotalPrice > 0 ? item.TotalPrice.ToString("F2") : ""
                    );
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("刷新AI组价表格失败: " + ex.Message);
            }
        }

        /// <summary>
        /// The quantity arrives as area and is sent under that name; unit is only logged and is not
        /// part of the request. The method returns the service's data only when code is 0 and data
        /// is present; every other outcome ends in an exception.
        /// </summary>
        private async Task<AIQuoteResult> GetAIQuoteAsync(string project, double area, string unit = "", string projectFeatures = "")
        {
            try
            {
                Debug.WriteLine("=== API调用调试信息 ===");
                Debug.WriteLine($"项目名称: {project}");
                Debug.WriteLine($"工程量: {area}");
                Debug.WriteLine($"单位: {unit}");
                Debug.WriteLine($"项目特征: {projectFeatures}");
                
                // Uses the three lookups with their fallbacks; with the preset features text,
                // material becomes 商品混凝土C30, base layer 标准基层做法 and location 室内地面.
                string material = ExtractFromFeatures(projectFeatures, "材料", "商品混凝土");
                string baseLayer = ExtractFromFeatures(projectFeatures, "基层", "标准基层");
                string location = ExtractFromFeatures(projectFeatures, "位置", "标准位置");
                
                Debug.WriteLine($"解析结果 - 材料: {material}, 基层: {baseLayer}, 位置: {location}");

                // As in the chat call, a new HttpClient with a 30-second limit is created for each
                // request.
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);

                    var requestData = new
                    {
                        item = project,
                        area = area,
                        material = material,
                        base_layer = baseLayer,
                        location = location
                    };

                    var json = JsonConvert.SerializeObject(requestData);
                    Debug.WriteLine($"发送AI组价请求: {json}");
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    Debug.WriteLine("开始发送HTTP请求到: https://quote-service.example/api/generate_quote.php");
                    var response = await client.PostAsync(ServiceUrl.Resolve("https://quote-service.example/api/generate_quote.php"), content);
                    Debug.WriteLine($"HTTP响应状态码: {response.StatusCode}");
                    
                    var responseJson = await response.Content.ReadAsStringAsync();
                    Debug.WriteLine($"AI组价响应: {responseJson}");

                    // The response body is parsed whatever the HTTP status; invalid JSON throws
                    // here and is wrapped by the general handler below.
                    var responseObj = JsonConvert.DeserializeObject<QuoteResponseWrapper>(responseJson);
                    if (responseObj?.code == 0 && responseObj.data != null)
                    {
                        Debug.WriteLine($"AI组价成功: {responseObj.data.清单编码与名称}, 单价:{responseObj.data.综合单价}, 合价:{responseObj.data.合价}");
                        return responseObj.data;
                    }
                    else
                    {
                        var errorMsg = responseObj?.message ?? "未知错误";
                        Debug.WriteLine($"AI组价失败: code={responseObj?.code}, msg={errorMsg}");
                        // Caught by the handler below and wrapped again, so the caller sees
                        // 网络请求失败：API返回错误：code - message.
                        throw new Exception($"API返回错误：{responseObj?.code} - {errorMsg}");
                    }
                }
            }
            catch (TaskCanceledException)
            {
                Debug.WriteLine("API请求超时");
                // A timeout from the 30-second limit gets its own message instead of the generic
                // 网络请求失败 wrapping.
                throw new Exception("请求超时，请检查网络连接");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"AI组价异常: {ex.Message}");
                Debug.WriteLine($"异常类型: {ex.GetType().Name}");
                Debug.WriteLine($"异常堆栈: {ex.StackTrace}");
                throw new Exception($"网络请求失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Returns the value from the first line that contains the keyword anywhere in it, so a
        /// line such as 其他材料：X placed earlier would match 材料 too. It falls back to the default for
        /// empty input, no match, a line without a separator, or an empty value.
        /// </summary>
        private string ExtractFromFeatures(string features, string keyword, string defaultValue)
        {
            if (string.IsNullOrEmpty(features))
                return defaultValue;

            try
            {
                // Splitting on both \r and \n and dropping empty entries handles CRLF and LF text
                // alike without producing blank lines.
                string[] lines = features.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    if (line.Contains(keyword))
                    {
                        // Splits on the full-width colon, the ASCII colon and '=', keeping only
                        // the piece after the first separator: 位置：A:B yields A.
                        string[] parts = line.Split(new[] { '：', ':', '=' });
                        if (parts.Length > 1)
                        {
                            string value = parts[1].Trim();
                            return string.IsNullOrEmpty(value) ? defaultValue : value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("解析项目特征失败: " + ex.Message);
            }

            // Reached when no line matches, or after a parsing exception has been logged.
            return defaultValue;
        }
    }
}
