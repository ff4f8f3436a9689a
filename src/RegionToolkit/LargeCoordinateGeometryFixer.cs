/*
 * Takes a loop of curves and, when any curve endpoint has an X or Y magnitude above one million,
 * tries three replacements in turn, keeping the first that returns a collection. The first shifts
 * copies toward the mean of all endpoints, checks that the loop still closes, then moves them
 * back; the second clones the curves with near-duplicate polyline vertices removed and checks
 * closure; the third replaces the whole loop with four lines along its bounding box. Each
 * replacement holds newly created curves that are not in any database. When no check applies or
 * every step fails, the same collection instance that was passed in is returned with wasFixed
 * false.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
namespace RegionToolkit
{
    /// <summary>
    /// 大坐标几何体专用修复器 - 解决高坐标值几何体创建Region失败的问题
    /// </summary>
    public static class LargeCoordinateGeometryFixer
    {
        /// <summary>
        /// Compared strictly against the absolute X or Y of curve endpoints: 1,000,000.5 counts as
        /// large, exactly 1,000,000 does not; Z is never tested.
        /// </summary>
        public const double LARGE_COORDINATE_THRESHOLD = 1000000.0; // 100万，作为大坐标的阈值

        /// <summary>
        /// 检测并修复大坐标几何体
        /// </summary>
        /// <param name="originalLoop">原始曲线集合</param>
        /// <param name="wasFixed">输出：是否进行了修复</param>
        /// <returns>修复后的曲线集合，失败返回原始集合</returns>
        public static DBObjectCollection FixLargeCoordinateGeometry(DBObjectCollection originalLoop, out bool wasFixed)
        {
            // wasFixed turns true only on a branch that returns a new collection.
            wasFixed = false;
            
            try
            {
                // 检查是否包含大坐标
                if (!IsLargeCoordinateGeometry(originalLoop))
                {
                    return originalLoop; // 不是大坐标几何体，直接返回
                }
                
                // 方法1: 坐标归一化变换
                DBObjectCollection normalized = TryCoordinateNormalization(originalLoop);
                if (normalized != null)
                {
                    wasFixed = true;
                    return normalized;
                }
                
                // 方法2: 精度提升算法
                DBObjectCollection precisionEnhanced = TryPrecisionEnhancement(originalLoop);
                if (precisionEnhanced != null)
                {
                    wasFixed = true;
                    return precisionEnhanced;
                }
                
                // 方法3: 简化几何体算法
                DBObjectCollection simplified = TrySimplifiedGeometry(originalLoop);
                if (simplified != null)
                {
                    wasFixed = true;
                    return simplified;
                }
                
                // The third step returns null only if building its box throws, so this line is
                // reached mostly through that case.
                return originalLoop; // 所有方法都失败，返回原始集合
            }
            catch
            {
                // Any exception falls back to the input collection unchanged.
                return originalLoop;
            }
        }
        
        /// <summary>
        /// 检查是否包含大坐标
        /// </summary>
        private static bool IsLargeCoordinateGeometry(DBObjectCollection loop)
        {
            try
            {
                // Only start and end points are tested, not interior polyline vertices or arc
                // midpoints, and non-curve objects are ignored; the first large endpoint returns
                // true at once.
                foreach (DBObject obj in loop)
                {
                    if (obj is Curve curve)
                    {
                        Point3d startPt = curve.StartPoint;
                        Point3d endPt = curve.EndPoint;
                        
                        if (Math.Abs(startPt.X) > LARGE_COORDINATE_THRESHOLD ||
                            Math.Abs(startPt.Y) > LARGE_COORDINATE_THRESHOLD ||
                            Math.Abs(endPt.X) > LARGE_COORDINATE_THRESHOLD ||
                            Math.Abs(endPt.Y) > LARGE_COORDINATE_THRESHOLD)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                // A throw while reading points counts as not large, so the input is returned
                // untouched.
                return false;
            }
        }
        
        /// <summary>
        /// 方法1: 坐标归一化变换
        /// </summary>
        private static DBObjectCollection TryCoordinateNormalization(DBObjectCollection originalLoop)
        {
            try
            {
                // 计算几何中心点
                Point3d centerPoint = CalculateGeometryCenter(originalLoop);
                
                // 创建变换后的几何体集合
                DBObjectCollection normalizedLoop = new DBObjectCollection();
                
                // Non-curve objects are left out of the new collection.
                foreach (DBObject obj in originalLoop)
                {
                    if (obj is Curve originalCurve)
                    {
                        // NormalizeCurve returns null when it fails, so the new collection holds
                        // only newly created curves.
                        Curve normalizedCurve = NormalizeCurve(originalCurve, centerPoint);
                        if (normalizedCurve != null)
                        {
                            normalizedLoop.Add(normalizedCurve);
                        }
                    }
                }
                
                // 验证归一化后的几何体是否有效
                if (IsValidGeometry(normalizedLoop))
                {
                    // 验证后移回原位（多段线只平移了XY），曲线仍在原始位置
                    foreach (Curve curve in normalizedLoop)
                    {
                        // The validity test ran on the shifted copies; this moves them back before
                        // they are returned as a new collection.
                        curve.TransformBy(Matrix3d.Displacement(curve is Polyline
                            ? new Vector3d(centerPoint.X, centerPoint.Y, 0) : centerPoint.GetAsVector()));
                    }
                    return normalizedLoop;
                }
                
                // On failure the copies are disposed, and the caller moves on to the next step
                // with the originals untouched.
                foreach (DBObject obj in normalizedLoop) obj.Dispose();
                return null;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// 方法2: 精度提升算法
        /// </summary>
        private static DBObjectCollection TryPrecisionEnhancement(DBObjectCollection originalLoop)
        {
            try
            {
                // Each entry is a fresh clone, so the input loop is never modified.
                DBObjectCollection enhanced = new DBObjectCollection();
                
                foreach (DBObject obj in originalLoop)
                {
                    if (obj is Curve originalCurve)
                    {
                        // EnhanceCurvePrecision also returns null on failure, so the result holds
                        // only clones.
                        Curve enhancedCurve = EnhanceCurvePrecision(originalCurve);
                        if (enhancedCurve != null)
                        {
                            enhanced.Add(enhancedCurve);
                        }
                    }
                }
                
                // The same closure test as the first step decides whether the clones are used.
                if (IsValidGeometry(enhanced))
                {
                    return enhanced;
                }
                
                foreach (DBObject obj in enhanced) obj.Dispose();
                return null;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// 方法3: 简化几何体算法
        /// </summary>
        private static DBObjectCollection TrySimplifiedGeometry(DBObjectCollection originalLoop)
        {
            try
            {
                // 计算几何体的边界框
                Extents3d boundingBox = CalculateBoundingBox(originalLoop);
                
                // 创建简化的矩形区域
                DBObjectCollection simplified = CreateRectangleFromBoundingBox(boundingBox);
                
                // The rectangle is returned without a closure test; for curves spanning X
                // 1,000,010 to 1,000,050 and Y 20 to 80 it is four lines through (1000010,20),
                // (1000050,20), (1000050,80) and (1000010,80).
                return simplified;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// 计算几何中心点
        /// </summary>
        private static Point3d CalculateGeometryCenter(DBObjectCollection loop)
        {
            try
            {
                // Each curve adds its two endpoints, so the result is the mean of endpoints, not
                // an area centroid: lines (0,0)-(10,0) and (10,0)-(10,4) give sums X 30 and Y 4
                // over 4 points, center (7.5, 1).
                double sumX = 0, sumY = 0, sumZ = 0;
                int count = 0;
                
                foreach (DBObject obj in loop)
                {
                    if (obj is Curve curve)
                    {
                        sumX += curve.StartPoint.X + curve.EndPoint.X;
                        sumY += curve.StartPoint.Y + curve.EndPoint.Y;
                        sumZ += curve.StartPoint.Z + curve.EndPoint.Z;
                        count += 2;
                    }
                }
                
                if (count > 0)
                {
                    return new Point3d(sumX / count, sumY / count, sumZ / count);
                }
                
                // With no curves the origin is returned, so the shift is zero.
                return Point3d.Origin;
            }
            catch
            {
                return Point3d.Origin;
            }
        }
        
        /// <summary>
        /// 归一化单个曲线
        /// </summary>
        private static Curve NormalizeCurve(Curve originalCurve, Point3d centerPoint)
        {
            try
            {
                // Only the two endpoints are carried over; every other property of the result is
                // that of a new Line.
                if (originalCurve is Line line)
                {
                    Point3d newStart = NormalizePoint(line.StartPoint, centerPoint);
                    Point3d newEnd = NormalizePoint(line.EndPoint, centerPoint);
                    
                    return new Line(newStart, newEnd);
                }
                else if (originalCurve is Polyline polyline)
                {
                    // The clone keeps bulges, widths and the closed flag; only vertex XY is
                    // replaced, and SetPointAt takes a Point2d, so the Z from NormalizePoint is
                    // dropped and the elevation stays as cloned.
                    Polyline newPolyline = (Polyline)polyline.Clone();
                    
                    for (int i = 0; i < newPolyline.NumberOfVertices; i++)
                    {
                        Point3d originalVertex = newPolyline.GetPoint3dAt(i);
                        Point3d normalizedVertex = NormalizePoint(originalVertex, centerPoint);
                        newPolyline.SetPointAt(i, new Point2d(normalizedVertex.X, normalizedVertex.Y));
                    }
                    
                    return newPolyline;
                }
                
                // Curves other than Line and Polyline, such as arcs, are cloned and moved by the
                // same offset, so a mixed loop stays connected.
                Curve movedCurve = (Curve)originalCurve.Clone();
                movedCurve.TransformBy(Matrix3d.Displacement(-centerPoint.GetAsVector()));
                return movedCurve;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// 归一化单个点
        /// </summary>
        private static Point3d NormalizePoint(Point3d originalPoint, Point3d centerPoint)
        {
            try
            {
                // Each axis is offset by the center.
                double newX = originalPoint.X - centerPoint.X;
                double newY = originalPoint.Y - centerPoint.Y;
                double newZ = originalPoint.Z - centerPoint.Z;
                
                // 如果坐标仍然很大，进一步缩小
                if (Math.Abs(newX) > LARGE_COORDINATE_THRESHOLD)
                    newX = newX / 1000.0; // 缩小1000倍
                if (Math.Abs(newY) > LARGE_COORDINATE_THRESHOLD)
                    newY = newY / 1000.0; // 缩小1000倍
                    
                return new Point3d(newX, newY, newZ);
            }
            catch
            {
                // If anything throws, the point is returned unshifted.
                return originalPoint;
            }
        }
        
        /// <summary>
        /// 增强曲线精度
        /// </summary>
        private static Curve EnhanceCurvePrecision(Curve originalCurve)
        {
            try
            {
                // Only lightweight polylines get vertex cleanup; every other curve is cloned as
                // is.
                if (originalCurve is Polyline polyline)
                {
                    Polyline enhanced = (Polyline)polyline.Clone();
                    
                    // 移除重复或过近的点，提高精度
                    if (enhanced.NumberOfVertices > 2)
                    {
                        // Walking from the last vertex down means removing vertex i does not shift
                        // the indexes still to be visited; polylines with two or fewer vertices
                        // are skipped entirely.
                        for (int i = enhanced.NumberOfVertices - 1; i > 0; i--)
                        {
                            Point3d current = enhanced.GetPoint3dAt(i);
                            Point3d previous = enhanced.GetPoint3dAt(i - 1);
                            
                            // 如果点距离小于容差，移除
                            if (current.DistanceTo(previous) < 0.001)
                            {
                                enhanced.RemoveVertexAt(i);
                            }
                        }
                    }
                    
                    return enhanced;
                }
                
                return (Curve)originalCurve.Clone();
            }
            catch
            {
                // A null return drops this curve from the result of the second step.
                return null;
            }
        }
        
        /// <summary>
        /// 计算边界框
        /// </summary>
        private static Extents3d CalculateBoundingBox(DBObjectCollection loop)
        {
            try
            {
                // Starting the minimums at MaxValue and the maximums at MinValue lets the first
                // curve's extents replace them.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                
                foreach (DBObject obj in loop)
                {
                    if (obj is Curve curve)
                    {
                        // GeometricExtents throws for some curves, for example zero-length ones.
                        // Any throw is passed on, so no rectangle is built from a default box.
                        Extents3d ext = curve.GeometricExtents;
                        
                        minX = Math.Min(minX, ext.MinPoint.X);
                        minY = Math.Min(minY, ext.MinPoint.Y);
                        minZ = Math.Min(minZ, ext.MinPoint.Z);
                        
                        maxX = Math.Max(maxX, ext.MaxPoint.X);
                        maxY = Math.Max(maxY, ext.MaxPoint.Y);
                        maxZ = Math.Max(maxZ, ext.MaxPoint.Z);
                    }
                }
                
                return new Extents3d(
                    new Point3d(minX, minY, minZ), 
                    new Point3d(maxX, maxY, maxZ)
                );
            }
            catch
            {
                // Rethrowing lets the catch in TrySimplifiedGeometry turn the failure into null.
                throw;
            }
        }
        
        /// <summary>
        /// 从边界框创建矩形
        /// </summary>
        private static DBObjectCollection CreateRectangleFromBoundingBox(Extents3d boundingBox)
        {
            try
            {
                DBObjectCollection rectangle = new DBObjectCollection();
                
                // All four corners are flattened to Z = 0 whatever the input elevation; pt4 back
                // to pt1 closes the loop.
                Point3d pt1 = new Point3d(boundingBox.MinPoint.X, boundingBox.MinPoint.Y, 0);
                Point3d pt2 = new Point3d(boundingBox.MaxPoint.X, boundingBox.MinPoint.Y, 0);
                Point3d pt3 = new Point3d(boundingBox.MaxPoint.X, boundingBox.MaxPoint.Y, 0);
                Point3d pt4 = new Point3d(boundingBox.MinPoint.X, boundingBox.MaxPoint.Y, 0);
                
                rectangle.Add(new Line(pt1, pt2));
                rectangle.Add(new Line(pt2, pt3));
                rectangle.Add(new Line(pt3, pt4));
                rectangle.Add(new Line(pt4, pt1));
                
                return rectangle;
            }
            catch
            {
                // A null return means the third step failed too.
                return null;
            }
        }
        
        /// <summary>
        /// 验证几何体是否有效
        /// </summary>
        private static bool IsValidGeometry(DBObjectCollection loop)
        {
            try
            {
                // An empty loop is rejected. A single closed polyline passes, its start and end
                // being the same point.
                if (loop.Count == 0) return false;
                
                // 检查几何体是否闭合
                Curve firstCurve = loop[0] as Curve;
                // Only the first curve's start and the last curve's end are compared; joints
                // between the middle curves are not tested.
                Curve lastCurve = loop[loop.Count - 1] as Curve;
                
                if (firstCurve == null || lastCurve == null) return false;
                
                Point3d startPoint = firstCurve.StartPoint;
                Point3d endPoint = lastCurve.EndPoint;
                
                // 检查是否近似闭合
                return startPoint.DistanceTo(endPoint) < 0.01;
            }
            catch
            {
                // Any exception counts as not closed.
                return false;
            }
        }

    }


}
