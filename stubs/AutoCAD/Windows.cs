// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Windows, Autodesk.Windows, Autodesk.AutoCAD.GraphicsInterface):
// not the real library. A PaletteSet is a plain tool window holding the plug-in's control. The ribbon is WPF in
// AutoCAD and is not rebuilt: its types are plain classes so the plug-in compiles, and ComponentManager.Ribbon stays null.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows
{
    [Flags] public enum PaletteSetStyles { NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, Snappable = 16, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128 }
    [Flags] public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    public class PaletteSet : IDisposable
    {
        private readonly System.Windows.Forms.Form _window;
        private readonly System.Windows.Forms.TabControl _tabs = new System.Windows.Forms.TabControl { Dock = System.Windows.Forms.DockStyle.Fill };

        public PaletteSet(string name)
        {
            Name = name;
            _window = new System.Windows.Forms.Form
            {
                Text = name, FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow, ShowInTaskbar = false,
                Width = 420, Height = 600,
            };
            _window.Controls.Add(_tabs);
            _window.FormClosing += (s, e) => { if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing) { e.Cancel = true; _window.Hide(); } };
        }

        public string Name { get; set; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        /// <summary>
        /// Dock and DockEnabled are only stored here: the window floats and never docks, unlike an
        /// AutoCAD palette set.
        /// </summary>
        public DockSides Dock { get; set; }
        public int Count => _tabs.TabPages.Count;
        public Size Size
        {
            get => _window.Size;
            set => _window.Size = new Size(value.Width > 0 ? value.Width : _window.Width, value.Height > 0 ? value.Height : _window.Height);
        }
        public bool Visible
        {
            get => _window.Visible;
            set { if (value) _window.Show(); else _window.Hide(); }
        }

        public void Add(string name, System.Windows.Forms.Control control)
        {
            var page = new System.Windows.Forms.TabPage(name);
            control.Dock = System.Windows.Forms.DockStyle.Fill;
            page.Controls.Add(control);
            _tabs.TabPages.Add(page);
        }

        public void Activate(int index) { if (index < _tabs.TabPages.Count) _tabs.SelectedIndex = index; }
        public void Dispose() => _window.Dispose();
    }
}

namespace Autodesk.Windows
{
    public class RibbonItemEventArgs : EventArgs { public object Item { get; set; } }

    public static class ComponentManager
    {
        /// <summary>Always null here: the ribbon is WPF and is not rebuilt.</summary>
        public static RibbonControl Ribbon => null;
        /// <summary>
        /// Handlers are dropped here and the event is never raised, whereas AutoCAD raises it as
        /// ribbon items are created.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized { add { } remove { } }
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        /// <summary>
        /// Null here, whereas AutoCAD's WPF ribbon gives the dispatcher of its UI thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher => null;
        public RibbonTab FindTab(string id) => Tabs.Find(t => t.Id == id);
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsVisible { get; set; }
        public bool IsActive { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel { public RibbonPanelSource Source { get; set; } }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItem
    {
        public string Text { get; set; }
        public string Id { get; set; }
        public bool ShowText { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public RibbonItemSize Size { get; set; }
        public object Tag { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }

    public class RibbonSplitButton : RibbonButton
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
        public RibbonButton Current { get; set; }
    }

    public class RibbonSeparator : RibbonItem { }
    public class RibbonRowBreak : RibbonItem { }
}

namespace Autodesk.AutoCAD.GraphicsInterface { internal class Placeholder { } }
