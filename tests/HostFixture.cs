using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using AutoCADHost;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RegionToolkit.Tests
{
    /// <summary>The host program with the plug-in loaded, run on one UI thread for the whole test run.</summary>
    public class HostFixture : IDisposable
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static readonly Thread UiThread;

        static HostFixture()
        {
            var started = new ManualResetEventSlim();
            var printed = new System.Text.StringBuilder();
            UiThread = new Thread(() =>
            {
                Host.InputEnded = true;
                Action<string> record = t => printed.Append(t);
                Host.Printed += record;
                Host.Start(typeof(RegionCommands).Assembly);
                // the first Idle schedules start-up commands on timers (REGIONPANEL after 800 ms): let them run before any test
                for (var until = DateTime.Now.AddSeconds(1.5); DateTime.Now < until; Thread.Sleep(10)) Host.Run();
                Host.Printed -= record;
                started.Set();
                while (true)
                {
                    if (Work.TryTake(out var action, 10)) action();
                    Application.DoEvents();
                }
            }) { IsBackground = true };
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            started.Wait();
            StartOutput = printed.ToString();
        }

        /// <summary>What the host printed from its start until the commands the plug-in scheduled at start had run.</summary>
        public static string StartOutput { get; private set; }

        /// <summary>Runs f on the host's UI thread and waits for it.</summary>
        public static T Ui<T>(Func<T> f)
        {
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() => { try { result = f(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("the host's UI thread did not answer");
            }
            if (error != null) throw new AggregateException(error);
            return result;
        }

        public static void Ui(Action a) => Ui(() => { a(); return 0; });

        public void Dispose() { }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }

    /// <summary>Each test starts from an empty model space.</summary>
    [Collection("host")]
    public abstract class HostTest
    {
        protected HostTest()
        {
            Unlicensed();
            HostFixture.Ui(() =>
            {
                Host.Run();
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead))
                        tr.GetObject(id, OpenMode.ForWrite).Erase();
                    tr.Commit();
                }
            });
        }

        protected static Database Db => CoreApp.DocumentManager.MdiActiveDocument.Database;

        /// <summary>Types the lines into the host and returns what it printed.</summary>
        protected static string Run(params string[] lines) => HostFixture.Ui(() => Host.Run(lines));

        /// <summary>
        /// Types the lines while answering every modal dialog they open (a MessageBox or a form): answer gets the
        /// dialog on the UI thread, may fill it in, and returns the result that closes it. The output holds each
        /// dialog's text as "[对话框] ...".
        /// </summary>
        protected static string RunAnswering(Func<Form, DialogResult> answer, params string[] lines) => Answering(answer, () => Host.Run(lines));

        /// <summary>
        /// Does act on the UI thread answering every modal dialog as RunAnswering does, then goes on answering until
        /// done() holds (at most 30 s), for work that continues after act returns (an awaited request).
        /// </summary>
        protected static string Answering(Func<Form, DialogResult> answer, Func<string> act, Func<bool> done = null) => HostFixture.Ui(() =>
        {
            var seen = new HashSet<Form>();
            var texts = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Modal || !seen.Add(form)) continue;
                    texts.Add("[对话框] " + DialogText(form));
                    form.DialogResult = answer(form);
                }
            };
            timer.Start();
            try
            {
                var printed = act();
                for (var end = DateTime.Now.AddSeconds(30); done != null && !done() && DateTime.Now < end; Thread.Sleep(10))
                    Application.DoEvents();
                return printed + "\n" + string.Join("\n", texts);
            }
            finally { timer.Dispose(); }
        });

        /// <summary>A MessageBox's caption and message, or a form's caption and the texts of its controls.</summary>
        protected static string DialogText(Form form)
        {
            var message = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (message != null) return form.Text + "：" + message.GetValue(form);
            IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
            return form.Text + "：" + string.Join(" ", All(form).Select(c => c.Text).Where(t => !string.IsNullOrEmpty(t)));
        }

        /// <summary>The entities of model space of type T, read in a transaction of their own.</summary>
        protected static List<T> Entities<T>() where T : Entity => HostFixture.Ui(() =>
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var list = ((BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
                tr.Commit();
                return list;
            }
        });

        /// <summary>Puts LicenseChecker into the state a successful activation leaves (status, code, expiry, features).</summary>
        protected static void Licensed(string features = "Area,Length,Query")
        {
            LicenseChecker.UpdateStatus(LicenseStatus.Valid, "TEST-CODE", DateTime.Now.AddDays(30));
            typeof(LicenseChecker).GetMethod("ParseFeatures", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { features });
        }

        protected static void Unlicensed() => LicenseChecker.UpdateStatus(LicenseStatus.NotLicensed);

        /// <summary>Draws a closed polyline through the points with the host's PLINE and returns its handle.</summary>
        protected static string Rectangle(double x, double y, double w, double h)
        {
            Run("PLINE", $"{x},{y}", $"{x + w},{y}", $"{x + w},{y + h}", $"{x},{y + h}", "C");
            return Entities<Polyline>().Last().Handle.ToString();
        }
    }
}
