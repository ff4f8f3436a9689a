/*
 * Two diagnostic commands that let the user pick one entity and report its XData and its extension
 * dictionary. TL_XDATA_HAS only summarises, listing the registered application names found and the
 * dictionary's entry count. TL_XDATA_DUMP gathers every XData value and every dictionary key into
 * one text block and writes it to the command line at once. Both open the entity read-only inside
 * a transaction and commit it. The dump uses two helpers to label group codes and to print values,
 * including null.
 */
using System;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace WelraVik
{
    /// <summary>
    /// 1. TL_XDATA_HAS   —— 快速检查是否带 XData
    /// 2. TL_XDATA_DUMP  —— 把 XData + ExtensionDictionary 全打印出来
    /// </summary>
    public class DebugXDataCommands
    {
        /* -------------------------------------------------- */
        #region TL_XDATA_HAS
        [CommandMethod("TL_XDATA_HAS", CommandFlags.Modal)]
        public void TL_XDATA_HAS()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor   ed  = doc.Editor;
            Database db  = doc.Database;

            // 选对象
            PromptEntityOptions peo = new PromptEntityOptions("\n选择一个图元检查是否带有XData：");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The as-cast turns a non-entity into null, and returning there disposes the
                // transaction uncommitted, which only drops the read.
                Entity ent = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                if (ent == null) { ed.WriteMessage("\n不是可检查的实体。"); return; }

                // 1. XData
                ResultBuffer rb = ent.XData;
                // The XData getter returns the data of all applications in one buffer, so null
                // means the entity carries none at all.
                if (rb == null)
                {
                    ed.WriteMessage("\n[XData] 没有任何 XData。");
                }
                else
                {
                    bool hasRegApp = false;
                    var sb = new StringBuilder();
                    foreach (TypedValue tv in rb)
                    {
                        // Each 1001 group starts one application's section, so collecting them
                        // lists every application present, e.g. two sections give "A, B".
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName && tv.Value is string)
                        {
                            hasRegApp = true;
                            // The separator goes only between names, never before the first.
                            if (sb.Length > 0) sb.Append(", ");
                            sb.Append((string)tv.Value);
                        }
                    }
                    if (hasRegApp)
                        ed.WriteMessage("\n[XData] 存在。RegApp = {0}", sb.ToString());
                    else
                        ed.WriteMessage("\n[XData] 结果缓冲存在，但未发现 RegApp（异常情况）。");
                }

                // 2. ExtensionDictionary
                bool hasDict = !ent.ExtensionDictionary.IsNull && ent.ExtensionDictionary.IsValid;
                if (hasDict)
                {
                    DBDictionary dict = tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                    // A result that does not open as a DBDictionary is reported as zero records.
                    int cnt = dict != null ? dict.Count : 0;
                    ed.WriteMessage("\n[ExtDict] 存在，记录数：{0}", cnt);
                }
                else
                {
                    ed.WriteMessage("\n[ExtDict] 不存在。");
                }
                tr.Commit();
            }
        }
        #endregion

        /* -------------------------------------------------- */
        #region TL_XDATA_DUMP
        [CommandMethod("TL_XDATA_DUMP", CommandFlags.Modal)]
        public void TL_XDATA_DUMP()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor   ed  = doc.Editor;
            Database db  = doc.Database;

            PromptEntityOptions peo = new PromptEntityOptions("\n选择一个图元导出XData：");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity ent = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                if (ent == null) { ed.WriteMessage("\n不是可检查的实体。"); return; }

                var sb = new StringBuilder();
                sb.AppendLine("—— XData Dump ——");

                // ---------- 1. XData ----------
                ResultBuffer rb = ent.XData;
                if (rb == null)
                {
                    sb.AppendLine("无 XData。");
                }
                else
                {
                    string regApp = null;          // 记住 RegApp 名
                    foreach (TypedValue tv in rb)
                    {
                        int    code = tv.TypeCode;
                        object val  = tv.Value;

                        // An application name starts a new section and is printed as a header
                        // line, while the values that follow are indented under it.
                        if (code == (int)DxfCode.ExtendedDataRegAppName && val is string appName)
                        {
                            regApp = appName;
                            sb.AppendLine($"[RegApp] {appName}");
                        }
                        else
                        {
                            // Other values show their code, a label and text, e.g. a 1000 string
                            // prints as "  (1000) AsciiString = text".
                            sb.AppendLine($"  ({code}) {XDataCodeName(code)} = {ValueToString(val)}");
                        }
                    }
                }

                // ---------- 2. ExtensionDictionary ----------
                if (!ent.ExtensionDictionary.IsNull && ent.ExtensionDictionary.IsValid)
                {
                    DBDictionary dict = tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                    sb.AppendLine("—— ExtensionDictionary ——");
                    if (dict != null)
                    {
                        foreach (DBDictionaryEntry entry in dict)
                        {
                            // entry.Value is the ObjectId of the stored object, printed as the id,
                            // not as the object's contents.
                            sb.AppendLine($"  Key: {entry.Key} -> {entry.Value}");
                        }
                    }
                }

                // The whole dump is written in one call. Passing it as an argument keeps braces
                // inside values from being read as format placeholders.
                ed.WriteMessage("\n{0}", sb.ToString());
                tr.Commit();
            }
        }

        #endregion

        /* -------------------------------------------------- */
        #region Helper
        private static string XDataCodeName(int code)
        {
            // Maps the common XData group codes to labels; any code not listed is labelled "Code".
            switch (code)
            {
                case 1000: return "AsciiString";
                case 1001: return "RegAppName";
                case 1002: return "Begin/End";
                case 1003: return "LayerName";
                case 1004: return "BinaryChunk";
                case 1005: return "Handle";
                case 1040: return "Real";
                case 1041: return "Distance";
                case 1042: return "Scale";
                case 1070: return "Int16";
                case 1071: return "Int32";
                default: return "Code";
            }
        }

        private static string ValueToString(object val)
        {
            // Null becomes the text "null"; any other value uses its own ToString.
            if (val == null) return "null";
            return val.ToString();
        }
        #endregion
    }
}
