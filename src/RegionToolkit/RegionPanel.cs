/*
 * Provides a WinForms panel that reads quantity data from the active drawing's model space and
 * shows it in two grids: a per-name summary above and a per-entity detail list below. RefreshData
 * rebuilds both grids from entity XData and tags each detail row with a BandData, an ObjectId or a
 * list of ObjectIds. The query, rename and delete actions branch on that tag to reach the drawing
 * entities behind a row. Renames rewrite XData under a document lock and then schedule a refresh
 * through a shared 300 ms timer, while deletes erase entities together with related hatches and
 * refresh at once. The panel keeps its CommandEnded subscription on the active document, so the
 * listed commands refresh the grids when they finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.ComponentModel;
// 添加Newtonsoft.Json引用
using Newtonsoft.Json;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;

namespace RegionToolkit
{
    /// <summary>
    /// A UserControl whose detail rows carry one of three tag kinds: BandData for band areas,
    /// ObjectId for single Regions, Hatches, outlines and curves, and List&lt;ObjectId&gt; for
    /// count marks grouped by name. The query, rename and delete paths each branch on these three
    /// kinds, so a new kind of detail row needs a matching branch in each of them.
    /// </summary>
    internal class RegionPanel : UserControl
    {
        #region ===== UI Fields =====

        // 明细列表：面积+周长+名称
        private readonly DataGridView _gridSummary = new DataGridView();  // 上表：汇总表
        /// <summary>
        /// Detail grid with one row per entity, plus one row per count name. Rows are hidden rather
        /// than removed by the summary filter, so every loop over Rows, including exports and name
        /// searches, also sees hidden rows.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView();         // 下表：明细表
        /// <summary>
        /// This button writes the detail grid only; ExportSummaryData and ExportAllData are reached
        /// through their public methods.
        /// </summary>
        private readonly Button _btnExport = new Button { Text = "导出明细表" };
        /// <summary>
        /// Queries the selected summary row: the detail rows with exactly that name, compared
        /// case-sensitively, supply the entities that get highlighted in the drawing.
        /// </summary>
        private readonly Button _btnQuerySummary = new Button { Text = "反查汇总行" };
        /// <summary>
        /// Queries the selected detail row, and falls back to the selected summary row when no
        /// detail row is selected.
        /// </summary>
        private readonly Button _btnQueryDetail = new Button { Text = "反查明细行" };


        // AI组价控制开关
        private readonly CheckBox _chkAIEnabled = new CheckBox { Text = "AI组价", Checked = true };
        private readonly Button _btnAIAutoQuote = new Button { Text = "AI自动组价" };

        /// <summary>
        /// Used by the panel itself and, through new Font(_uiFont, FontStyle.Bold), by the section
        /// labels and grid headers; each bold copy is a separate Font object built from it.
        /// </summary>
        private readonly Font _uiFont = new Font("Microsoft YaHei UI", 9f);
        /// <summary>
        /// The document whose CommandEnded event this panel listens to. SwitchDocument moves it and
        /// Dispose clears it; a document named Start is not subscribed by either the constructor or
        /// SwitchDocument.
        /// </summary>
        private Document _boundDoc;
        /// <summary>
        /// When false, RefreshDetailDisplay hides every detail row whose name differs, ignoring
        /// case, from _selectedSummaryName.
        /// </summary>
        private bool _showAllDetails = false; // 控制明细表显示模式：false=仅显示选中的汇总行，true=显示全部
        /// <summary>
        /// Kept across selection changes and refreshes: when no summary row is selected the last
        /// name still filters the details, and an empty name shows every row.
        /// </summary>
        private string _selectedSummaryName = ""; // 当前选中的汇总行名称
        /// <summary>
        /// Static, so a single pending timer serves all panel instances; DelayedRefresh creates it,
        /// and its own tick stops it, disposes it and sets it back to null.
        /// </summary>
        private static Timer _refreshTimer; // 静态定时器，避免重复创建
        /// <summary>
        /// True from the moment DelayedRefresh starts a timer until that timer ticks. Calls made in
        /// between return at once, so a burst of renames gives one refresh 300 ms after the first
        /// of them.
        /// </summary>
        private static bool _refreshPending = false; // 刷新是否待处理

        // 存储计数数据
        private readonly List<CountItem> _countItems = new List<CountItem>();
        private const string VisLayer = "QTO-CONSTRUCT-VIS";
        
        // AI控制属性
        public bool AIEnabled => _chkAIEnabled.Checked;
        
        // 数据刷新事件
        public static event Action<List<ProjectItem>> DataRefreshed;
        #endregion

        #region ===== Ctor =====

        /// <summary>
        /// Builds the layout, wires buttons, grids and menus, and subscribes to the active document
        /// and the document-manager events. No data is loaded here, so the grids stay empty until
        /// RefreshData runs.
        /// </summary>
        public RegionPanel()
        {
            // Child controls that set no font of their own take this one, which is why only the
            // bold variants are assigned explicitly below.
            Font = _uiFont;
            BackColor = Color.White;

            // Auto-sizes to its buttons, so the labels and grids docked below get all the
            // remaining height.
            var panelButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(4, 4, 4, 0)
            };
            // 主功能按钮
            foreach (var b in new[] { _btnExport, _btnQuerySummary, _btnQueryDetail })
            {
                b.Margin = new Padding(6, 4, 0, 0);
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.AutoSize = true;
                panelButtons.Controls.Add(b);
            }

            // 绑定事件
            _btnExport.Click += BtnExport_Click;
            _btnQuerySummary.Click += BtnQuerySummary_Click;
            _btnQueryDetail.Click += BtnQueryDetail_Click;

            // 上表：汇总表
            var lblSummary = new Label
            {
                Text = "工程量汇总表",
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font(_uiFont, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 4, 0, 0)
            };

            // Docked at a fixed 300 pixels; the detail grid fills whatever height is left below it
            // and the divider.
            _gridSummary.Dock = DockStyle.Top;
            _gridSummary.Height = 300;
            // The grid itself is editable, but every one of its five columns is made read-only
            // below, so cells cannot be typed into and renames go through the name dialog.
            _gridSummary.ReadOnly = false;
            _gridSummary.AllowUserToAddRows = false;
            _gridSummary.RowHeadersVisible = false;
            _gridSummary.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _gridSummary.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // === 汇总表：五列 ===
            _gridSummary.Columns.Add("No", "序号");
            // Other code reads cells by index as well as by name: Name is cell 1 and Count is cell
            // 4, so this column order must stay as it is.
            _gridSummary.Columns.Add("Name", "名称");
            _gridSummary.Columns.Add("Unit", "单位");
            // Holds formatted text for area and length rows but an int for count rows;
            // AddToSummary tells the two apart by that value type.
            _gridSummary.Columns.Add("SumArea", "工程量汇总");
            _gridSummary.Columns.Add("Count", "图元数量");

            // 设置列的只读属性
            _gridSummary.Columns["No"].ReadOnly = true;
            _gridSummary.Columns["Name"].ReadOnly = true;
            _gridSummary.Columns["Unit"].ReadOnly = true;
            _gridSummary.Columns["SumArea"].ReadOnly = true;
            _gridSummary.Columns["Count"].ReadOnly = true;

            // 绑定双击和右键事件
            _gridSummary.DoubleClick += GridSummary_DoubleClick;

            // 右键菜单
            var contextMenuSummary = new ContextMenuStrip();
            // The rename item works from the row's tag name and changes every entity in model
            // space with a matching XData name, not only the visible detail rows. A double-click
            // on this grid, wired just above, queries instead.
            contextMenuSummary.Items.Add("批量编辑名称", null, (s, e) => EditSelectedRowName(_gridSummary));
            contextMenuSummary.Items.Add("反查", null, (s, e) => QueryCurrentRow(_gridSummary));
            contextMenuSummary.Items.Add(new ToolStripSeparator());
            // Leads to DeleteFromSummaryTable, which asks for confirmation before erasing
            // anything.
            contextMenuSummary.Items.Add("删除所有对应图元", null, (s, e) => DeleteFromSummaryTable());
            contextMenuSummary.Items.Add(new ToolStripSeparator());
            // A manual refresh rebuilds both grids from the drawing, discarding any count rows
            // added through AddCountData since the last refresh.
            contextMenuSummary.Items.Add("刷新数据", null, (s, e) => RefreshData());

            _gridSummary.ContextMenuStrip = contextMenuSummary;

            // 添加选中事件处理
            _gridSummary.SelectionChanged += GridSummary_SelectionChanged;

            // 分隔线
            var divider = new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = Color.Silver
            };

            // 下表：明细表
            var lblDetail = new Label
            {
                Text = "工程量明细表",
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font(_uiFont, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 4, 0, 0)
            };

            // Fills the space left after all top-docked controls; docking order comes from the
            // Controls.Add sequence below.
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = false;
            _grid.AllowUserToAddRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // === 明细表：四列 ===
            _grid.Columns.Add("No", "序号");
            _grid.Columns.Add("Name", "名称");
            _grid.Columns.Add("Unit", "单位");
            // The header text here is replaced on every refresh with the unit-specific text,
            // mm²/mm or m²/m.
            _grid.Columns.Add("Area", "工程量明细");

            // 设置列的只读属性
            _grid.Columns["No"].ReadOnly = true;
            _grid.Columns["Name"].ReadOnly = true;
            _grid.Columns["Unit"].ReadOnly = true;
            _grid.Columns["Area"].ReadOnly = true;

            // 绑定双击和右键事件
            _grid.DoubleClick += Grid_DoubleClick;

            // 右键菜单
            var contextMenu = new ContextMenuStrip();
            // The menu is rebuilt on each opening, because its items and their labels depend on
            // how many rows are selected at that moment.
            contextMenu.Opening += (s, e) => PopulateDetailContextMenu(contextMenu);
            _grid.ContextMenuStrip = contextMenu;

            // 添加到窗体
            Controls.Add(_grid);
            // WinForms docks from the last added control inward, so panelButtons ends up topmost,
            // followed by the summary label, the summary grid, the divider and this detail label,
            // while _grid, added first, fills what remains.
            Controls.Add(lblDetail);
            Controls.Add(divider);
            Controls.Add(_gridSummary);
            Controls.Add(lblSummary);
            Controls.Add(panelButtons);
            
            // 设置表格美化
            BeautifyGrid(_gridSummary);
            BeautifyGrid(_grid);
            
            // 启用双缓冲减少闪烁
            EnableDoubleBuffering(_gridSummary);
            EnableDoubleBuffering(_grid);

            // Binds to whichever document is active when the panel is built; later document
            // changes arrive through OnDocChanged.
            _boundDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The Start tab is not subscribed to; SwitchDocument applies the same name check when
            // documents change.
            if (_boundDoc != null && !_boundDoc.Name.Equals("Start", StringComparison.OrdinalIgnoreCase))
            {
                _boundDoc.CommandEnded += OnCommandEnded;
            }

            // 订阅文档切换/新建事件，防止文档切换后停止监听
            try
            {
                // Both events go to the same handler. When a new document is created and then
                // activated, the second call unsubscribes and resubscribes that same document, so
                // it ends with a single subscription.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnDocChanged;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += OnDocChanged;
            }
            catch {}
        }

        private void OnDocChanged(object sender, DocumentCollectionEventArgs e)
        {
            // Any exception from switching is swallowed here so it does not escape into the
            // document manager's event.
            try
            {
                if (e != null && e.Document != null)
                {
                    SwitchDocument(e.Document);
                }
            }
            catch {}
        }
        /// <summary>
        /// Queues the NEWCONSTRUCT command; the leading dot and underscore ask for the built-in,
        /// untranslated command name, and the newline ends the input. The grids refresh in
        /// OnCommandEnded once that command finishes.
        /// </summary>
        private void BtnNewComponent_Click(object sender, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                .SendStringToExecute("._NEWCONSTRUCT\n", true, false, false);
            
            // 不再自动刷新，由命令完成事件触发
        }

        /// <summary>
        /// Erases the selected detail rows' Regions and Hatches together with hatches tied to the
        /// erased Regions, then rebuilds both grids. Each row tag is cast to ObjectId, and the
        /// entity type is read in a short open-close transaction before the document is locked for
        /// writing.
        /// </summary>
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (_grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先在明细表中选择要删除的构件。",
                                "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var dr = MessageBox.Show("确定要删除所选构件 / 填充？",
                                     "确认删除",
                                     MessageBoxButtons.YesNo,
                                     MessageBoxIcon.Warning);
            if (dr != DialogResult.Yes) return;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;

            // 收集选中的 Region / Hatch
            var regionIdsToErase = new List<ObjectId>();
            var hatchIdsToErase = new List<ObjectId>();

            foreach (DataGridViewRow row in _grid.SelectedRows)
            {
                var id = (ObjectId)row.Tag;
                // An open-close transaction here only reads the entity type; the write transaction
                // below reopens every id it erases.
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent is Region) regionIdsToErase.Add(id);
                    else if (ent is Hatch) hatchIdsToErase.Add(id);
                }
            }

            int regionErased = 0;
            int hatchErased = 0;

            // The click runs outside any command, so the document must be locked before a write
            // transaction may change it.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                    // 从Hatch侧先收集需要删除的关联实体
                    var hatchIdsToActuallyDelete = new HashSet<ObjectId>(hatchIdsToErase);
                    
                    // 首先处理已选中的关联项
                    foreach (var rid in regionIdsToErase)
                    {
                        var region = tr.GetObject(rid, OpenMode.ForRead) as Region;
                        if (region == null) continue;
                        // Hatches bound to a Region through RegionHatchBinder join the erase set
                        // even when their own rows were not selected. The set is a HashSet, so a
                        // hatch found both by binding and by extents below is erased once.
                        foreach (var hid2 in RegionHatchBinder.GetHatchesOfRegion(tr, region))
                            if (!hid2.IsNull && !hid2.IsErased) hatchIdsToActuallyDelete.Add(hid2);
                    }
                    
                    // 然后扫描模型空间中的所有图元，找到没有被选中但与删除边界相关联的Hatch
                    foreach (var entId in btr)
                    {
                        if (entId.IsErased) continue;
                        if (hatchIdsToActuallyDelete.Contains(entId)) continue;
                        
                        var hatch = tr.GetObject(entId, OpenMode.ForRead) as Hatch;
                        if (hatch == null) continue;
                        
                        // 检查这个Hatch是否与任何待删除的Region范围重合
                        var hatchExt = hatch.GeometricExtents;
                        foreach (var regionId2 in regionIdsToErase)
                        {
                            var region = tr.GetObject(regionId2, OpenMode.ForRead) as Region;
                            if (region == null) continue;
                            // A hatch counts as belonging to a Region when both boxes agree in X
                            // and Y within 0.0001 drawing units; Z is not compared.
                            if (ExtentsAlmostEqual(hatchExt, region.GeometricExtents, 0.0001))
                            {
                                hatchIdsToActuallyDelete.Add(entId);
                                break;
                            }
                        }
                    }

                    // 删除边界
                    foreach (var regionId in regionIdsToErase)
                    {
                        // Regions are erased before hatches, and both loops skip ids already
                        // erased so the counters only count real erasures.
                        var obj = tr.GetObject(regionId, OpenMode.ForWrite, false);
                        if (obj != null && !obj.IsErased)
                        {
                            obj.Erase(true);
                            regionErased++;
                        }
                    }

                    // 删除关联的Hatch（包括已选中和与选中区域关联但未选中的）
                    foreach (var hatchId in hatchIdsToActuallyDelete)
                    {
                        var obj = tr.GetObject(hatchId, OpenMode.ForWrite, false);
                        if (obj != null && obj is Hatch && !obj.IsErased)
                        {
                            obj.Erase(true);
                            hatchErased++;
                        }
                    }

                    tr.Commit();
                    // Regen follows the commit, so the erased entities also leave the screen.
                    doc.Editor.Regen();
                }
            }
            
            // Rebuilds both grids, so the deleted rows disappear and the summary totals are
            // recomputed from what is left in the drawing.
            RefreshData();
        }

        // 辅助方法：比较范围框是否几乎相同
        private static bool ExtentsAlmostEqual(Extents3d a, Extents3d b, double tol)
        {
            // Only the X and Y of the two corners are compared, each with a strict bound. With tol
            // 0.5, a min X of 10.0 against 10.4 differs by 0.4 and passes, while 10.0 against 10.5
            // fails.
            return Math.Abs(a.MinPoint.X - b.MinPoint.X) < tol &&
                   Math.Abs(a.MinPoint.Y - b.MinPoint.Y) < tol &&
                   Math.Abs(a.MaxPoint.X - b.MaxPoint.X) < tol &&
                   Math.Abs(a.MaxPoint.Y - b.MaxPoint.Y) < tol;
        }

        /// <summary>
        /// Runs when a command on the bound document ends. It refreshes only for the listed global
        /// command names, compared ignoring case; any other command leaves the grids as they are.
        /// </summary>
        private void OnCommandEnded(object sender, CommandEventArgs e)
        {
            // 添加空引用检查
            if (e == null || string.IsNullOrEmpty(e.GlobalCommandName))
                return;

            if (e.GlobalCommandName.Equals("NEWCONSTRUCT", StringComparison.OrdinalIgnoreCase)
             || e.GlobalCommandName.Equals("NEWHATCH", StringComparison.OrdinalIgnoreCase)
             || e.GlobalCommandName.Equals("EXTRACTAREA", StringComparison.OrdinalIgnoreCase)
             || e.GlobalCommandName.Equals("TL_HMJ", StringComparison.OrdinalIgnoreCase)
             || e.GlobalCommandName.Equals("NAMEREGION", StringComparison.OrdinalIgnoreCase)
             || e.GlobalCommandName.Equals("EXTRACTLINE", StringComparison.OrdinalIgnoreCase)
             || e.GlobalCommandName.Equals("DRAWLENGTHLINE", StringComparison.OrdinalIgnoreCase)
             || e.GlobalCommandName.Equals("TL_HCD", StringComparison.OrdinalIgnoreCase)
             || e.GlobalCommandName.Equals("PROCESSDRAWN", StringComparison.OrdinalIgnoreCase)
             || e.GlobalCommandName.Equals("PROCESSDRAWNAREA", StringComparison.OrdinalIgnoreCase))
            {
                // 这些命令完成后立即刷新数据
                RefreshData();
            }
            else if (e.GlobalCommandName.Equals("TL_BAND", StringComparison.OrdinalIgnoreCase))
            {
                // TL_BAND refreshes twice: once now and once 500 ms later. The continuation runs
                // on a pool thread, so the second refresh is marshalled back to the UI thread with
                // Invoke, and it is skipped once the panel is disposed.
                RefreshData();

                // 延时再刷新一次，确保图元名称字符串解析在数据库完全更新后读取
                Task.Delay(500).ContinueWith(_ =>
                {
                    try
                    {
                        // Invoke needs a window handle to post to, so a panel without one skips
                        // the delayed refresh instead of throwing.
                        if (!this.IsDisposed && this.IsHandleCreated)
                        {
                            this.Invoke(new Action(() => RefreshData()));
                        }
                    }
                    catch { }
                });
            }
        }
        
        /// <summary>
        /// Removes the document and document-manager subscriptions so those events no longer call
        /// into a disposed panel or keep it referenced.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // 取消事件订阅
                if (_boundDoc != null && !_boundDoc.IsDisposed)
                {
                    _boundDoc.CommandEnded -= OnCommandEnded;
                    _boundDoc = null;
                }

                // 取消文档系统级事件订阅
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnDocChanged;
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= OnDocChanged;
                }
                catch {}
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// 尝试从图元的 TL_HMJ XData 中读取名称（如果 RegionXDataHelper.GetName 返回空）
        /// </summary>
        private static string TryGetNameFromTlHmjXData(Entity ent)
        {
            ResultBuffer rb = null;
            try
            {
                rb = ent.GetXDataForApplication("TL_HMJ");
                if (rb == null) return null;
                // Only the first non-null 1000 string counts: a blank one gives null rather than
                // falling through to a later string, and " Wall " gives "Wall".
                foreach (var tv in rb)
                {
                    if (tv.TypeCode == 1000)
                    {
                        var name = tv.Value as string;
                        if (name != null)
                            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
                    }
                }
                return null;
            }
            finally
            {
                // The buffer from GetXDataForApplication is disposed on every path, including the
                // early returns inside the try.
                rb?.Dispose();
            }
        }

        #endregion

        #region ===== 数据刷新和交互 =====

        /// <summary>
        /// Rebuilds both grids from model space. A first transaction covers bands, named Regions,
        /// area polylines and line entities and fills the summary. A second transaction collects
        /// COUNT_INFO marks and appends them through AddToSummary, which merges only into count
        /// rows, so a count named like an area or length row gets a row of its own.
        /// </summary>
        internal void RefreshData()
        {
            // 清空现有数据
            _grid.Rows.Clear();
            // Both grids are emptied before reading, so old and new rows never mix; row numbers
            // restart from 1.
            _gridSummary.Rows.Clear();
            _countItems.Clear();

            // 用于汇总的字典
            var summaryDict = new Dictionary<string, (int count, double sumArea, string unit)>();

            // 获取当前单位
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The summary dictionary above uses the default, case-sensitive comparer, so "Wall"
            // and "wall" make two summary rows. Each value holds the entity count, the running
            // total and the unit of the last entity added under that name.
            var db = doc.Database;
            string lineXDataKey = "EXTRACTED_LENGTH";

            // A positive RegionCommands.UnitOverride takes priority over the drawing's INSUNITS.
            // Millimetres keep the raw values; for every other unit, areas are divided by
            // 1,000,000 and lengths by 1,000.
            int unitToUse = (RegionCommands.UnitOverride > 0) ? RegionCommands.UnitOverride : (int)db.Insunits;
            string detailAreaHeader = unitToUse == (int)UnitsValue.Millimeters ? "工程量明细(mm²/mm)" : "工程量明细(m²/m)";
            string summaryAreaHeader = unitToUse == (int)UnitsValue.Millimeters ? "工程量汇总(mm²/mm)" : "工程量汇总(m²/m)";

            // 更新列标题
            _grid.Columns["Area"].HeaderText = detailAreaHeader;
            _gridSummary.Columns["SumArea"].HeaderText = summaryAreaHeader;

            // 处理带状面积和面积边界
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Opened for read only; this scan changes nothing, and the commit below just ends
                // the transaction.
                var mSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId objId in mSpace)
                {
                    var ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;

                    // 1. 处理带状面积
                    if (ent is Region && BandDataExtractor.IsBandRegion(ent))
                    {
                        // When ExtractBandData returns null, the Region falls through to the
                        // named-Region branch below instead of being skipped.
                        var bandData = BandDataExtractor.ExtractBandData(ent, tr, db);
                        if (bandData != null)
                        {
                            double sumArea;
                            string unit;
                            string format;

                            if (unitToUse == (int)UnitsValue.Millimeters)
                            {
                                sumArea = bandData.Area;
                                unit = "mm²";
                                format = "F0";
                            }
                            else
                            {
                                // For example, 2,500,000 mm² becomes 2.50 with format F2, while
                                // the millimetre branch prints 2500000 with F0.
                                sumArea = bandData.Area / 1000000.0;
                                unit = "m²";
                                format = "F2";
                            }

                            // 添加到明细表
                            int detailRowIndex = _grid.Rows.Count + 1;
                            // The first cell is a 1-based running number taken from Rows.Count, so
                            // count rows appended later continue the same sequence.
                            int newIndex = _grid.Rows.Add(detailRowIndex, bandData.Name, unit, sumArea.ToString(format));
                            // The BandData object itself is the tag, so query and delete can ask
                            // BandDataExtractor for all ids related to the band.
                            _grid.Rows[newIndex].Tag = bandData; // 存储BandData对象

                            // 添加到汇总表
                            if (summaryDict.TryGetValue(bandData.Name, out var summaryData))
                            {
                                // Tuples in the dictionary are values, so the entry is replaced
                                // with count + 1, the total plus this quantity, and this entity's
                                // unit.
                                summaryDict[bandData.Name] = (summaryData.count + 1, summaryData.sumArea + sumArea, unit);
                            }
                            else
                            {
                                summaryDict[bandData.Name] = (1, sumArea, unit);
                            }
                            // continue keeps a band Region out of the Region branch below, so its
                            // area is not counted a second time.
                            continue;
                        }
                    }

                    // 2. 处理面积边界（Region / Hatch）
                    if (ent is Region || ent is Hatch)
                    {
                        // The name comes from RegionXDataHelper first and from TL_HMJ XData
                        // second; a Region or Hatch with neither is not a quantity entity and gets
                        // no row.
                        string name = RegionXDataHelper.GetName(ent);
                        if (string.IsNullOrEmpty(name))
                            name = TryGetNameFromTlHmjXData(ent);
                        if (string.IsNullOrEmpty(name))
                        {
                            // 非面积 Region，跳过
                            continue;
                        }

                        // The as-cast picks Region.Area; otherwise the entity is a Hatch in this
                        // branch, so the direct cast cannot fail.
                        double area = (ent as Region)?.Area ?? ((Hatch)ent).Area;
                        double sumArea;
                        string unit;
                        string format;

                        if (unitToUse == (int)UnitsValue.Millimeters)
                        {
                            sumArea = area;
                            unit = "mm²";
                            format = "F0";
                        }
                        else
                        {
                            sumArea = area / 1000000.0;
                            unit = "m²";
                            format = "F2";
                        }

                        int detailRowIndex2 = _grid.Rows.Count + 1;
                        int newIndex2 = _grid.Rows.Add(detailRowIndex2, name, unit, sumArea.ToString(format));
                        _grid.Rows[newIndex2].Tag = objId;

                        if (summaryDict.TryGetValue(name, out var summaryData2))
                        {
                            summaryDict[name] = (summaryData2.count + 1, summaryData2.sumArea + sumArea, unit);
                        }
                        else
                        {
                            summaryDict[name] = (1, sumArea, unit);
                        }
                    }
                    // 3. 处理线类图元
                    else if (ent is Curve && (
                        ent is Line || ent is Arc || ent is Polyline ||
                        ent is Circle || ent is Ellipse || ent is Spline))
                    {
                        // 带 TL_HMJ / AREA_DRAW 的多段线按面积处理
                        if (ent is Polyline)
                        {
                            // A polyline with TL_HMJ or AREA_DRAW XData is treated as an area
                            // outline; when both are present, TL_HMJ data is the one read.
                            var tlHmjXData = ent.GetXDataForApplication("TL_HMJ");
                            var areaDrawXData = ent.GetXDataForApplication("AREA_DRAW");
                            if (tlHmjXData != null || areaDrawXData != null)
                            {
                                var polyXData = tlHmjXData ?? areaDrawXData;
                                string xdataKey = tlHmjXData != null ? "TL_HMJ" : "AREA_DRAW";

                                // 已绑定边界的多段线由边界本身统计，跳过
                                bool hasBinding = false;
                                if (ent.ExtensionDictionary.IsValid && !ent.ExtensionDictionary.IsNull)
                                {
                                    var bindDict = tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                                    if (bindDict != null && (bindDict.Contains("TL_HMJ_BINDING") || bindDict.Contains("AREA_DRAW_BINDING")))
                                    {
                                        hasBinding = true;
                                    }
                                }
                                if (hasBinding)
                                    continue;

                                string polyName = null;
                                double storedArea = 0;

                                // Later entries overwrite earlier ones, so the last 1000 string
                                // becomes the name and the last 1040 real the stored area.
                                foreach (TypedValue tv in polyXData)
                                {
                                    if (tv.TypeCode == 1000 && tv.Value is string)
                                        polyName = (string)tv.Value;
                                    else if (tv.TypeCode == 1040 && tv.Value is double)
                                        storedArea = (double)tv.Value;
                                }

                                double polygonArea = 0;

                                // 1040 直接存储的就是面积（平方毫米），直接使用
                                if (storedArea > 0)
                                {
                                    polygonArea = storedArea;
                                }
                                // 否则尝试从binding中获取
                                else if (ent.ExtensionDictionary.IsValid && !ent.ExtensionDictionary.IsNull)
                                {
                                    try
                                    {
                                        var extDictObj = tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                                        string bindingKey = xdataKey == "AREA_DRAW" ? "AREA_DRAW_BINDING" : "TL_HMJ_BINDING";

                                        if (extDictObj != null && extDictObj.Contains(bindingKey))
                                        {
                                            var recordId = extDictObj.GetAt(bindingKey);
                                            var record = tr.GetObject(recordId, OpenMode.ForRead) as Xrecord;
                                            if (record != null && record.Data != null)
                                            {
                                                foreach (TypedValue tv in record.Data)
                                                {
                                                    if (tv.TypeCode == 1005 && tv.Value is string)
                                                    {
                                                        // 1005 entries hold handles as hexadecimal text, so
                                                        // a value of "2A" becomes handle 42 before it is
                                                        // resolved to an ObjectId.
                                                        var handle = new Handle(Convert.ToInt64((string)tv.Value, 16));
                                                        ObjectId regionId = db.GetObjectId(false, handle, 0);
                                                        if (regionId.IsValid)
                                                        {
                                                            var region = tr.GetObject(regionId, OpenMode.ForRead) as Region;
                                                            if (region != null)
                                                            {
                                                                polygonArea = region.Area;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                }

                                // 如果还没计算出面积，进行几何计算
                                if (polygonArea <= 0)
                                {
                                    var poly = ent as Polyline;
                                    // Only a closed polyline has its own geometric area used; an
                                    // open one with no stored area stays at zero and adds no row.
                                    if (poly != null && poly.Closed)
                                    {
                                        try
                                        {
                                            polygonArea = poly.Area;
                                        }
                                        catch { }
                                    }
                                }

                                if (string.IsNullOrWhiteSpace(polyName))
                                {
                                    // 使用图层名称作为后备方案
                                    try
                                    {
                                        // The layer name stands in for a missing XData name, and
                                        // the fixed text is used when the layer name is blank or
                                        // the lookup throws.
                                        var layerRecord = (LayerTableRecord)tr.GetObject(ent.LayerId, OpenMode.ForRead);
                                        polyName = (layerRecord != null && !string.IsNullOrWhiteSpace(layerRecord.Name))
                                            ? layerRecord.Name
                                            : "多段线面积";
                                    }
                                    catch { polyName = "多段线面积"; }
                                }

                                // 只有当有有效面积和名称时才添加记录
                                if (polygonArea > 0 && !string.IsNullOrWhiteSpace(polyName))
                                {
                                    double polySumArea;
                                    string polyUnit;
                                    string polyFormat;

                                    if (unitToUse == (int)UnitsValue.Millimeters)
                                    {
                                        polySumArea = polygonArea;
                                        polyUnit = "mm²";
                                        polyFormat = "F0";
                                    }
                                    else
                                    {
                                        // Same conversion as for Regions: an outline of 1,200,000
                                        // mm² shows as 1.20 m².
                                        polySumArea = polygonArea / 1000000.0;
                                        polyUnit = "m²";
                                        polyFormat = "F2";
                                    }

                                    int polyRowIndex = _grid.Rows.Count + 1;
                                    int polyNewIndex = _grid.Rows.Add(polyRowIndex, polyName, polyUnit, polySumArea.ToString(polyFormat));
                                    _grid.Rows[polyNewIndex].Tag = objId;

                                    if (summaryDict.TryGetValue(polyName, out var polySummaryData))
                                    {
                                        summaryDict[polyName] = (polySummaryData.count + 1, polySummaryData.sumArea + polySumArea, polyUnit);
                                    }
                                    else
                                    {
                                        summaryDict[polyName] = (1, polySumArea, polyUnit);
                                    }
                                }
                                // The outline ends here whether or not a row was added, so it
                                // never reaches the length branch below.
                                continue;
                            }
                        }

                        // 4. 处理线段持续长度标记
                        // 尝试读取XData获取长度信息
                        var lineXData = ent.GetXDataForApplication(lineXDataKey);

                        // 如果没有指定key，尝试其他可能的key
                        string actualXDataKeyForName = "EXTRACTED_LENGTH";
                        // Lookup order is EXTRACTED_LENGTH, then LENGTH_DRAW, then AREA_DRAW; a
                        // curve with none of them is skipped. A Polyline reaches this point only
                        // when it has neither TL_HMJ nor AREA_DRAW XData.
                        if (lineXData == null)
                        {
                            // 尝试LENGTH_DRAW（用于事后计算的长度）
                            lineXData = ent.GetXDataForApplication("LENGTH_DRAW");
                            if (lineXData != null)
                            {
                                actualXDataKeyForName = "LENGTH_DRAW";
                            }
                            else
                            {
                                // 尝试AREA_DRAW（用于面积边界多段线）
                                lineXData = ent.GetXDataForApplication("AREA_DRAW");
                                if (lineXData != null)
                                {
                                    actualXDataKeyForName = "AREA_DRAW";
                                }
                                else
                                {
                                    continue; // 不是支持的类型，跳过
                                }
                            }
                        }
                        System.Diagnostics.Debug.WriteLine($"找到线段 {ent.GetType().Name}，XData源: {actualXDataKeyForName}");

                        double lengthValue = 0;
                        string actualName = null;
                        // 解析长度和名称信息
                        foreach (TypedValue tv in lineXData)
                        {
                            System.Diagnostics.Debug.WriteLine($"  XData TypeCode: {tv.TypeCode}, Value: {tv.Value}");

                            // As with outlines, the last 1000 string is taken as the name and the
                            // last 1040 real as the value.
                            if (tv.TypeCode == 1000)
                                actualName = tv.Value as string;  // 名称
                            else if (tv.TypeCode == 1040)
                            {
                                object val = tv.Value;
                                if (val is double)
                                {
                                    lengthValue = (double)val;
                                }
                            }
                        }

                        System.Diagnostics.Debug.WriteLine($"  解析结果 - 名称: {actualName}, 值: {lengthValue}");

                        // 根据XData源确定是长度还是面积
                        double lengthOrArea;
                        string unit;
                        string format;
                        
                        // An AREA_DRAW value is treated as an area; a value from any other source
                        // is treated as a length.
                        if (actualXDataKeyForName == "AREA_DRAW" || actualXDataKeyForName == "DRAWAREA")
                        {
                            // AREA_DRAW是面积边界多段线
                            if (unitToUse == (int)UnitsValue.Millimeters)
                            {
                                lengthOrArea = lengthValue;
                                unit = "mm²";
                                format = "F0";
                            }
                            else
                            {
                                lengthOrArea = lengthValue / 1000000.0;
                                unit = "m²";
                                format = "F2";
                            }
                        }
                        else // LENGTH_DRAW 或其他线类图元
                        {
                            // 线类图元：存储的是长度值
                            if (unitToUse == (int)UnitsValue.Millimeters)
                            {
                                lengthOrArea = lengthValue;
                                unit = "mm";
                                format = "F0";
                            }
                            else
                            {
                                // Lengths divide by 1,000 and keep three decimals: a stored 1234
                                // shows as 1.234 m.
                                lengthOrArea = lengthValue / 1000.0;
                                unit = "m";
                                format = "F3";
                            }
                        }

                        int detailRowIndex = _grid.Rows.Count + 1;
                        // Without an XData name the CLR type name stands in, so unnamed curves
                        // group by kind, e.g. every unnamed Line under the name Line.
                        var name = !string.IsNullOrEmpty(actualName) ? actualName : ent.GetType().Name;
                        int newIndex = _grid.Rows.Add(detailRowIndex, name, unit, lengthOrArea.ToString(format));
                        _grid.Rows[newIndex].Tag = objId; // 存储ObjectId

                        // 添加到汇总表
                        if (summaryDict.TryGetValue(name, out var summaryData))
                        {
                            summaryDict[name] = (summaryData.count + 1, summaryData.sumArea + lengthOrArea, unit);
                        }
                        else
                        {
                            summaryDict[name] = (1, lengthOrArea, unit);
                        }
                    }
                }
                tr.Commit();
            }

            // 填充汇总表
            int summaryNo = 1;
            // Summary rows are sorted by name with the default culture-aware comparison; count
            // rows added further down are appended after them in the order their names were first
            // met.
            foreach (var kvp in summaryDict.OrderBy(k => k.Key))
            {
                // The format follows the unit: mm and mm² print whole numbers, m prints three
                // decimals and any other unit two.
                string format = kvp.Value.unit == "mm" || kvp.Value.unit == "mm²" ? "F0" :
                                kvp.Value.unit == "m" ? "F3" : "F2";
                int newIndex = _gridSummary.Rows.Add(summaryNo++, kvp.Key, kvp.Value.unit, kvp.Value.sumArea.ToString(format), kvp.Value.count);
                // The tag keeps the name for rename lookups, independent of the cell text.
                _gridSummary.Rows[newIndex].Tag = kvp.Key;
            }

            // 处理计数标记
            var countMarks = new Dictionary<string, (int count, string unit, List<ObjectId> markedObjects)>();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var mSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId objId in mSpace)
                {
                    var ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;

                    var xdata = ent.GetXDataForApplication("COUNT_INFO");
                    if (xdata == null) continue;

                    // The first 1000 string is the name and each later one overwrites the unit, so
                    // the last string wins: ["Door", "pcs"] gives name Door and unit pcs, and a
                    // mark with no second string gets an empty unit.
                    string name = null;
                    string unit = "";
                    foreach (TypedValue tv in xdata)
                        if (tv.TypeCode == 1000)
                            if (name == null) name = tv.Value as string;
                            else unit = tv.Value as string;

                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // 更新计数标记字典
                    if (countMarks.TryGetValue(name, out var countData))
                    {
                        // The list is shared by reference, so adding to it already updates the
                        // stored entry; the tuple is replaced only to raise the count.
                        countData.markedObjects.Add(objId);
                        countMarks[name] = (countData.count + 1, countData.unit, countData.markedObjects);
                    }
                    else
                    {
                        var newList = new List<ObjectId> { objId };
                        countMarks[name] = (1, unit, newList);
                    }
                }
                tr.Commit();
            }

            // 填充计数数据
            foreach (var kvp in countMarks)
            {
                var countItem = new CountItem
                {
                    Name = kvp.Key,
                    Count = kvp.Value.count,
                    Unit = kvp.Value.unit,
                    MarkedObjects = kvp.Value.markedObjects
                };
                // _countItems is cleared with the grids at the start of each refresh and rebuilt
                // here.
                _countItems.Add(countItem);

                // The quantity cell gets the int count itself rather than formatted text; that int
                // type is what AddToSummary checks before merging.
                int newIndex = _grid.Rows.Add(_grid.Rows.Count + 1, countItem.Name, countItem.Unit, countItem.Count);
                // The tag is the same list object held by the CountItem in _countItems, so both
                // see the same mark ids.
                _grid.Rows[newIndex].Tag = countItem.MarkedObjects;

                // 添加到汇总表
                AddToSummary(countItem.Name, countItem.Count, countItem.Unit);
            }

            // 刷新计算后更新详情表格显示
            RefreshDetailDisplay();
            
            // 触发数据刷新事件，通知插件项目数据已更新
            try
            {
                // Raised only after both grids are full, because GetProjectItems reads the summary
                // cells back rather than the dictionaries.
                var projectItems = GetProjectItems();
                // The event is static, so its handlers are called for the refresh of any panel
                // instance; an exception from a handler is only logged.
                DataRefreshed?.Invoke(projectItems);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("触发数据刷新事件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取项目数据（供插件使用）
        /// </summary>
        /// <returns>项目数据列表</returns>
        public List<ProjectItem> GetProjectItems()
        {
            // Builds one item per summary row from its cell text, so the items reflect exactly
            // what the summary grid shows, count rows included.
            var list = new List<ProjectItem>();
            try
            {
                System.Diagnostics.Debug.WriteLine($"汇总表总行数: {_gridSummary.Rows.Count}");
                    
                for (int i = 0; i < _gridSummary.Rows.Count; i++)
                {
                    var row = _gridSummary.Rows[i];
                    System.Diagnostics.Debug.WriteLine($"行 {i}: ");
                    System.Diagnostics.Debug.WriteLine($"  Name列值: '{row.Cells["Name"].Value}'");
                    System.Diagnostics.Debug.WriteLine($"  SumArea列值: '{row.Cells["SumArea"].Value}'");
                    System.Diagnostics.Debug.WriteLine($"  Unit列值: '{row.Cells["Unit"].Value}'");
                    
                    // 检查必要字段
                    if (row.Cells["Name"].Value == null)
                    {
                        System.Diagnostics.Debug.WriteLine($"  跳过行 {i}: Name为null");
                        continue;
                    }
                        
                    // Cells are read as text and parsed back: "12.50" gives 12.5 and a count cell
                    // holding 7 gives 7. Both formatting and TryParse use the current culture.
                    string nameText = row.Cells["Name"].Value?.ToString() ?? "";
                    string qtyText = row.Cells["SumArea"].Value?.ToString() ?? "0";
                    string unitText = row.Cells["Unit"].Value?.ToString() ?? "";
                    
                    double qty = 0;
                    bool parseSuccess = double.TryParse(qtyText, out qty);
                    
                    System.Diagnostics.Debug.WriteLine($"  解析结果: Name='{nameText}', QuantityText='{qtyText}', ParseSuccess={parseSuccess}, Quantity={qty}, Unit='{unitText}'");
                    
                    // A failed parse leaves qty at 0, so an unparsable quantity is treated like a
                    // zero one and the row is left out, as is a row with an empty name.
                    var item = new ProjectItem
                    {
                        Name = nameText,
                        Quantity = qty,
                        Unit = unitText
                    };
                    
                    // 验证项目数据有效性
                    if (!string.IsNullOrEmpty(item.Name) && item.Quantity > 0)
                    {
                        list.Add(item);
                        System.Diagnostics.Debug.WriteLine($"  添加项目: {item.Name}, {item.Quantity}, {item.Unit}");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"  跳过项目: Name为空({string.IsNullOrEmpty(item.Name)}) 或 Quantity<=0({item.Quantity <= 0})");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An exception ends the scan early, but the items collected before it are still
                // returned.
                System.Diagnostics.Debug.WriteLine($"获取项目数据失败: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"堆栈跟踪: {ex.StackTrace}");
            }
            
            System.Diagnostics.Debug.WriteLine($"RegionPanel最终获取到 {list.Count} 个项目数据");
            return list;
        }
        /// <summary>
        /// 选中指定面积边界时自动滚动/高亮
        /// </summary>
        /// <param name="ss">选中的图元集合</param>
        internal void HighlightBySelection(SelectionSet ss)
        {
            // Matches rows whose tag equals a selected id, so only single-entity rows can match;
            // band and count rows carry other tag types and stay unselected.
            if (ss == null || ss.Count == 0) return;

            // 先清空之前的选择
            foreach (DataGridViewRow r in _grid.Rows)
                r.Selected = false;

            // 选中新的行
            foreach (ObjectId id in ss.GetObjectIds())
                foreach (DataGridViewRow r in _grid.Rows)
                    if (Equals(r.Tag, id))
                    {
                        r.Selected = true;
                        // Scrolls to each matched row in turn, so the view ends on the row of the
                        // last matched id. A row hidden by the detail filter cannot be scrolled to.
                        if (r.Visible) _grid.FirstDisplayedScrollingRowIndex = r.Index;
                        break;
                    }
        }
        /// <summary>
        /// 明细表双击事件 - 反查对应图元
        /// </summary>
        private void Grid_DoubleClick(object sender, EventArgs e)
        {
            // The licence check runs before any row is read, so without the Query feature a
            // double-click only shows the warning.
            if (!LicenseChecker.Has("Query"))
            {
                MessageBox.Show("您的授权不包含反查功能，请联系公众号『fensalix』获取授权。",
                               "功能受限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_grid.SelectedRows.Count == 0)
                return;

            // 获取选中行的 Tag 值
            var selectedTag = _grid.SelectedRows[0].Tag;

            // 处理不同类型的 Tag 值
            if (selectedTag is BandDataExtractor.BandData bandData)
            {
                // 带状面积：获取地板梁并高亮
                var objectIds = BandDataExtractor.GetBandQueryIds(bandData);
                // Band ids are filtered for null and validity before highlighting; an empty result
                // leaves the drawing selection as it is.
                var validIds = objectIds.Where(id => !id.IsNull && id.IsValid).ToArray();
                
                if (validIds.Length > 0)
                {
                    HighlightEntities(validIds);
                }
                return;
            }
            
            if (selectedTag is ObjectId objId)
            {
                // 单个图元
                if (objId.IsNull || !objId.IsValid) return;
                HighlightEntities(new[] { objId });
                return;
            }
            
            if (selectedTag is List<ObjectId> ids)
            {
                // 多个图元（计数数据）
                var validIds = ids.Where(id => !id.IsNull && id.IsValid).ToList();
                if (validIds.Count == 0) return;
                
                HighlightEntities(validIds.ToArray());
            }
        }

        /// <summary>
        /// 明细表单元格双击事件 - 编辑名称
        /// </summary>
        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                // 只处理名称列的双击
                if (e.ColumnIndex != 1 || e.RowIndex < 0)
                    return;

                // The guard above lets through only the name column, index 1, and real rows; a
                // header click has RowIndex -1.
                var row = _grid.Rows[e.RowIndex];
                var tag = row.Tag;
                var currentName = row.Cells[1].Value?.ToString() ?? "";

                if (tag is BandDataExtractor.BandData bandData)
                {
                    // 带状面积名称编辑
                    string newName = ShowNameEditDialog("编辑带状面积名称", currentName);
                    // Equals ignores case, so a change of case alone, such as wall to Wall, counts
                    // as no change and nothing is written.
                    if (!string.IsNullOrEmpty(newName) && !newName.Equals(currentName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The band rename is queued as a command and runs after this handler
                            // returns; DelayedRefresh rebuilds the grids 300 ms later.
                            UpdateBandAreaName(bandData.RegionId, newName);
                            DelayedRefresh(); // 编辑后延迟刷新
                        }
                        catch (System.Exception ex)
                        {
                            MessageBox.Show("更新带状面积名称失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                else if (tag is List<ObjectId> ids && ids.Count > 0)
                {
                    // 计数数据名称编辑 - 支持批量编辑
                    string newName = ShowNameEditDialog("批量编辑计数标记名称", currentName);
                    if (!string.IsNullOrEmpty(newName) && !newName.Equals(currentName, StringComparison.OrdinalIgnoreCase))
                    {
                        // 批量更新所有相关的计数标记
                        BatchUpdateCountMarkNames(ids, newName);
                        DelayedRefresh(); // 编辑后延迟刷新
                    }
                }
                else if (tag is ObjectId objId && !objId.IsNull)
                {
                    // 单个图元名称编辑
                    string newName = ShowNameEditDialog("编辑名称", currentName);
                    if (!string.IsNullOrEmpty(newName) && !newName.Equals(currentName, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateEntityName(objId, newName);
                        DelayedRefresh(); // 编辑后延迟刷新
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("更新名称失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 汇总表单元格双击事件 - 批量编辑名称
        /// </summary>
        private void GridSummary_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                // 只处理名称列的双击
                if (e.ColumnIndex != 1 || e.RowIndex < 0)
                    return;

                var row = _gridSummary.Rows[e.RowIndex];
                // The tag, set when the row was added, is the old name used to find entities; the
                // cell text only seeds the dialog.
                string oldName = row.Tag as string;
                string currentName = row.Cells[1].Value?.ToString() ?? "";

                if (string.IsNullOrWhiteSpace(oldName))
                    return;

                // 获取这个名称对应的数量
                string countText = row.Cells[4].Value?.ToString() ?? "0";
                // The count cell feeds the dialog title, e.g. a row with Count 12 announces that
                // 12 entities will change.
                string titleText = "批量编辑名称 (将影响 " + countText + " 个图元)";

                string newName = ShowNameEditDialog(titleText, currentName);
                // The new name is compared with the tag, ignoring case, before a rename sweep over
                // all of model space.
                if (!string.IsNullOrEmpty(newName) && !newName.Equals(oldName, StringComparison.OrdinalIgnoreCase))
                {
                    // 批量更新所有匹配名称的图元
                    BatchUpdateEntityNames(oldName, newName);
                    DelayedRefresh(); // 编辑后延迟刷新
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("批量更新名称失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 显示名称编辑对话框
        /// </summary>
        private string ShowNameEditDialog(string title, string currentName)
        {
            // A fresh modal dialog is built on each call, and the using disposes it together with
            // its controls.
            using (var form = new Form())
            {
                form.Text = title;
                form.Size = new Size(300, 120);
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.TopMost = true;

                var label = new Label
                {
                    Text = "新名称:",
                    Location = new Point(10, 15),
                    Size = new Size(60, 20)
                };

                // The current name starts fully selected, so typing replaces it in one go.
                var textBox = new TextBox
                {
                    Text = currentName,
                    Location = new Point(75, 13),
                    Size = new Size(200, 20),
                    SelectionStart = 0,
                    SelectionLength = currentName.Length
                };

                var buttonOK = new Button
                {
                    Text = "确定",
                    Location = new Point(120, 45),
                    Size = new Size(75, 25),
                    DialogResult = DialogResult.OK
                };

                var buttonCancel = new Button
                {
                    Text = "取消",
                    Location = new Point(200, 45),
                    Size = new Size(75, 25),
                    DialogResult = DialogResult.Cancel
                };

                form.Controls.AddRange(new Control[] { label, textBox, buttonOK, buttonCancel });
                // Enter and Esc map to the two buttons through AcceptButton and CancelButton.
                form.AcceptButton = buttonOK;
                form.CancelButton = buttonCancel;

                textBox.Focus();
                textBox.SelectAll();

                // OK returns the trimmed text, which may be empty; Cancel or closing the dialog
                // returns null. Every caller treats both empty and null as no change.
                if (form.ShowDialog() == DialogResult.OK)
                {
                    return textBox.Text.Trim();
                }
                return null;
            }
        }



        private void PopulateDetailContextMenu(ContextMenuStrip menu)
        {
            // Items are cleared first, since this runs on every opening of the same menu object.
            menu.Items.Clear();
            // The selection count picks the menu: none gives only a refresh item, one gives the
            // single-row actions, several give batch versions whose labels show the count.
            int selectedCount = _grid.SelectedRows.Count;

            // 根据选中行数决定菜单选项
            if (selectedCount == 0)
            {
                // 没有选中行，只显示刷新
                menu.Items.Add("刷新数据", null, (s, e) => RefreshData());
                return;
            }
            else if (selectedCount == 1)
            {
                // 单选模式
                menu.Items.Add("编辑名称", null, (s, e) => EditSelectedRowName(_grid));
                menu.Items.Add("反查", null, (s, e) => QueryCurrentRow(_grid));
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("删除当前图元", null, (s, e) => DeleteFromDetailTable());
            }
            else
            {
                // 批量选中模式
                menu.Items.Add($"编辑名称 (批量 {selectedCount} 行)", null, (s, e) => EditSelectedRowName(_grid));
                // The batch query collects every selected row, while the single-row query reads
                // only the first selected row.
                menu.Items.Add($"反查 (批量 {selectedCount} 行)", null, (s, e) => BatchQueryMultipleSelectedRows());
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add($"删除 (批量 {selectedCount} 行)", null, (s, e) => DeleteFromDetailTable());
            }

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("刷新数据", null, (s, e) => RefreshData());
        }

        /// <summary>
        /// 编辑选中行的名称
        /// </summary>
        private void EditSelectedRowName(DataGridView grid)
        {
            if (grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要编辑的行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 批量编辑模式（仅在明细表中支持）
            if (grid == _grid && grid.SelectedRows.Count > 1)
            {
                // Several selected detail rows go to the batch editor; on the summary grid only
                // the first selected row is edited.
                BatchEditMultipleSelectedRows();
                return;
            }

            var row = grid.SelectedRows[0];
            string currentName = row.Cells[1].Value?.ToString() ?? "";

            if (grid == _grid)
            {
                // 明细表编辑
                var tag = row.Tag;
                if (tag is BandDataExtractor.BandData bandData)
                {
                    // 带状面积编辑
                    string newName = ShowNameEditDialog("编辑带状面积名称", currentName);
                    if (!string.IsNullOrEmpty(newName) && !newName.Equals(currentName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            UpdateBandAreaName(bandData.RegionId, newName);
                            DelayedRefresh(); // 编辑后延迟刷新
                        }
                        catch (System.Exception ex)
                        {
                            MessageBox.Show("更新带状面积名称失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                else if (tag is List<ObjectId> ids && ids.Count > 0)
                {
                    // 计数数据编辑
                    string newName = ShowNameEditDialog("批量编辑计数标记名称", currentName);
                    if (!string.IsNullOrEmpty(newName) && !newName.Equals(currentName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            BatchUpdateCountMarkNames(ids, newName);
                            DelayedRefresh(); // 编辑后延迟刷新
                        }
                        catch (System.Exception ex)
                        {
                            MessageBox.Show("批量更新计数标记名称失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                else if (tag is ObjectId objId && !objId.IsNull)
                {
                    // 单个图元编辑
                    string newName = ShowNameEditDialog("编辑名称", currentName);
                    if (!string.IsNullOrEmpty(newName) && !newName.Equals(currentName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            UpdateEntityName(objId, newName);
                            DelayedRefresh(); // 编辑后延迟刷新
                        }
                        catch (System.Exception ex)
                        {
                            MessageBox.Show("更新名称失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            else if (grid == _gridSummary)
            {
                // 汇总表编辑
                string oldName = row.Tag as string;
                if (string.IsNullOrWhiteSpace(oldName))
                    return;

                string countText = row.Cells[4].Value?.ToString() ?? "0";
                string titleText = "批量编辑名称 (将影响 " + countText + " 个图元)";

                string newName = ShowNameEditDialog(titleText, currentName);
                if (!string.IsNullOrEmpty(newName) && !newName.Equals(oldName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The rename covers every model-space entity whose XData holds the old
                        // name ignoring case, including entities whose detail rows are hidden.
                        BatchUpdateEntityNames(oldName, newName); 
                        DelayedRefresh(); // 编辑后延迟刷新
                    }
                    catch (System.Exception ex)
                    {
                        MessageBox.Show("批量更新名称失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// 反查按钮事件处理 - 反查汇总表
        /// </summary>
        private void BtnQuerySummary_Click(object sender, EventArgs e)
        {
            if (_gridSummary.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要反查的汇总行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            QueryCurrentRow(_gridSummary);
        }

        /// <summary>
        /// 反查按钮事件处理 - 反查明细表
        /// </summary>
        private void BtnQueryDetail_Click(object sender, EventArgs e)
        {
            if (_grid.SelectedRows.Count > 0)
            {
                QueryCurrentRow(_grid);
            }
            else if (_gridSummary.SelectedRows.Count > 0)
            {
                QueryCurrentRow(_gridSummary);
            }
            else
            {
                MessageBox.Show("请先选择要反查的行（明细表或汇总表）", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }


        /// <summary>
        /// 汇总表选中行改变事件
        /// </summary>
        private void GridSummary_SelectionChanged(object sender, EventArgs e)
        {
            // With the filter on, each new summary selection re-filters the detail rows; with
            // show-all on, selection changes leave them alone.
            if (!_showAllDetails && _gridSummary.SelectedRows.Count > 0)
            {
                // 如果当前不是显示全部模式，则更新明细表显示
                RefreshDetailDisplay();
            }
        }

        /// <summary>
        /// 设置明细表显示模式
        /// </summary>
        /// <param name="showAll">是否显示全部明细</param>
        public void SetDetailDisplayMode(bool showAll)
        {
            // Applies the new mode at once rather than waiting for the next selection change.
            _showAllDetails = showAll;
            RefreshDetailDisplay();
        }

        /// <summary>
        /// 刷新明细表显示
        /// </summary>
        private void RefreshDetailDisplay()
        {
            if (_showAllDetails)
            {
                // 显示全部明细
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    row.Visible = true;
                }
            }
            else
            {
                // 只显示选中的汇总行对应的明细
                if (_gridSummary.SelectedRows.Count > 0)
                {
                    // 从选中的汇总行获取名称作为筛选条件
                    _selectedSummaryName = _gridSummary.SelectedRows[0].Cells[1].Value?.ToString() ?? "";
                }

                // Matching ignores case, so a summary row named Wall also shows detail rows named
                // wall, even though the summary keeps those in separate rows.
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    string detailName = row.Cells[1].Value?.ToString() ?? "";
                    row.Visible = string.IsNullOrEmpty(_selectedSummaryName) ||
                                  detailName.Equals(_selectedSummaryName, StringComparison.OrdinalIgnoreCase);
                }
            }
        }





        /// <summary>
        /// 反查当前行对应的图元（支持 明细表 和 汇总表）
        /// </summary>
        private void QueryCurrentRow(DataGridView grid)
        {
            if (grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要反查的行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Selection is checked before the licence, so an empty selection shows the selection
            // prompt even when the Query feature is missing.
            if (!LicenseChecker.Has("Query"))
            {
                MessageBox.Show("您的授权不包含反查功能，请联系公众号『fensalix』获取授权。",
                               "功能受限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                if (grid == _grid)
                {
                    // 明细表：反查对应的图元
                    var tag = grid.SelectedRows[0].Tag;
                    // Only the first selected row is queried here; multi-row queries go through
                    // BatchQueryMultipleSelectedRows.
                    if (tag is BandDataExtractor.BandData bandData)
                    {
                        // 带状面积：获取地板梁并高亮
                        var objectIds = BandDataExtractor.GetBandQueryIds(bandData);
                        var validIds = objectIds.Where(id => !id.IsNull && id.IsValid).ToArray();
                        
                        if (validIds.Length > 0)
                        {
                            HighlightEntities(validIds);
                        }
                    }
                    else if (tag is ObjectId objId && !objId.IsNull)
                    {
                        HighlightEntities(new[] { objId });
                    }
                    else if (tag is List<ObjectId> ids && ids.Count > 0)
                    {
                        // 计数数据：高亮所有相关图元
                        var validIds = ids.Where(id => !id.IsNull && id.IsValid).ToArray();
                        if (validIds.Length > 0)
                        {
                            HighlightEntities(validIds);
                        }
                    }
                }
                else if (grid == _gridSummary)
                {
                    // 汇总表：反查对应名称的所有图元
                    var name = grid.SelectedRows[0].Cells[1].Value?.ToString(); // 名称列是第二列（索引1）
                    // The summary query goes by the displayed name and collects ids from the
                    // matching detail rows, so it reaches only entities that have a detail row.
                    if (!string.IsNullOrEmpty(name))
                    {
                        HighlightEntitiesByName(name);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("反查失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 通过 TL_UPDATE_BAND_NAME 命令更新带状面积名称
        /// </summary>
        private void UpdateBandAreaName(ObjectId regionId, string newName)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            
            // 将 regionId 和 newName 保存到全局变量中，然后执行命令
            BandNameUpdateHelper.RegionId = regionId;
            // The id and name reach the command through static fields on BandNameUpdateHelper, so
            // a second call before the command runs overwrites the first pair; the trailing space
            // in the command string acts as Enter.
            BandNameUpdateHelper.NewName = newName;
            
            // 通过 SendStringToExecute 调用 TL_UPDATE_BAND_NAME 命令
            doc.SendStringToExecute("TL_UPDATE_BAND_NAME ", true, false, false);
        }

        /// <summary>
        /// 带状面积名称的内部版本（由命令调用）
        /// </summary>
        private void UpdateBandAreaNameSync(ObjectId regionId, string newName)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            try
            {
                using (doc.LockDocument())
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // Opened for write straight away, since the XData is replaced inside this
                        // same transaction.
                        var region = tr.GetObject(regionId, OpenMode.ForWrite) as Entity;
                        if (region == null)
                        {
                            tr.Abort();
                            return;
                        }

                        // Only the TLM application's data is read; a Region without it is left
                        // untouched and the transaction aborted.
                        var xdata = region.GetXDataForApplication("TLM");
                        if (xdata == null)
                        {
                            tr.Abort();
                            return;
                        }

                        // 创建新的XData，将旧值替换为newName
                        var newValues = new List<TypedValue>();
                        bool replaced = false;
                        int stringCount = 0;

                        // Every entry is copied and only the second 1000 string is swapped: [A,
                        // Old, x] becomes [A, New, x]. The 1001 application-name entry passes
                        // through the else branch, so the new buffer still names TLM.
                        foreach (var tv in xdata)
                        {
                            if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                            {
                                stringCount++;
                                if (stringCount == 1)
                                {
                                    // 第1个字符串，不修改
                                    newValues.Add(tv);
                                }
                                else if (stringCount == 2)
                                {
                                    // 第2个字符串是名称，进行替换
                                    newValues.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, newName));
                                    replaced = true;
                                }
                                else
                                {
                                    // 其他字符串保持不变
                                    newValues.Add(tv);
                                }
                            }
                            else
                            {
                                newValues.Add(tv);
                            }
                        }

                        // Without a second string nothing is written and the transaction is
                        // aborted.
                        if (replaced)
                        {
                            region.XData = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(newValues.ToArray());
                            tr.Commit();
                            System.Diagnostics.Debug.WriteLine($"带状面积名称已同步更新为: {newName}");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"更新带状面积名称：未找到名称字段");
                            tr.Abort();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"同步更新带状面积名称失败: {ex.Message}");
                // The exception is rethrown after logging, so the caller decides how to report it.
                throw;
            }
        }

        /// <summary>
        /// 更新图元名称
        /// </summary>
        private void UpdateEntityName(ObjectId entityId, string newName)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                using (doc.LockDocument())
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var ent = tr.GetObject(entityId, OpenMode.ForWrite) as Entity;
                        if (ent == null)
                        {
                            tr.Abort();
                            return;
                        }

                        // 尝试不同的XData key
                        string[] xdataKeys = { "REGION_APP", "REGION_NAME", "EXTRACTED_LENGTH", "LENGTH_DRAW", "AREA_DRAW", "COUNT_INFO", "TLM", "TL_HMJ", "" };

                        ResultBuffer xdata = null;
                        // The first key found on the entity is the one rewritten, and data under
                        // later keys keeps the old name: an entity with both REGION_APP and TL_HMJ
                        // data has only REGION_APP changed.
                        foreach (string key in xdataKeys)
                        {
                            xdata = ent.GetXDataForApplication(key);
                            if (xdata != null)
                            {
                                break;
                            }
                        }

                        if (xdata == null)
                        {
                            tr.Abort();
                            return;
                        }

                        // 创建新的XData，将旧值替换为newName
                        var newValues = new ResultBuffer();
                        bool replaced = false;

                        // 检查是否是带状区域（BAND类型）
                        bool isBandArea = xdata.Cast<TypedValue>().Any(tv =>
                            tv.TypeCode == 1000 && tv.Value as string == "BAND");

                        // 检查是否是TL_HMJ格式
                        bool isTlHmj = xdata.Cast<TypedValue>().Any(tv =>
                            tv.TypeCode == 1001 && tv.Value as string == "TL_HMJ");

                        // Band data keeps its first string and renames the second; other formats
                        // rename the first 1000 string. Entries of other codes, the 1001 one
                        // included, are copied in place.
                        if (isBandArea)
                        {
                            // 第一个字符串是BAND，第二个字符串是名称 - 替换第二个字符串
                            int stringCount = 0;
                            foreach (var tv in xdata)
                            {
                                if (tv.TypeCode == 1000) // DxfCode.ExtendedDataAsciiString
                                {
                                    if (stringCount == 0)
                                    {
                                        newValues.Add(tv);
                                    }
                                    else if (stringCount == 1)
                                    {
                                        // 第2个字符串(Name) - 替换
                                        newValues.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, newName));
                                        replaced = true;
                                    }
                                    stringCount++;
                                }
                                else
                                {
                                    newValues.Add(tv);
                                }
                            }
                        }
                        else if (isTlHmj)
                        {
                            // TL_HMJ格式 - 替换第一个出现的字符串
                            foreach (var tv in xdata)
                            {
                                if (tv.TypeCode == 1000 && !replaced)
                                {
                                    newValues.Add(new TypedValue(1000, newName));
                                    replaced = true;
                                }
                                else
                                {
                                    newValues.Add(tv);
                                }
                            }
                        }
                        else
                        {
                            // 常规格式 - 替换第一个出现的字符串
                            foreach (var tv in xdata)
                            {
                                if (tv.TypeCode == 1000 && !replaced) // 替换第一个出现的字符串
                                {
                                    newValues.Add(new TypedValue(1000, newName));
                                    replaced = true;
                                }
                                else
                                {
                                    newValues.Add(tv);
                                }
                            }
                        }

                        // The buffer is written even when nothing was replaced; in that case it
                        // holds the same entries as before.
                        ent.XData = newValues;
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("更新实体名称失败: " + ex.Message);
                // Rethrown after logging, so callers see the failure and show their own message.
                throw;
            }
        }

        /// <summary>
        /// 延迟刷新数据，避免频繁刷新导致界面卡顿
        /// </summary>
        private void DelayedRefresh()
        {
            if (_refreshPending)
                return;
            
            _refreshPending = true;
            
            // 停止之前的定时器
            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
            }
            
            // 创建新的定时器，延迟300ms刷新
            _refreshTimer = new Timer();
            // This is a WinForms timer, so its tick runs on the UI thread and RefreshData can
            // touch the grids directly.
            _refreshTimer.Interval = 300;
            _refreshTimer.Tick += (s, e) =>
            {
                // The timer stops itself on its first tick so the refresh runs once, and the
                // pending flag is cleared before RefreshData, so a call made during the refresh
                // can schedule another.
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
                _refreshTimer = null;
                _refreshPending = false;
                
                try
                {
                    // An exception here is only logged; no dialog is shown.
                    RefreshData();
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("延迟刷新失败: " + ex.Message);
                }
            };
            
            _refreshTimer.Start();
        }

        /// <summary>
        /// 批量更新图元名称
        /// </summary>
        private void BatchUpdateEntityNames(string oldName, string newName)
        {
            // A blank old or new name ends the call before anything is opened.
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            int updateCount = 0;

            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                        var btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                        // 遍历模型空间中的所有实体
                        foreach (ObjectId objId in btr)
                        {
                            var ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;

                            // 尝试不同的XData key
                            string[] xdataKeys = { "REGION_APP", "REGION_NAME", "EXTRACTED_LENGTH", "LENGTH_DRAW", "AREA_DRAW", "COUNT_INFO", "TLM", "TL_HMJ" };

                            // Keys are tried in order, and after the first key whose data matches
                            // the entity is rewritten and the loop breaks, so each entity gets at
                            // most one rewrite.
                            foreach (string key in xdataKeys)
                            {
                                var xdata = ent.GetXDataForApplication(key);
                                if (xdata == null) continue;

                                // 检查是否匹配要替换的名称
                                bool match = false;
                                foreach (TypedValue tv in xdata)
                                {
                                    // A match is any 1000 string in that key's data equal to the
                                    // old name ignoring case, wherever it sits.
                                    if (tv.TypeCode == 1000 && tv.Value.ToString().Equals(oldName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        match = true;
                                        break;
                                    }
                                }

                                if (match)
                                {
                                    // The entity was opened for read; UpgradeOpen makes it
                                    // writable within the same transaction.
                                    ent.UpgradeOpen();

                                    // 创建新的XData，将旧值替换为newName
                                    var newValues = new ResultBuffer();
                                    bool replaced = false;

                                    // 检查是否是带状区域（BAND类型）
                                    bool isBandArea = xdata.Cast<TypedValue>().Any(tv =>
                                        tv.TypeCode == 1000 && tv.Value as string == "BAND");

                                    // 检查是否是TL_HMJ格式
                                    bool isTlHmj = xdata.Cast<TypedValue>().Any(tv =>
                                        tv.TypeCode == 1001 && tv.Value as string == "TL_HMJ");

                                    if (isBandArea)
                                    {
                                        // 第一个字符串是BAND，第二个字符串是名称 - 替换第二个字符串
                                        int stringCount = 0;
                                        foreach (var tv in xdata)
                                        {
                                            if (tv.TypeCode == 1000) // DxfCode.ExtendedDataAsciiString
                                            {
                                                if (stringCount == 0)
                                                {
                                                    newValues.Add(tv);
                                                }
                                                else if (stringCount == 1)
                                                {
                                                    // 第2个字符串(Name) - 替换
                                                    if (tv.Value.ToString().Equals(oldName, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        // Only the second string is renamed, and only when
                                                        // it equals the old name; a match found in the first
                                                        // string alone still rewrites the buffer, with
                                                        // nothing changed.
                                                        newValues.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, newName));
                                                        replaced = true;
                                                    }
                                                    else
                                                    {
                                                        newValues.Add(tv);
                                                    }
                                                }
                                                stringCount++;
                                            }
                                            else
                                            {
                                                newValues.Add(tv);
                                            }
                                        }
                                    }
                                    else if (isTlHmj)
                                    {
                                        // TL_HMJ格式 - 替换第一个匹配的字符串
                                        foreach (TypedValue tv in xdata)
                                        {
                                            // The first string equal to the old name is replaced
                                            // and earlier strings that differ are kept: [Unit,
                                            // Old] becomes [Unit, New].
                                            if (tv.TypeCode == 1000 && !replaced)
                                            {
                                                if (tv.Value.ToString().Equals(oldName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    newValues.Add(new TypedValue(1000, newName));
                                                    replaced = true;
                                                }
                                                else
                                                {
                                                    newValues.Add(tv);
                                                }
                                            }
                                            else
                                            {
                                                newValues.Add(tv);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // 常规格式
                                        foreach (TypedValue tv in xdata)
                                        {
                                            if (tv.TypeCode == 1000 && !replaced) // 替换第一个匹配的字符串
                                            {
                                                if (tv.Value.ToString().Equals(oldName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    newValues.Add(new TypedValue(1000, newName));
                                                    replaced = true;
                                                }
                                                else
                                                {
                                                    newValues.Add(tv);
                                                }
                                            }
                                            else
                                            {
                                                newValues.Add(tv);
                                            }
                                        }
                                    }

                                    ent.XData = newValues;
                                    updateCount++;
                                    break;
                                }
                            }
                        }

                        // One commit covers every entity, so a failure anywhere aborts all the
                        // renames together.
                        tr.Commit();
                        System.Diagnostics.Debug.WriteLine($"批量更新完成，共更新 {updateCount} 个图元");
                    }
                    catch (System.Exception ex)
                    {
                        tr.Abort();
                        // The failure is rethrown as a new exception carrying only the inner
                        // message.
                        throw new System.Exception("批量更新图元名称失败: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 批量更新计数标记名称
        /// </summary>
        private void BatchUpdateCountMarkNames(List<ObjectId> markIds, string newName)
        {
            if (markIds == null || markIds.Count == 0 || string.IsNullOrWhiteSpace(newName))
                return;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            int updateCount = 0;

            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        foreach (ObjectId markId in markIds)
                        {
                            // Null and erased ids are skipped; a list can hold marks erased since
                            // the last refresh.
                            if (markId.IsNull || markId.IsErased) continue;

                            var ent = tr.GetObject(markId, OpenMode.ForWrite) as Entity;
                            if (ent == null) continue;

                            var xdata = ent.GetXDataForApplication("COUNT_INFO");
                            if (xdata == null) continue;

                            // 创建新的XData，保持结构不变，只更新名称
                            var newValues = new ResultBuffer();
                            bool replaced = false;

                            // The new buffer keeps the 1001 entry, puts the new name in place of
                            // the first 1000 string and keeps later strings such as the unit;
                            // entries with any other type code are not copied. For example
                            // [COUNT_INFO, Door, pcs] becomes [COUNT_INFO, Window, pcs].
                            foreach (TypedValue tv in xdata)
                            {
                                if (tv.TypeCode == 1001)
                                {
                                    // COUNT_INFO应用名称字符串
                                    newValues.Add(tv);
                                }
                                else if (tv.TypeCode == 1000 && !replaced)
                                {
                                    // 替换第一个COUNT_INFO字符串（名称）
                                    newValues.Add(new TypedValue(1000, newName));
                                    replaced = true;
                                }
                                else if (tv.TypeCode == 1000)
                                {
                                    // 第二个COUNT_INFO字符串（单位）保持不变
                                    newValues.Add(tv);
                                }
                            }

                            // Assigning a COUNT_INFO buffer replaces only that application's XData
                            // on the entity; data of other applications stays.
                            ent.XData = newValues;
                            updateCount++;
                        }

                        tr.Commit();
                        System.Diagnostics.Debug.WriteLine($"批量更新计数标记完成，共更新 {updateCount} 个标记");
                    }
                    catch (System.Exception ex)
                    {
                        tr.Abort();
                        throw new System.Exception("批量更新计数标记名称失败: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 批量编辑多行名称
        /// </summary>
        private void BatchEditMultipleSelectedRows()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("=== 开始批量编辑 ===");
                
                if (_grid.SelectedRows.Count == 0)
                {
                    MessageBox.Show("请先选择要编辑的行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 收集所有选中行，防止用户在对话框打开时修改选择
                var selectedRowsList = new List<DataGridViewRow>();
                // The selection is copied before the dialog opens, so the rows renamed are the
                // ones selected when the edit began.
                foreach (DataGridViewRow row in _grid.SelectedRows)
                {
                    selectedRowsList.Add(row);
                }
                
                System.Diagnostics.Debug.WriteLine($"选中了 {selectedRowsList.Count} 行");

                // The dialog starts empty rather than with any one row's name.
                string newName = ShowNameEditDialog($"批量编辑名称 ({selectedRowsList.Count} 行)", "");
                // A blank entry or a cancel ends the edit with nothing changed.
                if (string.IsNullOrWhiteSpace(newName))
                {
                    System.Diagnostics.Debug.WriteLine("用户取消或输入为空");
                    return;
                }

                System.Diagnostics.Debug.WriteLine($"新名称: {newName}");

                int successCount = 0;
                int totalCount = selectedRowsList.Count;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // 第一步：收集所有带状面积（需要在同一个事务中处理）
                var bandDataList = new List<BandDataExtractor.BandData>();
                // Rows are grouped by tag kind; a row with any other tag counts toward the total
                // but can never count as a success.
                var countIdLists = new List<List<ObjectId>>();
                var singleIds = new List<ObjectId>();

                foreach (var row in selectedRowsList)
                {
                    var tag = row.Tag;
                    System.Diagnostics.Debug.WriteLine($"收集行 Tag 类型: {tag?.GetType().Name ?? "null"}");

                    if (tag is BandDataExtractor.BandData bandData)
                    {
                        bandDataList.Add(bandData);
                        System.Diagnostics.Debug.WriteLine($"收集带状面积: {bandData.Name}");
                    }
                    else if (tag is List<ObjectId> ids && ids.Count > 0)
                    {
                        countIdLists.Add(ids);
                        System.Diagnostics.Debug.WriteLine($"收集计数数据: {ids.Count} 个对象");
                    }
                    else if (tag is ObjectId objId && !objId.IsNull)
                    {
                        singleIds.Add(objId);
                        System.Diagnostics.Debug.WriteLine($"收集单个图元: {objId}");
                    }
                }

                // 第二步：批量处理所有带状面积（在一个事务中）
                if (bandDataList.Count > 0)
                {
                    try
                    {
                        // All band Regions are rewritten directly in one locked transaction, not
                        // through the queued command used for a single band row.
                        using (doc.LockDocument())
                        {
                            using (var tr = doc.Database.TransactionManager.StartTransaction())
                            {
                                System.Diagnostics.Debug.WriteLine($"开始批量更新 {bandDataList.Count} 个带状面积");
                                
                                foreach (var bandData in bandDataList)
                                {
                                    // Each band has its own try, so a failing band is logged and
                                    // the others still reach the commit.
                                    try
                                    {
                                        var region = tr.GetObject(bandData.RegionId, OpenMode.ForWrite) as Entity;
                                        if (region == null) continue;

                                        var xdata = region.GetXDataForApplication("TLM");
                                        if (xdata == null) continue;

                                        var newValues = new List<TypedValue>();
                                        bool replaced = false;
                                        int stringCount = 0;

                                        foreach (var tv in xdata)
                                        {
                                            if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                                            {
                                                stringCount++;
                                                if (stringCount == 1)
                                                {
                                                    newValues.Add(tv);
                                                }
                                                else if (stringCount == 2)
                                                {
                                                    newValues.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, newName));
                                                    replaced = true;
                                                }
                                                else
                                                {
                                                    newValues.Add(tv);
                                                }
                                            }
                                            else
                                            {
                                                newValues.Add(tv);
                                            }
                                        }

                                        if (replaced)
                                        {
                                            region.XData = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(newValues.ToArray());
                                            // successCount counts rows: one per band actually
                                            // rewritten, one per count row and one per single row
                                            // whose call did not throw.
                                            successCount++;
                                            System.Diagnostics.Debug.WriteLine($"带状面积 {bandData.Name} 更新成功 -> {newName}");
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        System.Diagnostics.Debug.WriteLine($"更新带状面积 {bandData.Name} 失败: {ex.Message}");
                                    }
                                }
                                
                                tr.Commit();
                                System.Diagnostics.Debug.WriteLine("带状面积批量更新事务提交成功");
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"带状面积批量更新失败: {ex.Message}");
                    }
                }

                // 第三步：处理计数数据
                foreach (var ids in countIdLists)
                {
                    try
                    {
                        this.BatchUpdateCountMarkNames(ids, newName);
                        successCount++;
                        System.Diagnostics.Debug.WriteLine($"计数数据更新成功");
                    }
                    catch (System.Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"更新计数标记名称失败: {ex.Message}");
                    }
                }

                // 第四步：处理单个图元
                foreach (var objId in singleIds)
                {
                    try
                    {
                        UpdateEntityName(objId, newName);
                        successCount++;
                        System.Diagnostics.Debug.WriteLine($"单个图元更新成功");
                    }
                    catch (System.Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"更新图元名称失败: {ex.Message}");
                    }
                }

                // 强制刷新数据
                DelayedRefresh();

                System.Diagnostics.Debug.WriteLine($"=== 批量编辑完成 === 成功: {successCount}/{totalCount}");

                // The success message appears only when every row counted as a success; otherwise
                // the partial message shows the ratio, e.g. 3/5.
                if (successCount == totalCount)
                {
                    MessageBox.Show(
                        $"批量更新完成！成功更新 {successCount} 行名称为: {newName}",
                        "成功",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(
                        $"批量更新完成！成功更新 {successCount}/{totalCount} 行名称为: {newName}",
                        "部分成功",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("批量编辑名称失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 批量反查多行图元
        /// </summary>
        private void BatchQueryMultipleSelectedRows()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("=== 开始批量反查 ===");

                // Here the licence is checked before the selection.
                if (!LicenseChecker.Has("Query"))
                {
                    MessageBox.Show("您的授权不包含反查功能，请联系公众号『fensalix』获取授权。",
                                   "功能受限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (_grid.SelectedRows.Count == 0)
                {
                    MessageBox.Show("请先选择要反查的行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                System.Diagnostics.Debug.WriteLine($"选中了 {_grid.SelectedRows.Count} 行进行反查");

                var allObjectIds = new List<ObjectId>();
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                // 收集所有选中行的对象ID
                foreach (DataGridViewRow row in _grid.SelectedRows)
                {
                    var tag = row.Tag;
                    string tagType = tag?.GetType().Name ?? "null";
                    System.Diagnostics.Debug.WriteLine($"反查处理 Tag 类型: {tagType}");
                    
                    if (tag is BandDataExtractor.BandData bandData)
                    {
                        // 带状面积
                        System.Diagnostics.Debug.WriteLine($"反查带状面积: {bandData.Name}");
                        var objectIds = BandDataExtractor.GetBandQueryIds(bandData);
                        var validIds = objectIds.Where(id => !id.IsNull && id.IsValid).ToList();
                        allObjectIds.AddRange(validIds);
                        System.Diagnostics.Debug.WriteLine($"添加了 {validIds.Count} 个带状面积相关对象");
                    }
                    else if (tag is List<ObjectId> ids)
                    {
                        // 计数数据
                        System.Diagnostics.Debug.WriteLine($"反查计数数据: {ids.Count} 个对象");
                        // Count ids are filtered by IsErased here, while single and band ids use
                        // IsValid in the other branches.
                        var validIds = ids.Where(id => !id.IsNull && !id.IsErased).ToList();
                        allObjectIds.AddRange(validIds);
                        System.Diagnostics.Debug.WriteLine($"添加了 {validIds.Count} 个计数对象");
                    }
                    else if (tag is ObjectId objId && !objId.IsNull && !objId.IsErased)
                    {
                        // 单个图元
                        System.Diagnostics.Debug.WriteLine($"反查单个图元: {objId}");
                        allObjectIds.Add(objId);
                        System.Diagnostics.Debug.WriteLine($"添加了 1 个单个图元");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"未知的反查 Tag 类型: {tagType}");
                    }
                }

                System.Diagnostics.Debug.WriteLine($"总共收集到 {allObjectIds.Count} 个对象ID");

                if (allObjectIds.Count == 0)
                {
                    MessageBox.Show("没有找到可反查的图元", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 高亮并选择所有对象
                if (doc != null)
                {
                    // The ids go straight to SetImpliedSelection rather than through
                    // HighlightEntities, so no Highlight calls are made and
                    // RegionCommands.InternalSelChanging is not touched; ids reached through
                    // several rows are passed as they are.
                    System.Diagnostics.Debug.WriteLine($"开始执行反查，选中 {allObjectIds.Count} 个对象");
                    
                    // 设置选择集并高亮
                    doc.Editor.SetImpliedSelection(allObjectIds.ToArray());
                    
                    System.Diagnostics.Debug.WriteLine("=== 批量反查完成 ===");
                    
                    // 添加完成提示
                    MessageBox.Show($"已反查选中 {allObjectIds.Count} 个图元", "反查成功", 
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("文档为 null，无法执行反查");
                    MessageBox.Show("无法获取当前文档", "反查失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("批量反查失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 获取带状面积相关的所有对象ID（包括区域和匹配的图案）
        /// </summary>
        private List<ObjectId> GetBandRelatedObjectIds(ObjectId regionId)
        {
            var result = new List<ObjectId>();
            
            // A null id gives an empty list; otherwise the Region id is first, and bound hatches
            // follow only when the id opens as a Region.
            if (regionId.IsNull) return result;
            
            // 添加区域ID
            result.Add(regionId);
            
            // 尝试查找关联的Hatch（可选）
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        var region = tr.GetObject(regionId, OpenMode.ForRead) as Region;
                        if (region != null)
                        {
                            // 使用RegionHatchBinder查找相关的Hatch
                            var relatedHatches = RegionHatchBinder.GetHatchesOfRegion(tr, region);
                            // Bound hatches come from RegionHatchBinder, minus null and erased
                            // ids.
                            result.AddRange(relatedHatches.Where(id => !id.IsNull && !id.IsErased));
                        }
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure while looking for hatches still returns the Region id alone.
                System.Diagnostics.Debug.WriteLine($"获取带状面积关联对象失败: {ex.Message}");
            }
            
            return result;
        }

        /// <summary>
        /// 汇总表双击事件 - 反查对应的所有图元
        /// </summary>
        private void GridSummary_DoubleClick(object sender, EventArgs e)
        {
            // The licence check comes before the selection check, so without the Query feature a
            // double-click only shows the warning.
            if (!LicenseChecker.Has("Query"))
            {
                MessageBox.Show("您的授权不包含反查功能，请联系公众号『fensalix』获取授权。",
                               "功能受限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_gridSummary.SelectedRows.Count == 0)
                return;

            // The index is kept to reselect this exact row after the highlight at the end of the
            // method.
            int rowIndex = _gridSummary.SelectedRows[0].Index;
            var name = _gridSummary.Rows[rowIndex].Cells[1].Value?.ToString(); // 名称列是第二列（索引1）

            if (string.IsNullOrEmpty(name))
                return;

            // 首先在明细表中查找所有对应此名称的行
            var allIds = new List<ObjectId>();

            // 高亮明细表中对应的行（用户可见反馈）
            foreach (DataGridViewRow detailRow in _grid.Rows)
            {
                var detailName = detailRow.Cells[1].Value?.ToString(); // 名称列
                // object.Equals compares ordinally, so here a detail row named wall does not match
                // a summary row named Wall, unlike the display filter, which ignores case.
                bool isMatch = object.Equals(detailName, name);
                // Every detail row's selection is assigned, so rows of this name end up selected
                // and all others cleared.
                detailRow.Selected = isMatch;

                if (!isMatch) continue;

                // 获取匹配行的图元ID
                var tag = detailRow.Tag;
                
                // 处理不同类型的 Tag 值
                if (tag is BandDataExtractor.BandData bandData)
                {
                    // 带状面积：获取地板梁
                    var objectIds = BandDataExtractor.GetBandQueryIds(bandData);
                    allIds.AddRange(objectIds.Where(id => !id.IsNull && id.IsValid));
                }
                else if (tag is ObjectId objectId)
                {
                    // 单个图元
                    if (!objectId.IsNull && objectId.IsValid)
                    {
                        allIds.Add(objectId);
                    }
                }
                else if (tag is List<ObjectId> tagIds)
                {
                    // 多个图元（计数数据）
                    allIds.AddRange(tagIds.Where(id => !id.IsNull && id.IsValid));
                }
            }

            // Distinct drops ids reached through more than one row before they are highlighted.
            var uniqueIds = allIds.Where(id => !id.IsNull && id.IsValid).Distinct().ToArray();
            if (uniqueIds.Length == 0) return;

            // 执行实际的反查操作
            HighlightEntities(uniqueIds);

            // 在汇总表中选中被双击的行（根据行索引选中正确的单行）
            _gridSummary.ClearSelection();
            _gridSummary.Rows[rowIndex].Selected = true;
            // Setting CurrentCell also scrolls the grid to the row and makes it the current row
            // for the keyboard.
            _gridSummary.CurrentCell = _gridSummary.Rows[rowIndex].Cells[0]; // 设置当前单元格为该行的第一列

            // 如果当前不是显示全部模式，自动切换到显示选中汇总行的模式
            if (!_showAllDetails)
            {
                RefreshDetailDisplay();
            }
        }


        /// <summary>
        /// 按名称查找并高亮图元（主要用于汇总表反查）
        /// </summary>
        private void HighlightEntitiesByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return;

            // 从明细表中查找所有匹配名称的行，收集对应的图元
            var allIds = new List<ObjectId>();
            // Unlike the summary double-click, this leaves the detail grid's selection untouched
            // and only collects ids from matching rows.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                bool isMatched = object.Equals(row.Cells[1].Value?.ToString(), name); // 名称列

                if (isMatched)
                {
                    var tag = row.Tag;
                    
                    // 处理不同类型的 Tag 值
                    if (tag is BandDataExtractor.BandData bandData)
                    {
                        // 带状面积：获取地板梁
                        var objectIds = BandDataExtractor.GetBandQueryIds(bandData);
                        allIds.AddRange(objectIds.Where(id => !id.IsNull && id.IsValid));
                    }
                    else if (tag is ObjectId objectId)
                    {
                        // 单个图元
                        if (!objectId.IsNull && objectId.IsValid)
                        {
                            allIds.Add(objectId);
                        }
                    }
                    else if (tag is List<ObjectId> ids)
                    {
                        // 多个图元（计数数据）
                        allIds.AddRange(ids.Where(id => !id.IsNull && id.IsValid));
                    }
                }
            }

            if (allIds.Count > 0)
            {
                HighlightEntities(allIds.ToArray());
            }
        }

        /// <summary>
        /// 高亮实体的工具方法（设置隐含选择并调用Highlight方法）
        /// </summary>
        private void HighlightEntities(ObjectId[] ids)
        {
            if (RegionCommands.InternalSelChanging) return;   // 📌 关键
            if (ids == null || ids.Length == 0) return;
            
            // The active document is used here, which need not be _boundDoc.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            
            // The flag is set before the selection work and cleared at the end; while it is set,
            // calls to this method return at once.
            RegionCommands.InternalSelChanging = true;
            
            // 过滤掉无效ID
            ids = ids.Where(id => !id.IsNull && id.IsValid).ToArray();
            
            // 设置隐含选择
            // If this throws (an erased id, say), the flag is cleared first, or every later call
            // would return at the check above.
            try { ed.SetImpliedSelection(ids); }
            catch { RegionCommands.InternalSelChanging = false; throw; }
            
            // 使用Highlight方法
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                // Each Highlight has its own try, so an id that fails to open does not stop the
                // rest.
                foreach (var id in ids)
                {
                    try
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        ent?.Highlight();
                    }
                    catch { }
                }
                tr.Commit();
            }
            
            // 刷新屏幕显示
            // Started on the main thread, so the delay comes back to it before the Editor is used.
            if (ids.Length != 0) // 只有在有对象时才刷新
                new Func<Task>(async () =>
                {
                    // UpdateScreen runs at least 50 ms after this method has returned, by which
                    // time the flag below has been cleared.
                    await Task.Delay(50);
                    try
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?.UpdateScreen();
                    }
                    catch { }
                })();
            
            RegionCommands.InternalSelChanging = false;
        }

        private void EnableDoubleBuffering(DataGridView g)
        {
            // 通过反射把 DoubleBuffered 设成 true
            var p = typeof(DataGridView).GetProperty("DoubleBuffered",
                         System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // DataGridView does not expose DoubleBuffered publicly, so it is found through
            // reflection; if the property is not found, p is null and nothing happens.
            p?.SetValue(g, true, null);
        }
        #endregion

        #region ===== 导出 =====

        private void BtnExport_Click(object sender, EventArgs e)
        {
            ExportDetailData();
        }

        /// <summary>
        /// 导出汇总表到 CSV
        /// </summary>
        public void ExportSummaryData()
        {
            if (_gridSummary.Rows.Count == 0)
            {
                MessageBox.Show("无可导出的汇总数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new SaveFileDialog
            {
                Filter = "CSV 文件 (*.csv)|*.csv",
                FileName = "工程量汇总表.csv",
                Title = "导出工程量汇总表到 CSV"
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;

                try
                {
                    // Encoding.UTF8 writes a byte-order mark before the first line, and the file
                    // is overwritten rather than appended to.
                    using (var writer = new StreamWriter(dialog.FileName, false, Encoding.UTF8))
                    {
                        // AI组价开启且存在组价列时一并导出
                        bool withQuoteColumns = AIEnabled && _gridSummary.Columns.Count >= 8;
                        // The eight-column layout is used only when AI quoting is on and the grid
                        // has at least eight columns; otherwise the first five columns are
                        // written.
                        if (withQuoteColumns)
                        {
                            writer.WriteLine("序号,名称,单位,工程量汇总,图元数量,清单编码与名称,综合单价(元/㎡),合价(元)");
                            foreach (DataGridViewRow row in _gridSummary.Rows)
                            {
                                // Cells are taken by index 0 to 7, so the grid's column order must
                                // match the header line.
                                writer.WriteLine(string.Join(",", Enumerable.Range(0, 8).Select(i => CsvField(row.Cells[i].Value))));
                            }
                        }
                        else
                        {
                            writer.WriteLine("序号,名称,单位,工程量汇总,图元数量");
                            foreach (DataGridViewRow row in _gridSummary.Rows)
                            {
                                writer.WriteLine(string.Join(",", Enumerable.Range(0, 5).Select(i => CsvField(row.Cells[i].Value))));
                            }
                        }
                    }
                    MessageBox.Show("汇总数据导出完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("导出汇总数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// A CSV field: quoted, with its quotes doubled, when it holds a comma, a quote or a line
        /// break; otherwise as it is.
        /// </summary>
        private static string CsvField(object value)
        {
            string text = value?.ToString() ?? "";
            // For example a,b becomes "a,b", say "hi" becomes "say ""hi""", and a null value
            // becomes an empty field.
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// 导出明细表到 CSV
        /// </summary>
        public void ExportDetailData()
        {
            if (_grid.Rows.Count == 0)
            {
                MessageBox.Show("无可导出的明细数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new SaveFileDialog
            {
                Filter = "CSV 文件 (*.csv)|*.csv",
                FileName = "工程量明细表.csv",
                Title = "导出工程量明细表到 CSV"
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;

                try
                {
                    using (var writer = new StreamWriter(dialog.FileName, false, Encoding.UTF8))
                    {
                        writer.WriteLine("序号,名称,单位,工程量明细");
                        foreach (DataGridViewRow row in _grid.Rows)
                        {
                            // Hidden rows are written too, since the loop walks all of Rows, not
                            // only the visible ones.
                            writer.WriteLine(string.Join(",", Enumerable.Range(0, 4).Select(i => CsvField(row.Cells[i].Value))));
                        }
                    }
                    MessageBox.Show("明细数据导出完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("导出明细数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// 导出汇总表和明细表到同一个 CSV
        /// </summary>
        public void ExportAllData()
        {
            // Proceeds when either grid has rows, writing only the header of the other table.
            if (_gridSummary.Rows.Count == 0 && _grid.Rows.Count == 0)
            {
                MessageBox.Show("无可导出的数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new SaveFileDialog
            {
                Filter = "CSV 文件 (*.csv)|*.csv",
                FileName = "工程量完整报表.csv",
                Title = "导出工程量完整报表到 CSV"
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;

                try
                {
                    using (var writer = new StreamWriter(dialog.FileName, false, Encoding.UTF8))
                    {
                        writer.WriteLine("=== 工程量汇总表 ===");
                        bool withQuoteColumns = AIEnabled && _gridSummary.Columns.Count >= 8;
                        if (withQuoteColumns)
                        {
                            writer.WriteLine("序号,名称,单位,工程量汇总,图元数量,清单编码与名称,综合单价(元/㎡),合价(元)");
                            foreach (DataGridViewRow row in _gridSummary.Rows)
                            {
                                writer.WriteLine(string.Join(",", Enumerable.Range(0, 8).Select(i => CsvField(row.Cells[i].Value))));
                            }
                        }
                        else
                        {
                            writer.WriteLine("序号,名称,单位,工程量汇总,图元数量");
                            foreach (DataGridViewRow row in _gridSummary.Rows)
                            {
                                writer.WriteLine(string.Join(",", Enumerable.Range(0, 5).Select(i => CsvField(row.Cells[i].Value))));
                            }
                        }

                        // A blank line and a section title separate the two tables inside the
                        // single file.
                        writer.WriteLine();
                        writer.WriteLine("=== 工程量明细表 ===");
                        writer.WriteLine("序号,名称,单位,工程量明细");
                        foreach (DataGridViewRow row in _grid.Rows)
                        {
                            writer.WriteLine(string.Join(",", Enumerable.Range(0, 4).Select(i => CsvField(row.Cells[i].Value))));
                        }
                    }
                    MessageBox.Show("完整报表导出完成！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("导出完整报表失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        #endregion

        private void BeautifyGrid(DataGridView g)
        {
            g.BorderStyle = BorderStyle.None;
            g.GridColor = Color.Gainsboro;
            // Custom header colours only take effect once visual styles are turned off for
            // headers.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
            g.ColumnHeadersDefaultCellStyle.Font = new Font(_uiFont, FontStyle.Bold);
            g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            g.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(51, 153, 255);
            g.DefaultCellStyle.SelectionForeColor = Color.White;
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 250, 250);
            // The template height applies to rows added after this call.
            g.RowTemplate.Height = 24;
        }

        /// <summary>
        /// Names the control and wires Load to RegionPanel_Load, whose body is empty.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "RegionPanel";
            this.Load += new EventHandler(this.RegionPanel_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// 切换监听的文档
        /// </summary>
        internal void SwitchDocument(Document newDoc)
        {
            // The old document is unsubscribed only when it is still alive and not Start; removing
            // a handler that was never added does nothing.
            if (_boundDoc != null && !_boundDoc.IsDisposed && !_boundDoc.Name.Equals("Start", StringComparison.OrdinalIgnoreCase))
            {
                _boundDoc.CommandEnded -= OnCommandEnded;
            }

            _boundDoc = newDoc;

            // A disposed or Start document is stored but not subscribed, so commands in it do not
            // refresh the panel.
            if (_boundDoc != null && !_boundDoc.IsDisposed && !_boundDoc.Name.Equals("Start", StringComparison.OrdinalIgnoreCase))
            {
                _boundDoc.CommandEnded += OnCommandEnded;
            }
        }

        private void RegionPanel_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Posts the project name, the quantity under the key price, the unit, the features and
        /// fixed text for province, area and location as JSON, and returns the data of a response
        /// whose code is 0.
        /// </summary>
        private async Task<AIQuoteResult> GetAIQuoteAsync(string project, double area, string unit = "", string projectFeatures = "")
        {
            try
            {
                // A new HttpClient is made per call and disposed when the request ends.
                using (var client = new HttpClient())
                {
                    // After 15 seconds the request is cancelled; that surfaces as
                    // TaskCanceledException and becomes the timeout message below.
                    client.Timeout = TimeSpan.FromSeconds(15);
                    
                    var requestData = new
                    {
                        project = project,
                        price = area,
                        unit = unit,
                        projectFeatures = projectFeatures,
                        province = "标准材料",
                        area = "标准基层",
                        location = "标准位置"
                    };
                    
                    string json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    // The endpoint string passes through ServiceUrl.Resolve before the POST.
                    var response = await client.PostAsync(ServiceUrl.Resolve("https://pelnolin.com/api/generate_quote.php"), content);
                    var responseJson = await response.Content.ReadAsStringAsync();
                    var responseObj = JsonConvert.DeserializeObject<QuoteResponseWrapper>(responseJson);
                    
                    // Success needs code 0 and a non-null data object; anything else throws with
                    // the returned code.
                    if (responseObj?.code == 0 && responseObj.data != null)
                    {
                        return responseObj.data;
                    }
                    else
                    {
                        throw new System.Exception($"API返回错误：{responseObj?.code}");
                    }
                }
            }
            catch (TaskCanceledException)
            {
                throw new System.Exception("请求超时，请检查网络连接");
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("网络请求失败：" + ex.Message);
            }
        }
        
        // 简化的无单位获取AI组价
        private async Task<AIQuoteResult> GetAIQuoteAsync(string project, double area)
        {
            // Calls the full overload with an empty unit and empty features.
            return await GetAIQuoteAsync(project, area, "", "");
        }
        
        internal void AddCountData(CountItem countItem )
        {
            // 过滤掉无效的ObjectId
            countItem.MarkedObjects = countItem.MarkedObjects
                .Where(id => !id.IsNull && id.IsValid)
                .ToList();

            // MarkedObjects was replaced above by a filtered copy, so the grid tag and the
            // CountItem share the same list of valid ids.
            try
            {
                // 添加到详情表格
                _countItems.Add(countItem);

                // The added row lives only until the next RefreshData, which clears the grids and
                // rebuilds count rows from COUNT_INFO XData in the drawing.
                int newIndex = _grid.Rows.Add(_grid.Rows.Count + 1, countItem.Name, countItem.Unit, countItem.Count);
                _grid.Rows[newIndex].Tag = countItem.MarkedObjects;

                // 添加到汇总表格
                AddToSummary(countItem.Name, countItem.Count, countItem.Unit);

                // 刷新详情表格显示
                RefreshDetailDisplay();

                // 添加日志记录
                System.Diagnostics.Debug.WriteLine($"计数数据已添加: {countItem.Name} - {countItem.Count} {countItem.Unit}");
            }
            catch (System.Exception ex)
            {
                // 记录错误日志
                System.Diagnostics.Debug.WriteLine($"添加计数数据失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Merges a count into the count row with the same name, compared case-sensitively, or
        /// appends a new row. The quantity cell holds an integer count, and the Count column holds
        /// the number of marks, which is the same count.
        /// </summary>
        private void AddToSummary(string name, int count, string unit)
        {
            try
            {
                // 查找是否已存在相同名称的项目
                for (int i = 0; i < _gridSummary.Rows.Count; i++)
                {
                    var row = _gridSummary.Rows[i];
                    // Only a count row (an int quantity) takes the merge; an area or length row of
                    // the same name holds formatted text.
                    if (row.Cells["Name"].Value?.ToString() == name && row.Cells["SumArea"].Value is int)
                    {
                        // 更新现有项目的数量
                        int currentCount = int.Parse(row.Cells["SumArea"].Value?.ToString() ?? "0");
                        // Quantity and count cells receive the same new total: a row at 3 plus a
                        // count of 2 becomes 5 in both.
                        row.Cells["SumArea"].Value = currentCount + count;
                        row.Cells["Count"].Value = currentCount + count;
                        
                        System.Diagnostics.Debug.WriteLine($"更新汇总行: {name} - {currentCount + count}");
                        return;
                    }
                }
                
                // 添加新的汇总行
                int newIndex = _gridSummary.Rows.Add(_gridSummary.Rows.Count + 1, name, unit, count, count);
                // New rows are numbered Rows.Count + 1 before the add and tagged with the name, as
                // RefreshData does for its own summary rows.
                _gridSummary.Rows[newIndex].Tag = name;
                
                System.Diagnostics.Debug.WriteLine($"添加新汇总行: {name} - {count} {unit}");
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"添加到汇总表失败: {ex.Message}");
            }
        }
        
        private void DeleteFromSummaryTable()
        {
            if (_gridSummary.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要删除的汇总行。",
                                "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            var selectedRow = _gridSummary.SelectedRows[0];
            // The name cell drives the search; the count cell only feeds the confirmation text.
            var selectedName = selectedRow.Cells["Name"].Value?.ToString();
            var selectedCount = selectedRow.Cells["Count"].Value?.ToString() ?? "0";
            
            if (string.IsNullOrEmpty(selectedName))
            {
                MessageBox.Show("无法获取选中行的名称。",
                                "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            
            var dr = MessageBox.Show($"确定要删除名称为 '{selectedName}' 的所有图元吗？\n这将影响 {selectedCount} 个图元",
                                     "确认删除",
                                     MessageBoxButtons.YesNo,
                                     MessageBoxIcon.Warning);
            if (dr != DialogResult.Yes) return;

            try
            {
                // 收集所有匹配名称的图元ID
                var idsToDelete = new List<ObjectId>();
                // Reads go through the active document's database without a lock; the erasing
                // happens later in DeleteEntitiesAndRelatedElements under one.
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                
                // 遍历模型空间中的所有图元，找到名称匹配的
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    
                    foreach (ObjectId id in btr)
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        
                        // 轮廓线是Polyline
                        var openPoly = ent as Polyline;
                        // Only polylines with TL_HMJ, AREA_DRAW or DRAWAREA XData are candidates,
                        // read in that order of preference; the first non-null 1000 string is
                        // their name, compared ignoring case.
                        if (openPoly == null)
                            continue;

                        // 检查这条Polyline是否有匹配选中名称的XData
                        var xdataTlHmj = openPoly.GetXDataForApplication("TL_HMJ");
                        var xdataAreaDraw = openPoly.GetXDataForApplication("AREA_DRAW");
                        var xdataDrawArea = openPoly.GetXDataForApplication("DRAWAREA");
                        if (xdataTlHmj != null || xdataAreaDraw != null || xdataDrawArea != null)
                        {
                            string nameInside = null;
                            ResultBuffer useXdata = xdataTlHmj ?? xdataAreaDraw ?? xdataDrawArea;
                            foreach (TypedValue tv in useXdata)
                            {
                                if (tv.TypeCode == 1000)
                                {
                                    nameInside = tv.Value as string;
                                    if (nameInside != null)
                                        break;
                                }
                            }
                            if (!string.IsNullOrEmpty(nameInside) && string.Equals(nameInside, selectedName, StringComparison.OrdinalIgnoreCase))
                            {
                                idsToDelete.Add(id);
                            }
                        }
                        // All three buffers are disposed for every polyline, matched or not.
                        xdataTlHmj?.Dispose();
                        xdataAreaDraw?.Dispose();
                        xdataDrawArea?.Dispose();
                    }
                    
                    tr.Commit();
                }
                
                // 收集明细表中名称匹配的行对应的图元
                foreach (DataGridViewRow detailRow in _grid.Rows)
                {
                    // Detail rows match the name ignoring case, hidden rows included, and add
                    // their tag ids; an id found both ways appears twice in the list.
                    var detailName = detailRow.Cells["Name"].Value?.ToString();
                    if (string.Equals(detailName, selectedName, StringComparison.OrdinalIgnoreCase))
                    {
                        var tag = detailRow.Tag;
                        
                        if (tag is BandDataExtractor.BandData bandData)
                        {
                            // 带状面积：收集所有相关图元ID
                            var objectIds = BandDataExtractor.GetBandQueryIds(bandData);
                            var validIds = objectIds.Where(id => !id.IsNull && id.IsValid).ToList();
                            if (validIds.Count > 0)
                            {
                                idsToDelete.AddRange(validIds);
                            }
                        }
                        else if (tag is ObjectId objectId)
                        {
                            if (!objectId.IsNull && objectId.IsValid)
                            {
                                idsToDelete.Add(objectId);
                            }
                        }
                        else if (tag is List<ObjectId> tagIds)
                        {
                            var validTagIds = tagIds.Where(id => !id.IsNull && id.IsValid).ToList();
                            if (validTagIds.Count > 0)
                            {
                                idsToDelete.AddRange(validTagIds);
                            }
                        }
                    }
                }
                
                if (idsToDelete.Count == 0)
                {
                    MessageBox.Show("未找到可删除的图元。",
                                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 删除图元及其所有关联元素
                DeleteEntitiesAndRelatedElements(idsToDelete);
                
                // 从计数数据中移除对应的项目
                _countItems.RemoveAll(ci => string.Equals(ci.Name, selectedName, StringComparison.OrdinalIgnoreCase));
                
                // 刷新界面
                RefreshData();
                
                MessageBox.Show($"删除名称为 '{selectedName}' 的操作已完成。",
                                "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"删除操作失败：{ex.Message}",
                                "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        private void DeleteFromDetailTable()
        {
            if (_grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要删除的明细行。",
                                "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The selection is copied to a list before the prompt or any deletion can change it.
            var selectedRows = _grid.SelectedRows.Cast<DataGridViewRow>().ToList();
            int totalItemsToDelete = 0;

            // 预先计算选中行中实际有效的项目数量
            foreach (var row in selectedRows)
            {
                var tag = row.Tag;

                // The figure in the prompt counts single ids and valid list ids; band rows add
                // nothing to it, though their ids are gathered later.
                if (tag is ObjectId objectId && !objectId.IsNull && objectId.IsValid)
                {
                    totalItemsToDelete++;
                }
                else if (tag is List<ObjectId> ids)
                {
                    totalItemsToDelete += ids.Count(id => !id.IsNull && id.IsValid);
                }
            }
            
            var dr = MessageBox.Show($"确定要删除选中的 {selectedRows.Count} 行数据吗？\n" +
                                     $"这将删除 {totalItemsToDelete} 个图元！",
                                     "确认删除",
                                     MessageBoxButtons.YesNo,
                                     MessageBoxIcon.Warning);
            if (dr != DialogResult.Yes) return;

            try
            {
                // 收集所有要删除的图元ID
                var idsToDelete = new List<ObjectId>();
                
                // 收集需要从计数数据中移除的名称
                var namesToRemove = new List<string>();
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                
                // 需要按名称扫描轮廓线的行（带状面积与本身即为多段线的行除外）
                var rowsToProcess = new List<DataGridViewRow>();
                
                // Each row is marked for a name scan or not: band rows never, a single id only
                // when its entity is not a Polyline, a list only when it holds no Polyline, and
                // any other tag always.
                foreach (var row in selectedRows)
                {
                    var tag = row.Tag;
                    bool needNameScan = false;
                    
                    if (tag is BandDataExtractor.BandData)
                    {
                        // 带状面积不做名称扫描
                        needNameScan = false;
                    }
                    else if (tag is ObjectId objId && !objId.IsNull && objId.IsValid)
                    {
                        // 行本身就是Polyline时无需再扫描轮廓线
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // A short read transaction per row only checks the entity type.
                            var ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                            needNameScan = !(ent is Polyline);
                            tr.Commit();
                        }
                    }
                    else if (tag is List<ObjectId> ids && ids.Count > 0)
                    {
                        // 检查是否包含Polyline轮廓线
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            bool hasPolyline = false;
                            foreach (var id in ids)
                            {
                                if (id.IsNull || !id.IsValid) continue;
                                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                if (ent is Polyline)
                                {
                                    hasPolyline = true;
                                    break;
                                }
                            }
                            
                            needNameScan = !hasPolyline;
                            
                            tr.Commit();
                        }
                    }
                    else
                    {
                        needNameScan = true;
                    }
                    
                    if (needNameScan)
                    {
                        rowsToProcess.Add(row);
                    }
                }
                
                // 遍历模型空间中的所有图元，找到名称与选中行匹配的轮廓线
                foreach (var row in rowsToProcess)
                {
                    // Rows without a name are skipped; a separate transaction scans model space
                    // for each remaining row name.
                    var name = row.Cells["Name"].Value?.ToString();
                    if (string.IsNullOrEmpty(name)) continue;
                    
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        
                        foreach (ObjectId id in btr)
                        {
                            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            
                            // 轮廓线是Polyline
                            var openPoly = ent as Polyline;
                            if (openPoly == null)
                                continue;
                            
                            // 检查这条Polyline是否有匹配选中名称的XData
                            var xdataTlHmj = openPoly.GetXDataForApplication("TL_HMJ");
                            var xdataAreaDraw = openPoly.GetXDataForApplication("AREA_DRAW");
                            var xdataDrawArea = openPoly.GetXDataForApplication("DRAWAREA");
                            if (xdataTlHmj == null && xdataAreaDraw == null && xdataDrawArea == null)
                                continue;
                            
                            string nameInside = null;
                            ResultBuffer useXdata = xdataTlHmj ?? xdataAreaDraw ?? xdataDrawArea;
                            foreach (TypedValue tv in useXdata)
                            {
                                if (tv.TypeCode == 1000)
                                {
                                    nameInside = tv.Value as string;
                                    if (nameInside != null)
                                        break;
                                }
                            }
                            if (!string.IsNullOrEmpty(nameInside) && string.Equals(nameInside, name, StringComparison.OrdinalIgnoreCase))
                            {
                                // Only the first matching outline in model space is added for each
                                // row name, because the scan breaks here.
                                idsToDelete.Add(id);
                                break;
                            }
                            xdataTlHmj?.Dispose();
                            xdataAreaDraw?.Dispose();
                            xdataDrawArea?.Dispose();
                        } // end foreach entity
                        
                        tr.Commit();
                    }
                }

                // 收集选中行对应的所有图元
                foreach (var row in selectedRows)
                {
                    // Every selected row then adds its own tag ids; only list rows, the count
                    // rows, also add their name for removal from _countItems.
                    var tag = row.Tag;
                    string rowName = row.Cells["Name"].Value?.ToString();

                    if (tag is BandDataExtractor.BandData bandData)
                    {
                        // 带状面积 - 获取所有相关的ObjectId
                        var objectIds = BandDataExtractor.GetBandQueryIds(bandData);
                        var validIds = objectIds.Where(id => !id.IsNull && id.IsValid).ToList();
                        idsToDelete.AddRange(validIds);
                    }
                    else if (tag is ObjectId objId && !objId.IsNull && objId.IsValid)
                    {
                        idsToDelete.Add(objId);
                    }
                    else if (tag is List<ObjectId> ids && ids.Count > 0)
                    {
                        var validIds = ids.Where(id => !id.IsNull && id.IsValid).ToList();
                        idsToDelete.AddRange(validIds);

                        if (!string.IsNullOrEmpty(rowName))
                        {
                            namesToRemove.Add(rowName);
                        }
                    }
                }

                if (idsToDelete.Count == 0)
                {
                    MessageBox.Show("未找到可删除的图元。",
                                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 删除图元
                DeleteEntitiesAndRelatedElements(idsToDelete);
                
                // 从计数数据中移除对应的项目
                foreach (var nameToRemove in namesToRemove.Distinct())
                {
                    _countItems.RemoveAll(ci => string.Equals(ci.Name, nameToRemove, 
                                                              StringComparison.OrdinalIgnoreCase));
                }
                
                // 刷新界面
                RefreshData();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"删除操作失败：{ex.Message}",
                                "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        private void DeleteEntitiesAndRelatedElements(List<ObjectId> idsToDelete)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            
            var db = doc.Database;
            int regionActualDeleted = 0;
            int hatchActualDeleted = 0;
            int annotationActualDeleted = 0;
            int otherActualDeleted = 0;
            
            // A single locked transaction covers all seven steps; if an exception escapes before
            // the commit, nothing is written.
            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                    // 分类本次要删的对象
                    var regionIdsToDelete = new List<ObjectId>();
                    var hatchIdsToDelete = new HashSet<ObjectId>();
                    var otherIdsToDelete = new List<ObjectId>();

                    // 收集待删实体的句柄、名称和范围，用于后续匹配
                    var handlesToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Handles are kept as hexadecimal strings and compared ignoring case, so they
                    // match the 1005 strings read from bindings and annotations.
                    var nameExtentList = new List<Tuple<string, Extents3d>>();

                    foreach (ObjectId id in idsToDelete)
                    {
                        // Each requested id is sorted by type and its handle, name and extents are
                        // recorded; ids that do not open as entities are dropped.
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        if (ent is Region)
                            regionIdsToDelete.Add(id);
                        else if (ent is Hatch)
                            hatchIdsToDelete.Add(id);
                        else
                            otherIdsToDelete.Add(id);

                        // 收集待删实体的句柄（用于Binding和Annotation匹配）
                        handlesToDelete.Add(id.Handle.ToString());

                        // 收集名称字符串
                        var entName = RegionXDataHelper.GetName(ent);
                        if (string.IsNullOrEmpty(entName))
                            entName = TryGetNameFromTlHmjXData(ent);

                        Extents3d ext;
                        // An entity without extents gets an empty box at the origin, which step
                        // seven then uses like any other box.
                        try { ext = ent.GeometricExtents; }
                        catch { ext = new Extents3d(Point3d.Origin, Point3d.Origin); }

                        nameExtentList.Add(Tuple.Create(entName, ext));
                    }

                    // 第一步：通过 XBindings（TL_HMJ_BINDING / AREA_DRAW_BINDING / DRAWAREA_BINDING）收集关联的 Region/Hatch
                    string[] extDictKeys = new[] { "TL_HMJ_BINDING", "AREA_DRAW_BINDING", "DRAWAREA_BINDING" };
                    // Step one walks every model-space polyline with an extension dictionary. A
                    // binding record counts as associated when one of its 1005 handles is being
                    // deleted, or when the polyline itself is being deleted and carries area
                    // XData; then every bound Hatch and Region is added.
                    foreach (ObjectId bobjId in btr)
                    {
                        var poly = tr.GetObject(bobjId, OpenMode.ForRead) as Polyline;
                        if (poly == null) continue;
                        if (!poly.ExtensionDictionary.IsValid || poly.ExtensionDictionary.IsNull)
                            continue;

                        var extDictObj = tr.GetObject(poly.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                        if (extDictObj == null) continue;

                        foreach (string extKey in extDictKeys)
                        {
                            if (!extDictObj.Contains(extKey))
                                continue;

                            var recordId = extDictObj.GetAt(extKey);
                            var record = tr.GetObject(recordId, OpenMode.ForRead) as Xrecord;
                            if (record == null || record.Data == null)
                                continue;

                            var handleStrings = new List<string>();
                            foreach (TypedValue tv in record.Data)
                            {
                                if (tv.TypeCode == 1005)
                                {
                                    var hs = tv.Value as string;
                                    if (hs != null) handleStrings.Add(hs);
                                }
                            }

                            // 绑定的组件中是否有待删对象
                            bool anyAssociated = false;
                            for (int i = 0; i < handleStrings.Count && !anyAssociated; i++)
                                if (handlesToDelete.Contains(handleStrings[i])) anyAssociated = true;

                            // 多段线本身待删且带有面积XData时，同样视为关联
                            if (!anyAssociated && handlesToDelete.Contains(bobjId.Handle.ToString()))
                            {
                                var xdataTlHmj = poly.GetXDataForApplication("TL_HMJ");
                                var xdataAreaDraw = poly.GetXDataForApplication("AREA_DRAW");
                                var xdataDrawArea = poly.GetXDataForApplication("DRAWAREA");
                                if (xdataTlHmj != null || xdataAreaDraw != null || xdataDrawArea != null)
                                    anyAssociated = true;
                                xdataTlHmj?.Dispose();
                                xdataAreaDraw?.Dispose();
                                xdataDrawArea?.Dispose();
                            }

                            if (!anyAssociated)
                                continue;

                            // 收集绑定中的 Hatch / Region
                            foreach (string handleStr in handleStrings)
                            {
                                try
                                {
                                    // Handles that fail to parse or resolve are skipped by the
                                    // catch.
                                    var handle = new Handle(Convert.ToInt64(handleStr, 16));
                                    ObjectId compId = db.GetObjectId(false, handle, 0);
                                    var component = tr.GetObject(compId, OpenMode.ForRead);
                                    // Only Hatch and Region components are collected; bound
                                    // entities of other types are not erased here.
                                    if (component is Hatch)
                                        hatchIdsToDelete.Add(compId);
                                    else if (component is Region)
                                        regionIdsToDelete.Add(compId);
                                }
                                catch { }
                            }
                        }
                    }

                    // 第二步：通过 TL_HMJ_ANNO 标注收集关联的 Hatch
                    foreach (ObjectId objId in btr)
                    {
                        // Step two: an MText whose TL_HMJ_ANNO data names any handle being deleted
                        // pulls in every Hatch it names.
                        var mText = tr.GetObject(objId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.MText;
                        if (mText == null) continue;

                        ResultBuffer annotXdata = null;
                        try
                        {
                            annotXdata = mText.GetXDataForApplication("TL_HMJ_ANNO");
                        }
                        catch { }

                        if (annotXdata == null) continue;

                        var annotHandleStrings = new List<string>();
                        foreach (TypedValue tv in annotXdata)
                        {
                            if (tv.TypeCode == 1005) // AnnotationHandleCode
                            {
                                var hs = tv.Value as string;
                                if (hs != null) annotHandleStrings.Add(hs);
                            }
                        }

                        bool hasMatchingHandle = false;
                        for (int i = 0; i < annotHandleStrings.Count && !hasMatchingHandle; i++)
                            if (handlesToDelete.Contains(annotHandleStrings[i])) hasMatchingHandle = true;

                        if (hasMatchingHandle)
                        {
                            foreach (string hs in annotHandleStrings)
                            {
                                try
                                {
                                    var handle = new Handle(Convert.ToInt64(hs, 16));
                                    ObjectId referencedId = db.GetObjectId(false, handle, 0);
                                    var referencedHatch = tr.GetObject(referencedId, OpenMode.ForRead) as Hatch;
                                    if (referencedHatch != null) hatchIdsToDelete.Add(referencedId);
                                }
                                catch { }
                            }
                        }

                        annotXdata.Dispose();
                    }

                    // 第三步：按范围匹配与待删 Region 重合的 Hatch
                    foreach (ObjectId objId in btr)
                    {
                        // Step three compares each remaining hatch with every queued Region,
                        // including Regions found through bindings, using a tolerance of 0.5
                        // units.
                        if (objId.IsErased || hatchIdsToDelete.Contains(objId)) continue;

                        var hatch = tr.GetObject(objId, OpenMode.ForRead) as Hatch;
                        if (hatch == null) continue;

                        Extents3d hatchExt;
                        try { hatchExt = hatch.GeometricExtents; }
                        catch { continue; }

                        foreach (ObjectId regionId in regionIdsToDelete)
                        {
                            var region = tr.GetObject(regionId, OpenMode.ForRead) as Region;
                            if (region == null) continue;
                            if (ExtentsAlmostEqual(hatchExt, region.GeometricExtents, 0.5))
                            {
                                hatchIdsToDelete.Add(objId);
                                break;
                            }
                        }
                    }

                    // 第四步：删除所有匹配的Region
                    foreach (ObjectId regionId in regionIdsToDelete)
                    {
                        try
                        {
                            // Each erase sits in its own try, so an id already erased or gone is
                            // skipped without stopping the others.
                            var obj = tr.GetObject(regionId, OpenMode.ForWrite, false);
                            if (obj != null && !obj.IsErased)
                            {
                                obj.Erase(true);
                                regionActualDeleted++;
                            }
                        }
                        catch { }
                    }

                    // 第五步：删除收集到的Hatch
                    foreach (ObjectId hatchId in hatchIdsToDelete)
                    {
                        try
                        {
                            var obj = tr.GetObject(hatchId, OpenMode.ForWrite, false);
                            if (obj != null && obj is Hatch && !obj.IsErased)
                            {
                                obj.Erase(true);
                                hatchActualDeleted++;
                            }
                        }
                        catch { }
                    }

                    // 第六步：删除其它类型的待删对象（线、计数标记等）
                    foreach (ObjectId otherId in otherIdsToDelete)
                    {
                        try
                        {
                            // Other entities are opened for read and upgraded; if that throws, a
                            // second attempt opens the id for write directly.
                            var entOther = tr.GetObject(otherId, OpenMode.ForRead, false) as Entity;
                            if (entOther == null || entOther.IsErased) continue;

                            entOther.UpgradeOpen();
                            entOther.Erase(true);
                            otherActualDeleted++;
                        }
                        catch
                        {
                            // 如果升级打开失败，直接以写方式打开后删除
                            try
                            {
                                var ents = tr.GetObject(otherId, OpenMode.ForWrite, false);
                                if (ents != null && !ents.IsErased)
                                {
                                    ents.Erase(true);
                                    otherActualDeleted++;
                                }
                            }
                            catch { }
                        }
                    }

                    // 第七步：删除关联的Annotation标注
                    try
                    {
                        // 先收集所有MText的ObjectId
                        var allMTextIds = new List<ObjectId>();
                        // Step seven first lists every MText, then decides for each one whether it
                        // annotates something being deleted.
                        foreach (ObjectId objId in btr)
                        {
                            var mtx = tr.GetObject(objId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.MText;
                            if (mtx != null) allMTextIds.Add(objId);
                        }

                        foreach (ObjectId mtId in allMTextIds)
                        {
                            var mText = tr.GetObject(mtId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.MText;
                            if (mText == null) continue;

                            // 检查XData中是否包含已删除图元的handle
                            bool shouldDeleteAnnotation = false;
                            ResultBuffer annotXdata = null;
                            try
                            {
                                annotXdata = mText.GetXDataForApplication("TL_HMJ_ANNO");
                            }
                            catch { }

                            // An annotation is erased when its TL_HMJ_ANNO data names a handle
                            // that was passed in; handles of components added in steps one to
                            // three are not in that set.
                            if (annotXdata != null)
                            {
                                foreach (TypedValue tv in annotXdata)
                                {
                                    if (tv.TypeCode == 1005) // AnnotationHandleCode
                                    {
                                        var hs = tv.Value as string;
                                        if (hs != null && handlesToDelete.Contains(hs))
                                        {
                                            shouldDeleteAnnotation = true;
                                            break;
                                        }
                                    }
                                }
                                annotXdata.Dispose();
                            }

                            if (!shouldDeleteAnnotation)
                            {
                                // 没有handle匹配，做内容与位置匹配
                                string annotText = mText.Contents ?? "";
                                Point3d annotLoc = mText.Location;

                                // Otherwise it is erased when its contents contain a recorded
                                // name, ignoring case, and its insertion point lies inside that
                                // entity's box with a 1e-6 margin: MText reading Wall 12.5 at
                                // (50,25) goes with an entity named Wall spanning (0,0) to
                                // (100,50).
                                Func<Extents3d, Point3d, double, bool> inRangePred = (e, pt, pad) =>
                                    pt.X >= e.MinPoint.X - pad && pt.X <= e.MaxPoint.X + pad &&
                                    pt.Y >= e.MinPoint.Y - pad && pt.Y <= e.MaxPoint.Y + pad;

                                for (int i = 0; i < nameExtentList.Count && !shouldDeleteAnnotation; i++)
                                {
                                    var tuple = nameExtentList[i];
                                    string name = tuple.Item1;
                                    var ext = tuple.Item2;

                                    if (string.IsNullOrEmpty(name)) continue;
                                    if (annotText.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    if (!inRangePred(ext, annotLoc, 1e-6)) continue;

                                    shouldDeleteAnnotation = true;
                                }
                            }

                            if (shouldDeleteAnnotation)
                            {
                                try
                                {
                                    // The MText may already be open for write from an earlier
                                    // step, so UpgradeOpen is called only when it is not.
                                    if (!mText.IsWriteEnabled)
                                        mText.UpgradeOpen();
                                    if (!mText.IsErased)
                                    {
                                        mText.Erase(true);
                                        annotationActualDeleted++;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    // The commit follows all steps; the Regen after it redraws the drawing without
                    // the erased entities.
                    tr.Commit();
                    // 强制更新屏幕
                    doc.Editor.Regen();
                }
            }
        }

        #region ===== AI组价类型 =====
        /// <summary>
        /// Response payload; Newtonsoft matches JSON keys to these property names, ignoring case.
        /// </summary>
        private class AIQuoteResult
        {
            public string 清单编码与名称 { get; set; } = "";
            public double 综合单价 { get; set; }
            public double 合价 { get; set; }
            public string 说明 { get; set; } = "";
        }
        
        // API响应包装类
        private class QuoteResponseWrapper
        {
            /// <summary>
            /// 0 means success, and only then does GetAIQuoteAsync read data.
            /// </summary>
            public int code { get; set; }
            public AIQuoteResult data { get; set; }
        }
        #endregion
    }
}
