/*
 * Provides a fixed-size, topmost dialog that shows a waiting message, a shortened preview of the
 * prompt and a marquee bar. Its button cancels the CancellationTokenSource supplied by the caller.
 * The form does not close or dispose itself, so the caller decides when to close it and owns the
 * token source. LicenseResponse holds four string fields of a license check reply.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Label = System.Windows.Forms.Label;
using ProgressBar = System.Windows.Forms.ProgressBar;
using Button = System.Windows.Forms.Button;
using SysRect = System.Drawing.Rectangle;

namespace RegionToolkit
{
    // 等待窗
    class WaitForm : Form
    {
        private readonly Label _lbl;
        private readonly Label _lblQ;
        private readonly ProgressBar _bar;
        private readonly Button _btnCancel;
        /// <summary>
        /// Supplied by the caller and shared with the waiting work; the form only calls Cancel on
        /// it.
        /// </summary>
        private readonly CancellationTokenSource _cts;

        /// <summary>
        /// Throws ArgumentNullException for a null token source. An empty or blank title falls back
        /// to the default caption.
        /// </summary>
        public WaitForm(string title, string promptPreview, CancellationTokenSource cts)
        {
            _cts = cts ?? throw new ArgumentNullException(nameof(cts));

            Text = string.IsNullOrWhiteSpace(title) ? "请稍候" : title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; TopMost = true;
            Width = 420; Height = 200;

            _lbl = new Label
            {
                AutoSize = false,
                Text = "AI 正在思考，请稍候…",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 38,
                TextAlign = ContentAlignment.MiddleCenter
            };

            _lblQ = new Label
            {
                AutoSize = false,
                Text = "问句预览： " + Truncate(promptPreview, 80),
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new System.Windows.Forms.Padding(12, 2, 12, 8)
            };

            _bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Top, Height = 30, MarqueeAnimationSpeed = 30 };

            _btnCancel = new Button { Text = "取消等待", Dock = DockStyle.Bottom, Height = 36 };
            // The button disables itself so that repeated clicks are ignored. Exceptions from
            // Cancel, such as those raised by an already-disposed source, are swallowed.
            _btnCancel.Click += (s, e) => { _btnCancel.Enabled = false; _btnCancel.Text = "正在取消…"; try { _cts.Cancel(); } catch { } };

            // WinForms docks controls in reverse order of addition, so the last one added sits on
            // top. The result, from top to bottom, is _lbl, _lblQ and _bar, then the fill panel,
            // with the button docked at the bottom.
            var pnl = new Panel { Dock = DockStyle.Fill };
            Controls.Add(pnl);
            Controls.Add(_btnCancel);
            Controls.Add(_bar);
            Controls.Add(_lblQ);
            Controls.Add(_lbl);
        }

        /// <summary>
        /// Null or empty input gives an empty string. A 100-character string is cut to its first 80
        /// characters plus an ellipsis.
        /// </summary>
        static string Truncate(string s, int max) => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s.Substring(0, max) + "…");
  
    }

    /// <summary>表示许可验证接口的响应实体。</summary>
    public class LicenseResponse
    {
        /// <summary>
        /// Every field is kept as a raw string, so any parsing of Expire or Features happens in the
        /// caller.
        /// </summary>
        public string Status { get; set; }
        public string Expire { get; set; }
        public string Message { get; set; }
        public string Features { get; set; }
    }    
}
