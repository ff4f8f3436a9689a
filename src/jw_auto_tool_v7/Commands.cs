/*
 * Takes the selected lines, arcs, polylines, circles and ellipses, optionally clones them in
 * place, then moves them so their ends meet in chains and hands them to JOIN. Each object becomes
 * a MyEntity that caches its start and end from GetStartPoint and GetEndPoint. Those two are
 * called again after every move so the cache stays current. The snapping pass grows a chain from
 * each unused object: it pulls in an unused object whose endpoint lies within a flat XY distance
 * of the chain's ends and marks it Used, so it is moved at most once. After commit the worked
 * objects become the implied selection and JOIN is queued.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace jw_auto_tool_v7
{
    public class Commands
    {
        [CommandMethod("CopySelectedInPlace")]
        public void CopySelectedInPlace()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 1. 让用户先选好要处理的对象集
            PromptSelectionResult psr = ed.GetSelection();
            if (psr.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n请选择要复制的对象。");
                return;
            }
            ObjectId[] originalIds = psr.Value.GetObjectIds();
            if (originalIds.Length == 0)
            {
                ed.WriteMessage("\n未选择任何对象。");
                return;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // ==== 2. 准备 ModelSpace ====
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                // ==== 3. 询问用户是否 “复制 + 移动”；默认复制 ====
                PromptKeywordOptions pko = new PromptKeywordOptions("\n是否复制所选对象？ [是Y/否N] <Y>: ");
                pko.Keywords.Add("Y");
                pko.Keywords.Add("N");
                pko.AllowNone = true;                     // 允许直接回车
                PromptResult prY = ed.GetKeywords(pko);

                // Esc ends the command here; leaving the using block without Commit discards the
                // transaction, and nothing has been changed yet.
                if (prY.Status != PromptStatus.OK && prY.Status != PromptStatus.None) return;
                bool doClone = (prY.StringResult != "N");        // 直接回车 → "" ≠ "N" → true；N → false

                // ==== 4. 建“副本非复制”均可继续用的统一表 ====
                // 现场 workingEnts 始终指向“正在被操作/对齐”的各实体
                List<MyEntity> workingEnts = new List<MyEntity>();
                List<ObjectId> newIds = new List<ObjectId>();

                // 4-A 遍历原选择
                foreach (ObjectId oid in originalIds)
                {
                    // Originals need write access only when they are moved themselves; in clone
                    // mode they are only read and the copies are moved instead.
                    Entity entOriginal = tr.GetObject(oid, doClone ? OpenMode.ForRead : OpenMode.ForWrite) as Entity;
                    if (entOriginal == null) continue;

                    Entity entWork;
                    if (doClone)
                    {
                        // ----- 4-B 克隆 -----
                        entWork = entOriginal.Clone() as Entity;
                        ms.AppendEntity(entWork);
                        tr.AddNewlyCreatedDBObject(entWork, true);
                    }
                    else
                    {
                        // ----- 4-C 非克隆：直接拿原实体来对齐 -----
                        entWork = entOriginal;
                    }
                    Point3d s3d = GetStartPoint(entWork, ed);
                    Point3d e3d = GetEndPoint(entWork, ed);

                    // Both points at the origin is the fallback GetStartPoint and GetEndPoint
                    // return for types they do not handle, so such an object is skipped.
                    if (s3d == Point3d.Origin && e3d == Point3d.Origin)
                    {
                        ed.WriteMessage($"\n警告: 不支持的实体类型 - ID: {oid}");
                        if (doClone) entWork.Erase();   // 已加入模型空间的克隆体删掉，免得叠在原对象上
                        continue;
                    }

                    MyEntity me = new MyEntity()
                    {
                        Entity = entWork,
                        Id = entWork.ObjectId,
                        Start = s3d,
                        End = e3d,
                        Used = false
                    };

                    // 保存到 workingEnts
                    workingEnts.Add(me);
                    // 新创建或者刚克隆的都有一个 ObjectId
                    newIds.Add(entWork.ObjectId);
                }

                // ==== 5. 平面最小距离对齐 ====
                double snapLimit = 100.0;               // 仅 2D 平面距离 < 100 unit 的端点才会合并
                // Caps the number of moves at twice the object count; with 3 objects at most 6
                // displacements are made before both loops stop.
                int pairs = workingEnts.Count * 2;
                int totalTransform = 0;

                for (int i = 0; i < workingEnts.Count; i++)
                {
                    if (workingEnts[i].Used) continue;
                    if (totalTransform >= pairs) break;

                    MyEntity cur1 = workingEnts[i];
                    cur1.Used = true;                      // 先标记：cur1 已参与过矫正，不应再被后续视为“候选”

                    bool Restart = true;                 // 是否要对 cur1 做迭代
                    while (Restart && totalTransform < pairs)
                    {
                        Restart = false;
                        Point3d curEnd = cur1.End;

                        // Objects are tried in list order and, within one object, the four
                        // endpoint pairs in candidate order; the first pair under snapLimit is
                        // taken even if a later pair is closer.
                        for (int j = 0; j < workingEnts.Count; j++)
                        {
                            if (workingEnts[j].Used || j == i) continue;

                            MyEntity cur2 = workingEnts[j];
                            // Read two at a time: k=0 and k=2 join cur2 to the chain's free end,
                            // k=4 and k=6 join it to cur1's start, and at k=2 and k=6 the point
                            // that moves is cur2.End.
                            Point3d[] candidates = new Point3d[]
                            {
                        curEnd,       cur2.Start,
                        curEnd,       cur2.End,
                        cur1.Start,   cur2.Start,
                        cur1.Start,   cur2.End,
                            };

                            for (int k = 0; k < candidates.Length; k += 2)
                            {
                                Point3d p = candidates[k];
                                Point3d q = candidates[k + 1];

                                // Only X and Y count toward the limit, but disp is a full 3D
                                // vector, so Z is matched too: p (10,0,0) and q (12,3,5) are 3.6
                                // apart in plan, under 100, and cur2 moves by (-2,-3,-5).
                                double distXY = FlatDistance(p, q);
                                if (distXY < snapLimit)
                                {
                                    // “真实平移量”方向：把“要移动”实体上的那个点从 q 移到 p 的位置
                                    Vector3d disp = p - q;
                                    cur2.Entity.TransformBy(Matrix3d.Displacement(disp));
                                    totalTransform++;

                                    // ==== 关键：变换完成后再“立刻”取最新的 Start/End ====
                                    cur2.Start = GetStartPoint(cur2.Entity, ed);
                                    cur2.End = GetEndPoint(cur2.Entity, ed);
                                    // 移到接点上的是 cur2 的终点时对调，让 End 仍是链的自由端，下一步先试它而不是接点
                                    if (k == 2 || k == 6) { Point3d t = cur2.Start; cur2.Start = cur2.End; cur2.End = t; }

                                    // Marking cur2 Used keeps it out of every later chain;
                                    // MyEntity is a class, so the list entry and cur1 are the same
                                    // object.
                                    cur2.Used = true;
                                    workingEnts[j] = cur2;
                                    cur1 = cur2;           // 把刚才那根“移进来”的当 cur1，下一步仍围绕它再做拼

                                    // cur1 的端点也变了，跳出内层循环，外层重新计算 curEnd
                                    Restart = true;
                                    break;
                                }
                            }

                            if (Restart) break;
                        }
                    }
                }

                ed.WriteMessage($"\n共处理 {workingEnts.Count} 个对象，执行了 {totalTransform} 次对齐操作。");
                

                tr.Commit();
                // 让下一步的 JOIN 能选中这些对象：直接用 SetImpliedSelection（无对话框）
                doc.Editor.SetImpliedSelection(newIds.ToArray());
                // JOIN is queued, so it starts only after this command has returned and takes the
                // implied selection set above; in non-clone mode newIds holds the originals' Ids.
                // The remaining arguments activate the document, do not wrap up an inactive
                // document and do not echo the command.
                doc.SendStringToExecute("_.JOIN\n", true, false, false);
            }
        }

        /// <summary>
        /// Planar distance with Z dropped: (0,0,0) and (3,4,100) are 5 apart.
        /// </summary>
        private double FlatDistance(Point3d pt1, Point3d pt2)
        {
            Point2d p1 = new Point2d(pt1.X, pt1.Y);
            Point2d p2 = new Point2d(pt2.X, pt2.Y);
            return p1.GetDistanceTo(p2);
        }
        /// <summary>
        /// Gives a line or arc start, a polyline's first vertex, a point on a circle, or an
        /// ellipse's point at its start parameter. Any other type gets a warning and the origin.
        /// </summary>
        private Point3d GetStartPoint(Entity ent, Editor ed)
        {
            switch (ent)
            {
                case Line line:
                    return line.StartPoint;

                case Arc arc:
                    return arc.StartPoint;

                case Polyline poly:
                    return poly.GetPoint3dAt(0);

                // For center (0,0,0) and radius 5 this is (5,0,0), and GetEndPoint gives (-5,0,0),
                // so a circle offers two snap points across its diameter.
                case Circle circle:
                    // 圆没有单一端点，可以返回某一特定点，如圆心加半径向量的起点
                    return new Point3d(circle.Center.X + circle.Radius, circle.Center.Y, circle.Center.Z);

                case Ellipse ellipse:
                    // 椭圆（弧）取起始参数处的点；整椭圆起点与终点重合
                    return ellipse.GetPointAtParameter(ellipse.StartParam);

                default:
                    ed?.WriteMessage($"\n警告: 无法获取起点的实体类型: {ent.GetType().Name}");
                    return Point3d.Origin; // 返回原点作为默认值
            }
        }

        private Point3d GetEndPoint(Entity ent, Editor ed)
        {
            switch (ent)
            {
                case Line line:
                    return line.EndPoint;

                case Arc arc:
                    return arc.EndPoint;

                case Polyline poly:
                    return poly.GetPoint3dAt(poly.NumberOfVertices - 1);

                case Circle circle:
                    // 圆没有单一端点，可以返回某一特定点，如圆心减半径向量的终点
                    return new Point3d(circle.Center.X - circle.Radius, circle.Center.Y, circle.Center.Z);

                case Ellipse ellipse:
                    // 椭圆（弧）取终止参数处的点；整椭圆起点与终点重合
                    return ellipse.GetPointAtParameter(ellipse.EndParam);

                default:
                    ed?.WriteMessage($"\n警告: 无法获取终点的实体类型: {ent.GetType().Name}");
                    return Point3d.Origin; // 返回原点作为默认值
            }
        }

        /// <summary>
        /// One working object: the entity, its cached Start and End, which the snapping loop
        /// rewrites after each move and may swap, and Used, set once it has seeded or joined a
        /// chain.
        /// </summary>
        private class MyEntity
        {
            public Entity Entity { get; set; }
            public ObjectId Id { get; set; }
            public Point3d Start { get; set; }
            public Point3d End { get; set; }
            public bool Used { get; set; }
        }
    }
}
