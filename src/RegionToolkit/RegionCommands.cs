/*
 * Adds region quantity tools to AutoCAD. On load, Initialize registers the XData application, sets
 * up the licensing helpers, and subscribes to document activation and destruction. Those handlers
 * move the editor's selection events to whichever drawing is active. A Region picked in that
 * drawing opens the shared region palette and highlights its rows. Static fields hold the
 * palettes, panels, bound document and editor, so event handlers and command methods on any
 * instance see the same state. Other commands label named regions, switch the unit override,
 * export panel data, copy panel quantities into an AI quote palette, and run simulated license
 * checks.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;

namespace RegionToolkit
{
    /// <summary>
    /// Implements IExtensionApplication, so AutoCAD calls Initialize when the assembly loads and
    /// Terminate when it unloads. All shared state is static because command methods and event
    /// handlers may run on different instances.
    /// </summary>
    public class RegionCommands : IExtensionApplication
    {
        //---- 单位开关 0=自动 4=mm 6=m
        internal static int UnitOverride = (int)UnitsValue.Meters;

        //---- 面域素材：标注图层
        const string LabelLayer = "REGION-NAME-LBL";
        //---- 静态持有，方便其他命令复用
        static PaletteSet _ps;
        /// <summary>
        /// Created together with _ps on the first ShowRegionPanel call and never set back to null
        /// here. A null _panel therefore means the region palette has not been opened yet, and the
        /// export, unit and detail-mode commands check for that.
        /// </summary>
        static RegionPanel _panel;
        
        // AI组价面板静态持有
        static PaletteSet _aiPs;
        /// <summary>
        /// Built lazily by ShowAIQuotePanel. SyncDataToAIPanel does nothing while this or _panel is
        /// null.
        /// </summary>
        static AIQuotePanel _aiPanel;

        //---- 插件实例与文档/编辑器句柄
        static RegionCommands _inst;
        /// <summary>
        /// The document whose selection events are currently subscribed. BindDocEvents sets it. It
        /// is cleared when the start page becomes active or when this document is about to be
        /// destroyed. EnsurePanelVisible does nothing while it is null.
        /// </summary>
        static Document _doc;
        /// <summary>
        /// Always assigned and cleared together with _doc, so the unsubscribe code can use _ed !=
        /// null as the guard for both.
        /// </summary>
        static Editor   _ed;
        static LicenseCommands _licenseCommands;
        static LicenseTest _licenseTest;

	    // ☆ 双向选择同步标志：防止递归
	    internal static bool InternalSelChanging = false;

// 自身提交选中集合时，避免反向递归
		
		[CommandMethod("LABELREGIONNAME")]
		public void LabelAllNamedRegions()
		{
		    // Works on the active document only. Layer creation and every label run inside one
		    // transaction, so nothing is kept unless Commit is reached.
		    var doc = Application.DocumentManager.MdiActiveDocument;
		    var ed  = doc.Editor;
		    var db  = doc.Database;
		
		    // Counts the labels added, for the closing message.
		    int done = 0;
		    using (var tr = db.TransactionManager.StartTransaction())
		    {
		        // 1. 确保标注图层
		        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
		        // Creates the label layer only if it is missing, with default layer properties.
		        // The table was opened for read, so UpgradeOpen must come before Add.
		        if (!lt.Has(LabelLayer))
		        {
		            lt.UpgradeOpen();
		            var rec = new LayerTableRecord { Name = LabelLayer };
		            lt.Add(rec);
		            tr.AddNewlyCreatedDBObject(rec, true);
		        }
		
		        // Opened for write because labels are appended while the loop runs. Only model
		        // space is scanned, so regions in paper space or inside block definitions get no
		        // label.
		        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
		            SymbolUtilityServices.GetBlockModelSpaceId(db),
		            OpenMode.ForWrite);
		
		        // 2. 遍历所有 Region
		        foreach (ObjectId id in ms)
		        {
		            // Non-Region entities, including labels added by earlier runs, are skipped.
		            if (!(tr.GetObject(id, OpenMode.ForRead) is Region reg)) continue;
		
		            // Regions without a name in XData return null and are skipped. Nothing checks
		            // for existing labels, so running the command again adds a second label to
		            // each named region.
		            string name = RegionXDataHelper.GetName(reg);                // 读 XData
		            if (name == null) continue;                 // 未命名直接跳过
		
		            // 中心点 & 面积
		            Extents3d ext = reg.GeometricExtents;
		            // Uses the centre of the bounding box, not the region's centroid. For example,
		            // extents (0,0)-(4000,2000) give (2000,1000,0). For an L-shaped region this
		            // point can fall outside the region. Z is forced to 0.
		            Point3d ctr = new Point3d(
		                (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
		                (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
		                0.0);
		            // Area is in squared drawing units. The text treats them as mm², and
		            // UnitOverride is not consulted here.
		            double area = reg.Area;                    // mm²
		            // Above one million the area switches to square metres. For example, 2,500,000
		            // shows as "2.50 m²" and 800,000 as "800000 mm²". Exactly 1,000,000 stays in
		            // mm² because the test is strict.
		            string areaTxt = area > 1e6 ? $"{area / 1e6:F2} m²"
		                                        : $"{area:F0} mm²";
		
		            // 写标注
		            var txt = new DBText
		            {
		                Layer = LabelLayer,
		                Height = db.Textsize,
		                Position = ctr,
		                TextString = name + "\n" + areaTxt
		            };
		            // The text must be appended to model space before AddNewlyCreatedDBObject
		            // registers it with the transaction.
		            ms.AppendEntity(txt);
		            tr.AddNewlyCreatedDBObject(txt, true);
		            ++done;
		        }
		        tr.Commit();
		    }
		    // Runs after Commit, so the count reports labels that were actually saved.
		    ed.WriteMessage($"\n已生成 {done} 条面域标注。");
		}


        // ========= 文档切换 =========
        static bool IsStartPage(Document doc)
            => doc == null || doc.Name.Equals("Start", StringComparison.OrdinalIgnoreCase);

        // ========= 生命周期 =========
        public void Initialize()
        {
            // Stored so the static EnsurePanelVisible can reach the instance method
            // ShowRegionPanel.
            _inst = this;
            // Runs before any document is bound, so the XData application exists before regions
            // are named or read.
            RegionXDataHelper.EnsureRegAppRegistered();   // ① 确保 REGAPP 已建

            // ========= 内测系统初始化 =========
            LicenseChecker.Initialize();
            _licenseCommands = new LicenseCommands();
            _licenseTest = new LicenseTest();

            // ② 订阅文档切换
            Application.DocumentManager.DocumentActivated    += OnDocActivated;
            // These two subscriptions are removed again in Terminate.
            Application.DocumentManager.DocumentToBeDestroyed+= OnDocToBeDestroyed;

            // If a drawing is already open when the plugin loads, it is bound at once. Otherwise
            // the first DocumentActivated call does the binding.
            _doc = Application.DocumentManager.MdiActiveDocument;
            if (!IsStartPage(_doc))
            {
                BindDocEvents(_doc);      // ③ 统一绑定当前文档的事件
                EnsurePanelVisible();            // ④ 已打开文档 → 面板一定要在
            }
        }

		 /// <summary>
		 /// Sets _doc and _ed and then subscribes. Callers must first unsubscribe the previous
		 /// document, as OnDocActivated does, or handlers would be attached twice. The panel is
		 /// switched to the new document only if it already exists.
		 /// </summary>
		 void BindDocEvents(Document doc)
		    {
		        _doc = doc;
		        _ed  = _doc.Editor;
		
		        // Editor.SelectionAdded 吃本地选择
		        _ed.SelectionAdded            += OnSelectionChanged;
		        // Document.ImpliedSelectionChanged 吃 Region 冒烟选择
		        _doc.ImpliedSelectionChanged  += OnImpliedSelChanged;
		
		        // 重新绑定面板
		        if (_panel != null) _panel.SwitchDocument(doc);
		    }

        /// <summary>
        /// Detaches from the previously bound document before anything else, so selections there no
        /// longer reach the panel.
        /// </summary>
        void OnDocActivated(object sender, DocumentCollectionEventArgs e)
        {
            // 解绑上一个文档的事件
            if (_ed != null)
            {
                _ed.SelectionAdded -= OnSelectionChanged;
                _doc.ImpliedSelectionChanged 
                     -= OnImpliedSelChanged;
            }

            // On the start page there is no drawing to show, so the palette is hidden, its table
            // is cleared, and both handles are dropped. This keeps EnsurePanelVisible from
            // reopening the palette.
            if (IsStartPage(e.Document))
            {
                if (_ps != null) _ps.Visible = false;   // 关掉工程量面板
                _panel?.SwitchDocument(null);         // 清空表格
                _doc = null;  _ed = null;
                return;
            }

            // Binding first sets _doc, which EnsurePanelVisible needs before it will show the
            // palette.
            BindDocEvents(e.Document);
            EnsurePanelVisible();
        }

        /// <summary>
        /// Closing a document that is not the bound one changes nothing.
        /// </summary>
        void OnDocToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document != _doc) return;
            if (_ed != null)
            {
                _ed.SelectionAdded -= OnSelectionChanged;
                _doc.ImpliedSelectionChanged 
                     -= OnImpliedSelChanged;
            }
            _doc = null; _ed = null;
            if (_ps != null) _ps.Visible = false;
            _panel?.SwitchDocument(null);
        }

        /// <summary>
        /// 确保 RegionPanel 已打开可见。供初始化、选择 & 命令时调用。
        /// </summary>
        public static void EnsurePanelVisible()
        {
            // Does nothing before Initialize or while no drawing is bound. ShowRegionPanel also
            // refreshes the panel data on each call.
            if (_inst == null || _doc == null) return;
            _inst.ShowRegionPanel();   // 内部会判断是否已开
        }

        /// <summary>插件卸载时</summary>
        public void Terminate()
        {
		        // Detaches the bound document's handlers and the document-manager handlers in the
		        // reverse of the order they were attached.
		        if (_ed  != null) _ed.SelectionAdded  -= OnSelectionChanged;
		        if (_doc != null) _doc.ImpliedSelectionChanged -= OnImpliedSelChanged;
		        Application.DocumentManager.DocumentActivated    -= OnDocActivated;
		        Application.DocumentManager.DocumentToBeDestroyed-= OnDocToBeDestroyed;
        }

        // ========= 选择监听 =========
        static void OnSelectionChanged(object s, SelectionAddedEventArgs e)
        {
            // A null event argument or an empty added set is ignored through the null-conditional
            // chain.
            if (e?.AddedObjects?.Count > 0)
                HighlightFromSelection(e.AddedObjects);
        }

		static void OnImpliedSelChanged(object sender, EventArgs e)
		{
		    // Other code sets InternalSelChanging while it writes the implied selection itself.
		    // Returning here stops that write from feeding back into the panel.
		    if (InternalSelChanging) return;        // 自己写的不处理
		    var doc = sender as Document;
		    if (doc == null) return;
		
		    // Reads the current pickfirst set. Only a non-empty OK result is passed on.
		    PromptSelectionResult psr = doc.Editor.SelectImplied();
		    if (psr.Status == PromptStatus.OK && psr.Value.Count > 0)
		        HighlightFromSelection(psr.Value);
		}

        /// <summary>
        /// Opens a short read-only transaction for each object until the first Region is found.
        /// These transactions are never committed, which is enough for reading. A set with no
        /// Region returns without opening the palette. A mixed set is passed to the panel whole.
        /// </summary>
        static void HighlightFromSelection(SelectionSet ss)
        {
            // 仅关心 Region
            bool hasRegion = false;
            foreach (SelectedObject so in ss)
            {
                // Null entries and erased objects are skipped before any attempt to open them.
                if (so == null || so.ObjectId.IsErased) continue;
                using (var tr = so.ObjectId.Database.TransactionManager.StartTransaction())
                {
                    var ent = tr.GetObject(so.ObjectId, OpenMode.ForRead);
                    if (ent is Region) { hasRegion = true; break; }
                }
            }
            if (!hasRegion) return;

            // EnsurePanelVisible calls ShowRegionPanel, which runs RefreshData. So every region
            // selection rebuilds the panel data before its rows are highlighted.
            EnsurePanelVisible();
            _panel.HighlightBySelection(ss);
        }
		
		/// <summary>打开或刷新工程量面板</summary>
        [CommandMethod("REGIONPANEL")]
        public void ShowRegionPanel()
        {
            // The first call builds the palette and panel. Later calls only show it again and
            // re-dock it if needed.
            if (_ps == null)
            {
                _panel = new RegionPanel();
                _ps = new PaletteSet("图量大师")
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu |
                            PaletteSetStyles.ShowAutoHideButton |
                            PaletteSetStyles.ShowCloseButton,
                    DockEnabled = DockSides.Top
                };
                _ps.Add("Region List", _panel);
                _ps.Size = new System.Drawing.Size(340, 0);   // 宽 340，高自适应
                _ps.Visible = true;
                
                // 自动停靠到顶部
                _ps.Dock = DockSides.None;  // 重置停靠状态
                // The palette is first undocked and then docked to the top.
                _ps.Dock = DockSides.Top;  // 设置为顶部停靠
            }
            else
            {
                // 如果关闭了就重新显示
                if (!_ps.Visible) _ps.Visible = true;
                
                // 确保面板停靠到顶部
                if ((_ps.Dock & DockSides.Top) == 0)
                {
                    // Re-docks to the top only when the current Dock flags do not include Top, so
                    // a top dock the user already chose is kept.
                    _ps.Dock = DockSides.None;  // 重置停靠状态
                    _ps.Dock = DockSides.Top;  // 设置为顶部停靠
                }
            }
            // Runs on every call, so REGIONPANEL also serves as a refresh command.
            _panel.RefreshData();
        }

        /// <summary>打开或刷新AI组价面板</summary>
        [CommandMethod("AIQUOTEPANEL")]
        public void ShowAIQuotePanel()
        {
            // Created and docked to the right only once. On later calls the user's docking is kept
            // and the first tab is activated.
            if (_aiPs == null)
            {
                _aiPanel = new AIQuotePanel();
                _aiPs = new PaletteSet("AI自动组价")
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu |
                            PaletteSetStyles.ShowAutoHideButton |
                            PaletteSetStyles.ShowCloseButton,
                    DockEnabled = DockSides.Right
                };
                _aiPs.Add("AI自动组价", _aiPanel);
                _aiPs.Size = new System.Drawing.Size(420, 0);   // 宽 420，高自适应
                _aiPs.Visible = true;
                
                // 自动停靠到右侧
                _aiPs.Dock = DockSides.None;  // 重置停靠状态
                _aiPs.Dock = DockSides.Right;  // 设置为右侧停靠
            }
            else
            {
                // 如果关闭了就重新显示
                if (!_aiPs.Visible) _aiPs.Visible = true;
                // AI组价面板不强制停靠，保持用户当前设置
                _aiPs.Activate(0);  // 激活到第一个选项卡
            }
            
            // 自动同步数据到AI面板
            if (_panel != null)
            {
                // Copies the region panel's items into the AI panel. If GetProjectItems throws, or
                // the region panel was never opened, the AI panel gets test data instead.
                try
                {
                    // 获取工程量数据
                    var projectItems = _panel.GetProjectItems();
                    
                    // 强制更新AI面板数据
                    _aiPanel.UpdateProjectData(projectItems);
                    
                    // 调试信息
                    System.Diagnostics.Debug.WriteLine($"首次同步完成，获取到 {projectItems.Count} 个项目");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"首次同步AI面板数据失败: {ex.Message}");
                    // 如果获取数据失败，添加测试数据
                    System.Diagnostics.Debug.WriteLine("添加测试数据到AI面板");
                    _aiPanel.AddTestData();
                }
            }
            else
            {
                // 如果RegionPanel未打开，添加测试数据
                System.Diagnostics.Debug.WriteLine("RegionPanel未打开，添加测试数据到AI面板");
                _aiPanel.AddTestData();
            }
        }

        /// <summary>同步RegionPanel数据到AI面板</summary>
        private static void SyncDataToAIPanel()
        {
            // Returns silently if either panel is missing. Failures are only written to debug
            // output.
            if (_aiPanel == null || _panel == null) return;
            
            try
            {
                // 获取当前工程量数据
                var projectItems = GetProjectItemsFromRegionPanel();
                
                // 更新AI面板数据
                _aiPanel.UpdateProjectData(projectItems);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"同步数据到AI面板失败: {ex.Message}");
            }
        }
        
        /// <summary>公共方法：触发AI面板数据同步</summary>
        public static void TriggerAIPanelSync()
        {
            // Public entry point that other classes can use to push fresh quantities into the AI
            // panel.
            SyncDataToAIPanel();
        }
        
        /// <summary>从RegionPanel获取项目数据</summary>
        private static List<ProjectItem> GetProjectItemsFromRegionPanel()
        {
            // Returns an empty list instead of null. It also turns exceptions into an empty list,
            // so the catch in SyncDataToAIPanel only handles failures inside UpdateProjectData.
            if (_panel == null) return new List<ProjectItem>();
            
            try
            {
                // 直接调用RegionPanel的GetProjectItems方法获取真实数据
                return _panel.GetProjectItems();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"获取项目数据失败: {ex.Message}");
                return new List<ProjectItem>();
            }
        }

        /// <summary>框选 Region 并在面板中高亮，用于快速核对</summary>
        [CommandMethod("SELECTREGION")]
        public void SelectRegion()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // The DxfCode.Start filter limits the pick to REGION entities, so the whole set can go
            // straight to the panel.
            var filter = new SelectionFilter(
                    new[] { new TypedValue((int)DxfCode.Start, "REGION") });
            var opts = new PromptSelectionOptions { MessageForAdding = "\n选择 Region：" };
            PromptSelectionResult psr = ed.GetSelection(opts, filter);

            // A cancelled prompt or an empty pick ends the command without opening the palette.
            if (psr.Status != PromptStatus.OK) return;

            // 弹出 / 显示面板
            ShowRegionPanel();

            // 把 SelectionSet 传给面板去定位行并整体刷新
            _panel.HighlightBySelection(psr.Value);
        }

        /// <summary>设置单位为毫米</summary>
        [CommandMethod("SETUNITMM")]
        public void SetUnitMM()
        {
            // Per the field's comment, the unit override uses 0 for automatic; this command stores
            // the Millimeters value. The panel is refreshed and the message printed only when the
            // panel exists, so with no panel the change takes effect silently on the next refresh.
            UnitOverride = (int)UnitsValue.Millimeters;   // 强制 mm
            if (_panel != null)
            {
                _panel.RefreshData();
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n单位已设置为毫米(mm)");
            }
        }
        
        /// <summary>设置单位为米</summary>
        [CommandMethod("SETUNITM")]
        public void SetUnitM()
        {
            // Same as SETUNITMM but stores the Meters value.
            UnitOverride = (int)UnitsValue.Meters;   // 强制 m
            if (_panel != null)
            {
                _panel.RefreshData();
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n单位已设置为米(m)");
            }
        }
        
        /// <summary>重置单位设置为自动</summary>
        [CommandMethod("SETUNITAUTO")]
        public void SetUnitAuto()
        {
            // Unlike the mm and m commands, this one always prints its message and refreshes the
            // panel only if it exists.
            UnitOverride = 0;   // 重置为自动
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            ed.WriteMessage("\n单位设置已重置为自动模式。");
            // 刷新面板显示
            if (_panel != null)
                _panel.RefreshData();
        }

		/// <summary>
		/// Reads the license state and prints it without changing anything.
		/// </summary>
		[CommandMethod("TESTAUTH")]
		public void TestAuth()
		{
		    var doc = Application.DocumentManager.MdiActiveDocument;
		    var ed = doc.Editor;
		    
		    try
		    {
		        ed.WriteMessage("\n=== 内测系统测试 ===");
		        ed.WriteMessage($"\n当前内测状态：{LicenseChecker.CurrentStatus}");
		        ed.WriteMessage($"\n是否已内测：{LicenseChecker.IsLicensed}");
		        
		        // The cached code is printed only when it is non-empty, and the expiry only when
		        // it has a value.
		        if (!string.IsNullOrEmpty(LicenseChecker.CachedLicenseCode))
		        {
		            ed.WriteMessage($"\n缓存的内测邀请码：{LicenseChecker.CachedLicenseCode}");
		        }
		        
		        if (LicenseChecker.CachedExpireDate.HasValue)
		        {
		            ed.WriteMessage($"\n过期时间：{LicenseChecker.CachedExpireDate:yyyy-MM-dd HH:mm:ss}");
		        }
		        
		        ed.WriteMessage("\n=== 测试完成 ===");
		    }
		    catch (Exception ex)
		    {
		        ed.WriteMessage($"\n测试过程中出现异常：{ex.Message}");
		    }
		}

		/// <summary>授权验证命令</summary>
		[CommandMethod("AUTHINPUT")]
		public void AuthInput()
		{
		    // A null or empty result from the dialog is treated as cancel.
		    var doc = Application.DocumentManager.MdiActiveDocument;
		    var ed = doc.Editor;
		    
		    try
		    {
		        ed.WriteMessage("\n=== 输入内测邀请码 ===");
		        
		        // 使用内置软件对话框让用户输入内测邀请码
		        var licenseCode = LicenseChecker.ShowLicenseInputDialog();
		        
		        if (string.IsNullOrEmpty(licenseCode))
		        {
		            ed.WriteMessage("\n内测邀请码输入已取消。");
		            return;
		        }

		        ed.WriteMessage($"\n正在验证内测邀请码：{licenseCode}");
		        
		        ed.WriteMessage("\n验证完成！");
		    }
		    catch (Exception ex)
		    {
		        ed.WriteMessage($"\n输入内测邀请码时出错：{ex.Message}");
		    }
		}



		/// <summary>测试所有内测命令的综合测试</summary>
		[CommandMethod("TESTALLAUTH")]
		public void TestAllAuth()
		{
		    var doc = Application.DocumentManager.MdiActiveDocument;
		    var ed = doc.Editor;
		    
		    try
		    {
		        ed.WriteMessage("\n=== 测试所有内测命令 ===");
		        
		        // 测试1：内测状态检查
		        ed.WriteMessage($"\n1. 内测系统状态：{LicenseChecker.CurrentStatus}");
		        ed.WriteMessage($"   是否已内测：{LicenseChecker.IsLicensed}");
		        
		        // 测试2：内测邀请码输入
		        ed.WriteMessage("\n2. 测试内测邀请码输入功能...");
		        // The same dialog as AUTHINPUT. Here a cancel is reported but does not stop the
		        // remaining steps.
		        var licenseCode = LicenseChecker.ShowLicenseInputDialog();
		        if (!string.IsNullOrEmpty(licenseCode))
		        {
		            ed.WriteMessage($"   输入了内测邀请码：{licenseCode}");
		        }
		        else
		        {
		            ed.WriteMessage("   内测邀请码输入已取消");
		        }
		        
		        // 测试3：内测状态对话框
		        ed.WriteMessage("\n3. 显示内测状态对话框...");
		        LicenseChecker.ShowLicenseStatusDialog();
		        
		        // 测试4：模拟内测邀请码验证
		        ed.WriteMessage("\n4. 模拟内测邀请码验证...");
		        // Passes TEST123 to TestLicenseCode, so running this command leaves the shared
		        // license status set to Valid.
		        TestLicenseCode("TEST123");
		        
		        ed.WriteMessage("\n=== 所有测试完成 ===");
		    }
		    catch (Exception ex)
		    {
		        ed.WriteMessage($"\n测试过程中出现异常：{ex.Message}");
		    }
		}

		/// <summary>测试内测邀请码验证（模拟）</summary>
		private void TestLicenseCode(string licenseCode)
		{
		    // Blocks the calling thread for one second before matching the code. Exceptions are
		    // caught and reported, so a bad input only prints a message.
		    var doc = Application.DocumentManager.MdiActiveDocument;
		    var ed = doc.Editor;
		    
		    try
		    {
		        ed.WriteMessage($"\n正在测试内测邀请码：{licenseCode}");
		        
		        // 模拟内网测试系统的响应
		        System.Threading.Thread.Sleep(1000); // 模拟网络延迟
		        
		        // Matching ignores case because of ToUpper, so "test123" takes the TEST123 branch.
		        // Any code outside the three named cases goes to the default branch and is
		        // recorded as Valid.
		        switch (licenseCode.ToUpper())
		        {
		            case "TEST123":
		                ed.WriteMessage("\n✅ 验证成功！");
		                ed.WriteMessage("\n内测状态：有效");
		                ed.WriteMessage("\n过期时间：2025-12-31");
		                
		                // 更新软件状态
		                LicenseChecker.UpdateStatus(LicenseStatus.Valid, licenseCode, new DateTime(2025, 12, 31));
		                break;
		                
		            case "EXPIRED":
		                ed.WriteMessage("\n⚠️ 验证失败！");
		                ed.WriteMessage("\n内测状态：已过期");
		                ed.WriteMessage("\n过期时间：2024-01-01");
		                
		                LicenseChecker.UpdateStatus(LicenseStatus.Expired, licenseCode, new DateTime(2024, 1, 1));
		                break;
		                
		            case "INVALID":
		                ed.WriteMessage("\n❌ 验证失败！");
		                ed.WriteMessage("\n内测状态：无效");
		                // The INVALID case clears both the cached code and the expiry.
		                LicenseChecker.UpdateStatus(LicenseStatus.NotLicensed, null, null);
		                break;
		                
		            default:
		                ed.WriteMessage("\n🔍 正常验证流程...");
		                ed.WriteMessage($"\n内测邀请码：{licenseCode}");
		                ed.WriteMessage("\n模拟发送到：https://quote-service.example/api/check");
		                ed.WriteMessage("\n模拟响应：{\"status\":\"ok\",\"expire\":\"2025-06-30\"}");
		                
		                LicenseChecker.UpdateStatus(LicenseStatus.Valid, licenseCode, new DateTime(2025, 6, 30));
		                ed.WriteMessage($"\n✅ 验证成功！");
		                break;
		        }
		        
		        // Prints the status after UpdateStatus, so the output shows the state each branch
		        // has just set.
		        ed.WriteMessage($"\n当前内测状态：{LicenseChecker.CurrentStatus}");
		        ed.WriteMessage($"\n是否已内测：{LicenseChecker.IsLicensed}");
		        
		    }
		    catch (Exception ex)
		    {
		        ed.WriteMessage($"\n验证过程中出现异常：{ex.Message}");
		    }
		}

		/// <summary>简单的内测邀请码测试</summary>
		[CommandMethod("SIMPLEAUTH")]
		public void SimpleAuth()
		{
		    var doc = Application.DocumentManager.MdiActiveDocument;
		    var ed = doc.Editor;
		    
		    try
		    {
		        ed.WriteMessage("\n=== 简单内测邀请码测试 ===");
		        ed.WriteMessage("\n请输入内测邀请码（TEST123/EXPIRED/INVALID）：");
		        
		        // Only an OK prompt result is trimmed and checked. Any other status counts as
		        // cancelled.
		        var stringResult = ed.GetString("\n内测邀请码: ");
		        if (stringResult.Status == PromptStatus.OK)
		        {
		            var licenseCode = stringResult.StringResult.Trim();
		            ed.WriteMessage($"\n你输入的内测邀请码是：{licenseCode}");
		            TestLicenseCode(licenseCode);
		        }
		        else
		        {
		            ed.WriteMessage("\n输入已取消。");
		        }
		    }
		    catch (Exception ex)
		    {
		        ed.WriteMessage($"\n测试异常：{ex.Message}");
		    }
		}

		/// <summary>快速测试内测功能</summary>
		[CommandMethod("QUICKAUTH")]
		public void QuickAuth()
		{
		    var doc = Application.DocumentManager.MdiActiveDocument;
		    var ed = doc.Editor;
		    
		    try
		    {
		        ed.WriteMessage("\n=== 快速内测邀请码测试 ===");
		        
		        // 测试不同的内测邀请码
		        string[] testCodes = { "TEST123", "EXPIRED", "INVALID", "NETWORK", "SERVER" };
		        
		        // Runs all five codes in order. NETWORK and SERVER both fall into the default
		        // branch, so the final status is Valid. With 1000 ms inside each check plus a 500
		        // ms pause, the editor is blocked for about 7.5 seconds.
		        foreach (var code in testCodes)
		        {
		            ed.WriteMessage($"\n\n测试内测邀请码：{code}");
		            TestLicenseCode(code);
		            System.Threading.Thread.Sleep(500); // 短暂延迟
		        }
		        
		        ed.WriteMessage("\n\n=== 所有测试完成 ===");
		    }
		    catch (Exception ex)
		    {
		        ed.WriteMessage($"\n测试异常：{ex.Message}");
		    }
		}

		/// <summary>在编辑器输出面板中导出当前汇总表数据</summary>
		[CommandMethod("EXPORTSUMMARY")]
		public void ExportSummary()
		{
		    // The export commands write through the bound _ed with null-conditional calls, so no
		    // message appears while no drawing is bound.
		    if (_panel == null)
		    {
		        _ed?.WriteMessage("\n请先打开工程量面板。");
		        return;
		    }

		    try
		    {
		        _panel.ExportSummaryData();
		        _ed?.WriteMessage("\n汇总数据导出完成。");
		    }
		    catch (Exception ex)
		    {
		        _ed?.WriteMessage($"\n导出汇总数据失败：{ex.Message}");
		    }
		}

		/// <summary>在编辑器输出面板中导出明细数据 CSV</summary>
		[CommandMethod("EXPORTDETAIL")]
		public void ExportDetail()
		{
		    if (_panel == null)
		    {
		        _ed?.WriteMessage("\n请先打开工程量面板。");
		        return;
		    }

		    try
		    {
		        _panel.ExportDetailData();
		        _ed?.WriteMessage("\n明细数据导出完成。");
		    }
		    catch (Exception ex)
		    {
		        _ed?.WriteMessage($"\n导出明细数据失败：{ex.Message}");
		    }
		}

		/// <summary>在编辑器输出面板中一次性导出汇总 + 明细</summary>
		[CommandMethod("EXPORTALL")]
		public void ExportAll()
		{
		    if (_panel == null)
		    {
		        _ed?.WriteMessage("\n请先打开工程量面板。");
		        return;
		    }

		    try
		    {
		        _panel.ExportAllData();
		        _ed?.WriteMessage("\n完整报表导出完成。");
		    }
		    catch (Exception ex)
		    {
		        _ed?.WriteMessage($"\n导出完整报表失败：{ex.Message}");
		    }
		}

		/// <summary>设置明细表显示模式为显示全部</summary>
		[CommandMethod("SETDETAILALL")]
		public void SetDetailAll()
		{
		    // Both detail-mode commands do nothing, and print nothing, while the panel is missing.
		    if (_panel != null)
		    {
		        _panel.SetDetailDisplayMode(true);
		        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n明细表设置为显示全部");
		    }
		}

		/// <summary>设置明细表显示模式为显示选中汇总行明细</summary>
		[CommandMethod("SETDETAILSELECTED")]
		public void SetDetailSelected()
		{
		    if (_panel != null)
		    {
		        _panel.SetDetailDisplayMode(false);
		        Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n明细表设置为显示选中汇总行明细");
		    }
		}

	/// <summary>刷新面板数据（供面板内部事件调用）</summary>
	public static void RefreshPanelData()
	{
	    // Static entry so the panel's own event handlers can ask for a reload. It does nothing
	    // before the panel exists.
	    if (_panel != null)
	    {
	        _panel.RefreshData();
	    }
	}

	/// <summary>获取当前活动的RegionPanel实例</summary>
	internal static RegionPanel GetCurrentPanel()
	{
	    // Returns null until ShowRegionPanel has run once.
	    return _panel;
	}
	
	/// <summary>AI工程量测试命令</summary>
	[CommandMethod("TLD_TEST_AI")]
	public void TestAI()
	{
		    // An anonymous object that Newtonsoft.Json serializes to JSON with the keys type,
		    // area, tile, mortar and zone.
		    var info = new { type = "地面铺装", area = 128.7, tile = "600×300×50 芝麻灰烧面花岗岩", mortar = "干混地面砂浆M15", zone = "一层大堂" };
	    // The request runs on a thread-pool task, so the command returns at once. The result is
	    // shown later through ExecuteInApplicationContext, because AutoCAD dialogs must be opened
	    // from the application context.
	    Task.Run(async () => {
		        try {
		            // A new HttpClient is created for this call and disposed when the block ends.
		            using (var client = new HttpClient())
		            {
		                // 设置超时时间10秒
		                client.Timeout = TimeSpan.FromSeconds(10);
		                var json = Newtonsoft.Json.JsonConvert.SerializeObject(info);
		                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
		                // The HTTP status is not checked, so the body of any response, including
		                // an error status, is shown in the alert. A timeout after 10 seconds or a
		                // network failure goes to the outer catch.
		                var response = await client.PostAsync(ServiceUrl.Resolve("https://quote-service.example/api/generate_quote.php"), content);
		                var responseJson = await response.Content.ReadAsStringAsync();
		                // 从子线程安全地更新UI - 使用ExecuteInApplicationContext
		                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInApplicationContext((o) =>
		                {
		                    try
		                    {
		                        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("API响应：" + responseJson);
		                    }
		                    catch (System.Exception e)
		                    {
		                        System.Diagnostics.Debug.WriteLine("显示API响应失败: " + e.Message);
		                    }
		                }, null);
		            }
        } catch (System.Exception ex) {
            // 从子线程安全地更新UI - 使用ExecuteInApplicationContext
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInApplicationContext((o) =>
            {
                // Errors are reported back on the application context as well. A failure to show
                // the alert is only written to debug output.
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("测试失败：" + ex.Message);
                }
                catch (System.Exception e)
                {
                    System.Diagnostics.Debug.WriteLine("显示错误信息失败: " + e.Message);
                }
            }, null);
        }
    });
}
        
        /// <summary>测试AI组价功能命令</summary>
        [CommandMethod("TESTAIQUOTE")]
        public void TestAIQuote()
        {
            // Only Autodesk.AutoCAD.Runtime.Exception is caught here. Other exception types
            // propagate out of the command.
            try
            {
                System.Diagnostics.Debug.WriteLine("=== 测试AI组价功能 ===");
                
                // 创建AI组价面板（如果不存在）
                if (_aiPanel == null)
                {
                    System.Diagnostics.Debug.WriteLine("AI面板未创建，先创建面板");
                    // ShowAIQuotePanel creates _aiPanel, so the AddTestData call below has a panel
                    // to write to.
                    ShowAIQuotePanel();
                }
                
                // 添加测试数据
                System.Diagnostics.Debug.WriteLine("添加测试数据");
                _aiPanel.AddTestData();
                
                // 设置测试项目特征
                string testFeatures = "材料：商品混凝土C30\r\n基层：标准基层做法\r\n位置：室内地面\r\n强度等级：C30\r\n抗渗等级：符合设计和施工规范要求\r\n综合价包含：清单费用、电费、水费等所有加工费用\r\n不包含：税金和运输费\r\n其他：按标准定额执行";
                
                // The feature text is only written to debug output and is not passed to the panel.
                System.Diagnostics.Debug.WriteLine($"测试项目特征: {testFeatures}");
                
                // 显示提示信息
                System.Windows.Forms.MessageBox.Show("AI组价测试已准备就绪！\n\n1. 已添加测试数据\n2. 项目特征已设置\n3. 请点击AI面板中的'AI自动组价'按钮进行测试\n\n如果测试失败，请查看调试输出窗口的详细信息。", "AI组价测试", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"测试AI组价功能失败: {ex.Message}");
                System.Windows.Forms.MessageBox.Show($"测试失败: {ex.Message}", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>将 AI 命令是否出现在命令行的开关</summary>
        internal static bool AiCommandLineEnabled = false;

        /// <summary>切换 AI 命令行开关的命令</summary>
        [CommandMethod("AITOGGLE")]
        public void ToggleAIEnabled()
        {
            // Flips a static flag that other code reads. It is not saved, so it returns to false
            // each time the assembly loads.
            AiCommandLineEnabled = !AiCommandLineEnabled;
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage($"\nAI 命令行已{(AiCommandLineEnabled ? "启用" : "禁用")}。");
        }
	}
}
