using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AutoCADHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using MyRibbonInit;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RegionToolkit.Tests
{
    public class StartUpAndRibbonTests : HostTest
    {
        [Fact]
        public void HostStartInitialisesEveryApplicationAndShowsTheQuantityPalette()
        {
            Assert.DoesNotContain("Initialize 失败", HostFixture.StartOutput);
            Assert.Contains("命令: REGIONPANEL", HostFixture.StartOutput);   // scheduled on the first Idle
            Assert.True(HostFixture.Ui(() => RegionPanelTests.Palette.Visible));
            Assert.True(HostFixture.Ui(() =>
            {
                // REGION_NAME must already be registered by the start, since the named regions
                // made in other tests carry XData under it.
                using (var tr = Db.TransactionManager.StartTransaction())
                    return ((RegAppTable)tr.GetObject(Db.RegAppTableId, OpenMode.ForRead)).Has("REGION_NAME");
            }));
        }

        [Fact]
        public void RibbonCommandsRunTheirNoRibbonPaths()
        {
            Assert.Contains("Ribbon对象=False Tabs=-1 HasMyTab=False", Run("RBDIAG"));
            Assert.DoesNotContain("出错", Run("INITRIBBON"));
            HostFixture.Ui(() => CoreApp.SetSystemVariable("RIBBONSTATE", (short)0));  // the ribbon closed: the code sends RIBBON
            var output = Run();   // Idle: the code schedules RIBBON on a 50 ms timer
            // Waiting past the 50 ms timer lets the next Run pick up the RIBBON command the timer
            // sends.
            System.Threading.Thread.Sleep(100);
            Assert.Contains("命令: _.RIBBON", output + Run());
            Assert.Contains("RIBBONSTATE=1", Run("RBDIAG"));
        }

        [Fact]
        public void EveryRibbonButtonSendsACommandTheDocumentRuns()
        {
            var ribbon = new RibbonControl();   // a stand-in ribbon only to build the tab the code builds and press its buttons
            // InitRibbon is a non-public instance method, so it is reached by reflection using its
            // exact RibbonControl parameter.
            typeof(MyCommands).GetMethod("InitRibbon", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(RibbonControl) }, null)
                .Invoke(new MyCommands(), new object[] { ribbon });
            IEnumerable<RibbonButton> Buttons(IEnumerable<RibbonItem> items) => items.OfType<RibbonButton>()
                .SelectMany(b => b is RibbonSplitButton s ? Buttons(s.Items) : new[] { b }).Where(b => b.CommandHandler != null);
            var buttons = Buttons(ribbon.Tabs.Single().Panels.SelectMany(p => p.Source.Items)).ToList();
            Assert.Equal(17, buttons.Count);
            foreach (var b in buttons)
            {
                // Any dialog a command opens is answered with Cancel, so every button finishes
                // within one Run.
                var output = Answering(f => DialogResult.Cancel, () => { b.CommandHandler.Execute(null); return Host.Run(); });
                // The command a handler sends is read from its private _command field, so its echo
                // can be found in the output.
                var command = ((string)typeof(MyCommands.RibbonCommandHandler).GetField("_command", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(b.CommandHandler));
                Assert.Contains("命令: " + command, output);
                Assert.DoesNotContain("出错", output);
                Assert.DoesNotContain("未知命令", output);
            }
        }
    }
}
