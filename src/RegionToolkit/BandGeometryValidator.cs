/*
 * Checks and repairs a four-piece closed boundary, made of a left curve, a right curve and two cap
 * lines joining their ends, so that it can become a region. ValidateOffsetCurves reports null
 * curves or curves that cannot be sampled, and DiagnoseRegionCreationFailure reports closure,
 * crossing and gap problems. TryFixGeometry returns a rebuilt loop. When an end point coordinate
 * exceeds the LargeCoordinateGeometryFixer threshold, it first tries a shift-to-origin rebuild and
 * then a forced endpoint alignment. It keeps either one only if IsLoopClosed passes at tolerance
 * 0.01, and otherwise it removes duplicate polyline vertices and recomputes the caps from the
 * shorter endpoint pairing. The collections it builds keep the order left, right, start cap, end
 * cap, and the closure check reads positions by that order.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RegionToolkit
{
    /// <summary>
    /// 带几何验证工具类 - 检测和修复常见的几何问题
    /// </summary>
    public static class BandGeometryValidator
    {
        /// <summary>
        /// 几何公差常量
        /// </summary>
        public const double GEOMETRY_TOLERANCE = 0.000001;

        /// <summary>
        /// 验证偏移线几何的连续性和有效性
        /// </summary>
        /// <param name="leftCurve">左侧偏移线</param>
        /// <param name="rightCurve">右侧偏移线</param>
        /// <param name="baseCurve">基准线</param>
        /// <param name="width">带宽</param>
        /// <returns>验证结果</returns>
        public static BandGeometryValidationResult ValidateOffsetCurves(Curve leftCurve, Curve rightCurve, Curve baseCurve, double width)
        {
            // IsValid is assigned only when the try block runs to its end, so an early return for
            // a null curve or a caught exception leaves it at the type's default while Issues
            // records the reason.
            var result = new BandGeometryValidationResult();
            
            try
            {
                // 1. 检查偏移线是否为空
                if (leftCurve == null || rightCurve == null)
                {
                    // Returning here stops the continuity checks below from touching a null curve.
                    result.AddIssue("偏移线为空");
                    return result;
                }

                // 2. 检查偏移线的连续性
                if (!IsCurveContinuous(leftCurve))
                {
                    // Each side is checked on its own, so one report can carry a gap issue for
                    // both sides.
                    result.AddIssue("左侧偏移线存在断缝");
                }

                if (!IsCurveContinuous(rightCurve))
                {
                    result.AddIssue("右侧偏移线存在断缝");
                }


                // Valid means no issue was added. Two non-null curves that both sample without
                // throwing leave Issues empty and set IsValid to true.
                result.IsValid = result.Issues.Count == 0;
            }
            catch (Exception ex)
            {
                // Exceptions from the curve API become an issue instead of propagating, so callers
                // read Issues and IsValid rather than catching.
                result.AddIssue($"验证过程出错: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// 尝试修复有问题的几何
        /// </summary>
        /// <param name="leftCurve">左侧偏移线</param>
        /// <param name="rightCurve">右侧偏移线</param>
        /// <param name="startCap">起始封闭线</param>
        /// <param name="endCap">结束封闭线</param>
        /// <returns>修复后的几何体集合</returns>
        public static DBObjectCollection TryFixGeometry(Curve leftCurve, Curve rightCurve, Line startCap, Line endCap)
        {
            // This collection is filled only by the general rebuild or by the catch fallback.
            // Large-coordinate candidates are returned as their own collections.
            var fixedLoop = new DBObjectCollection();

            try
            {
                // 检查是否是大坐标几何，如果是则使用精度转换方法
                if (IsLargeCoordinateGeometry(leftCurve, rightCurve))
                {
                    // 优先尝试精确坐标变换
                    var preciseTransform = TryPreciseCoordinateTransform(leftCurve, rightCurve, startCap, endCap);
                    // The loop is ordered left, right, start cap, end cap; a candidate passes when
                    // both caps leave the left curve's ends and reach the right curve's two ends,
                    // each meeting within 0.01.
                    if (preciseTransform != null && IsValidGeometry(preciseTransform))
                    {
                        // An accepted candidate holds fresh clones and newly built caps, so the
                        // caller's input objects are not part of it.
                        return preciseTransform;
                    }
                    if (preciseTransform != null)
                    {
                        // A rejected candidate is disposed because its clones and caps were made
                        // only for this attempt.
                        foreach (DBObject obj in preciseTransform) obj.Dispose();
                    }

                    // 备用方案：强制端点对齐
                    var forcedAlignment = TryForceEndpointAlignment(leftCurve, rightCurve, startCap, endCap);
                    // Second candidate: clones of both curves, with caps drawn from each left end
                    // to its paired right end. A right end within 0.01 of its left partner is
                    // snapped onto the left end.
                    if (forcedAlignment != null && IsValidGeometry(forcedAlignment))
                    {
                        return forcedAlignment;
                    }
                    if (forcedAlignment != null)
                    {
                        // If this candidate also fails, control falls through to the general
                        // rebuild below, the same path small-coordinate loops take.
                        foreach (DBObject obj in forcedAlignment) obj.Dispose();
                    }
                }

                // 修复偏移线（移除重复顶点）
                var fixedLeft = FixCurveContinuity(leftCurve);
                // FixCurveContinuity returns a clone, or the caller's own curve if cloning throws,
                // so the loop built here can hold input objects.
                var fixedRight = FixCurveContinuity(rightCurve);

                // 重新计算封闭线
                var precisionResult = CreatePreciseConnections(fixedLeft, fixedRight);

                // The order matters. IsLoopClosed and IsValidGeometry read index 0 as left, 1 as
                // right, 2 as start cap and the last item as end cap.
                fixedLoop.Add(fixedLeft);
                fixedLoop.Add(fixedRight);
                fixedLoop.Add(precisionResult.StartCap);
                fixedLoop.Add(precisionResult.EndCap);

            }
            catch
            {
                // 返回原始几何作为fallback
                fixedLoop.Add(leftCurve);
                // On any exception the caller gets back its own four input objects, including the
                // caps the normal path would replace. Disposing the returned collection would then
                // dispose the inputs.
                fixedLoop.Add(rightCurve);
                fixedLoop.Add(startCap);
                fixedLoop.Add(endCap);
            }

            return fixedLoop;
        }

        /// <summary>
        /// 诊断区域创建失败的原因
        /// </summary>
        /// <param name="loop">几何环</param>
        /// <returns>诊断信息</returns>
        public static BandGeometryDiagnosis DiagnoseRegionCreationFailure(DBObjectCollection loop)
        {
            var diagnosis = new BandGeometryDiagnosis();

            // The three checks run independently, and each adds at most one issue.
            try
            {

                // 检查几何闭合性
                if (!IsLoopClosed(loop))
                {
                    // Closure here uses the strict GEOMETRY_TOLERANCE of 1e-6, far tighter than
                    // the 0.01 TryFixGeometry accepts. A loop that TryFixGeometry accepted can
                    // therefore still be reported as open.
                    diagnosis.AddIssue("几何环未闭合");
                }

                // 检查自交
                if (HasSelfIntersection(loop))
                {
                    diagnosis.AddIssue("几何环存在自交");
                }

                // 检查是否有微小的几何间隙
                var gaps = FindGaps(loop);
                // FindGaps compares each item's end point with the next item's start point,
                // wrapping from last to first. The count therefore depends on every item running
                // head to tail in collection order.
                if (gaps.Count > 0)
                {
                    diagnosis.AddIssue($"发现 {gaps.Count} 个微小间隙");
                }
                // The gap lines are new objects used only for the count, so they are disposed
                // here.
                foreach (var gap in gaps) gap.Dispose();
            }
            catch (Exception ex)
            {
                // An exception ends the diagnosis early. Issues found before it stay in the list.
                diagnosis.AddIssue($"诊断过程出错: {ex.Message}");
            }

            return diagnosis;
        }

        /// <summary>
        /// A curve counts as continuous when GetPointAtParameter returns without throwing at both
        /// end parameters and at nine evenly spaced interior ones. Any exception, including one
        /// from a null curve, gives false.
        /// </summary>
        private static bool IsCurveContinuous(Curve curve)
        {
            try
            {
                var startParam = curve.StartParam;
                var endParam = curve.EndParam;
                
                // 取起点和终点
                var startPoint = curve.GetPointAtParameter(startParam);
                var endPoint = curve.GetPointAtParameter(endParam);

                // 在采样参数处取点，取点失败则视为不连续
                var sampleCount = 10;
                for (int i = 1; i < sampleCount; i++)
                {
                    // i runs from 1 to 9, so the ends are not sampled again. For parameters 0 to 4
                    // this visits 0.4, 0.8, and so on up to 3.6.
                    var param = startParam + (endParam - startParam) * i / sampleCount;
                    var point = curve.GetPointAtParameter(param);
                }
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Works on a clone, so the input polyline is never edited. Only polylines are cleaned,
        /// other curve types come back as plain clones, and a throwing Clone returns the original
        /// object itself.
        /// </summary>
        private static Curve FixCurveContinuity(Curve originalCurve)
        {
            try
            {
                // 对于多段线，尝试移除重复的端点
                if (originalCurve is Polyline polyline)
                {
                    var cloned = (Polyline)polyline.Clone();
                    
                    // 移除重复端点
                    if (cloned.NumberOfVertices > 2)
                    {
                        // Walking from the last vertex down means RemoveVertexAt(i) never shifts
                        // an index that is still to be visited. For points A, A2, B with A2 within
                        // 1e-6 of A, i=2 keeps B and i=1 removes A2, leaving A, B. Polylines with
                        // two or fewer vertices are left as they are.
                        for (int i = cloned.NumberOfVertices - 1; i > 0; i--)
                        {
                            var currentPoint = cloned.GetPoint3dAt(i);
                            var previousPoint = cloned.GetPoint3dAt(i - 1);
                            
                            // Removing vertex i keeps the earlier point of each near-duplicate
                            // pair, and vertex 0 is never removed, so the start point stays put.
                            if (currentPoint.DistanceTo(previousPoint) < GEOMETRY_TOLERANCE)
                            {
                                cloned.RemoveVertexAt(i);
                            }
                        }
                    }
                    
                    return cloned;
                }
                
                return (Curve)originalCurve.Clone();
            }
            catch
            {
                return originalCurve;
            }
        }



        /// <summary>
        /// Builds a new line between the given points. The passed line is returned only if
        /// construction throws, and it is neither changed nor disposed.
        /// </summary>
        private static Line FixConnectionLine(Line originalLine, Point3d startPoint, Point3d endPoint)
        {
            try
            {
                return new Line(startPoint, endPoint);
            }
            catch
            {
                return originalLine;
            }
        }

        private static bool IsLoopClosed(DBObjectCollection loop, double tolerance = GEOMETRY_TOLERANCE)
        {
            // Fewer than three objects can't enclose an area. The loop is ordered left, right,
            // start cap, end cap: each cap must leave one end of the left curve and reach one end
            // of the right curve.
            if (loop.Count < 3)
                return false;

            try
            {
                var firstCurve = loop[0] as Curve;
                var rightCurve = loop[1] as Curve;
                var startCapCurve = loop[2] as Curve;
                // With more than four items, anything between index 2 and the last item is not
                // checked.
                var lastCurve = loop[loop.Count - 1] as Curve;
                
                if (firstCurve == null || rightCurve == null || startCapCurve == null || lastCurve == null)
                    return false;
                
                // These are the far ends of the two caps, which must land on the right curve.
                var startPoint = startCapCurve.EndPoint;
                var endPoint = lastCurve.EndPoint;
                
                // The right curve may run either way, and && binds tighter than ||, so the bracket
                // holds two complete pairings. Example: left (0,0)-(10,0), right (10,1)-(0,1),
                // caps (0,0)-(0,1) and (10,0)-(10,1). The first pairing fails and the second
                // passes.
                return firstCurve.StartPoint.DistanceTo(startCapCurve.StartPoint) < tolerance &&
                       firstCurve.EndPoint.DistanceTo(lastCurve.StartPoint) < tolerance &&
                       (startPoint.DistanceTo(rightCurve.StartPoint) < tolerance &&
                        endPoint.DistanceTo(rightCurve.EndPoint) < tolerance ||
                        startPoint.DistanceTo(rightCurve.EndPoint) < tolerance &&
                        endPoint.DistanceTo(rightCurve.StartPoint) < tolerance);
            }
            catch
            {
                // A failure while reading points, such as a non-curve item, counts as not closed.
                return false;
            }
        }

        private static bool HasSelfIntersection(DBObjectCollection loop)
        {
            try
            {
                // 简化的自交检测
                for (int i = 0; i < loop.Count; i++)
                {
                    var curve1 = loop[i] as Curve;
                    // The modulo wraps the last object around to pair with the first. An intersection
                    // at an endpoint of both pieces is where they touch, not a crossing.
                    var curve2 = loop[(i + 1) % loop.Count] as Curve;
                    
                    if (curve1 != null && curve2 != null)
                    {
                        var intersections = new Point3dCollection();
                        // Intersect.OnBothOperands keeps only points that lie on both pieces as
                        // drawn, not on their extensions.
                        curve1.IntersectWith(curve2, Intersect.OnBothOperands, intersections, IntPtr.Zero, IntPtr.Zero);
                        
                        // 如果相邻曲线有交点（除了应该有的连接点），可能存在自交
                        foreach (Point3d point in intersections)
                        {
                            bool atEnd1 = point.DistanceTo(curve1.StartPoint) < GEOMETRY_TOLERANCE ||
                                          point.DistanceTo(curve1.EndPoint) < GEOMETRY_TOLERANCE;
                            bool atEnd2 = point.DistanceTo(curve2.StartPoint) < GEOMETRY_TOLERANCE ||
                                          point.DistanceTo(curve2.EndPoint) < GEOMETRY_TOLERANCE;
                            // Only neighbours in collection order are compared: left with right,
                            // right with start cap, start cap with end cap, and end cap with left.
                            // One shared point that is not an end of both pieces is enough to
                            // report a crossing.
                            if (!atEnd1 || !atEnd2)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
                // 忽略检测错误
            }
            
            // Errors in IntersectWith are swallowed, so a failed test reads as no crossing.
            return false;
        }

        private static List<Line> FindGaps(DBObjectCollection loop)
        {
            var gaps = new List<Line>();
            
            try
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    var curve1 = loop[i] as Curve;
                    var curve2 = loop[(i + 1) % loop.Count] as Curve;
                    
                    if (curve1 != null && curve2 != null)
                    {
                        var endPoint1 = curve1.EndPoint;
                        var startPoint2 = curve2.StartPoint;
                        var gapDistance = endPoint1.DistanceTo(startPoint2);
                        
                        // Each join wider than 1e-6 becomes a new line from the earlier item's end
                        // to the next item's start. The caller owns these lines and must dispose
                        // them.
                        if (gapDistance > GEOMETRY_TOLERANCE)
                        {
                            gaps.Add(new Line(endPoint1, startPoint2));
                        }
                    }
                }
            }
            catch
            {
                // 忽略检测错误
            }
            
            // Items that are not curves are skipped. An exception keeps the gaps found before it.
            return gaps;
        }

        /// <summary>
        /// 检测是否是大坐标几何（坐标值过大）
        /// </summary>
        private static bool IsLargeCoordinateGeometry(Curve leftCurve, Curve rightCurve)
        {
            try
            {
                var leftStart = leftCurve.StartPoint;
                var leftEnd = leftCurve.EndPoint;
                var rightStart = rightCurve.StartPoint;
                var rightEnd = rightCurve.EndPoint;

                // 检查坐标值是否超过阈值（避免浮点精度问题导致零面积）
                double threshold = LargeCoordinateGeometryFixer.LARGE_COORDINATE_THRESHOLD; // 100万
                // Only the four end points, and only their X and Y, are tested. One coordinate
                // beyond the threshold on either curve is enough. An exception, such as one from a
                // null curve, gives false, and TryFixGeometry then goes straight to the general
                // rebuild.
                return Math.Abs(leftStart.X) > threshold ||
                       Math.Abs(leftStart.Y) > threshold ||
                       Math.Abs(leftEnd.X) > threshold ||
                       Math.Abs(leftEnd.Y) > threshold ||
                       Math.Abs(rightStart.X) > threshold ||
                       Math.Abs(rightStart.Y) > threshold ||
                       Math.Abs(rightEnd.X) > threshold ||
                       Math.Abs(rightEnd.Y) > threshold;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 尝试修复大坐标几何的问题
        /// </summary>
        private static DBObjectCollection TryFixLargeCoordinateGeometry(Curve leftCurve, Curve rightCurve, Line startCap, Line endCap)
        {
            // Tries three rebuilds in a fixed order and returns the first that passes IsLoopClosed
            // at 0.01. Null means none passed or an attempt threw.
            try
            {
                // 方法1: 坐标归一化
                var normalized = TryCoordinateNormalization(leftCurve, rightCurve, startCap, endCap);
                if (normalized != null && IsValidGeometry(normalized))
                {
                    return normalized;
                }

                // 方法2: 精度增强
                var enhanced = TryPrecisionEnhancement(leftCurve, rightCurve, startCap, endCap);
                if (enhanced != null && IsValidGeometry(enhanced))
                {
                    return enhanced;
                }

                // 方法3: 端点对齐修正
                var aligned = TryEndpointPrecisionFix(leftCurve, rightCurve, startCap, endCap);
                if (aligned != null && IsValidGeometry(aligned))
                {
                    return aligned;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 坐标归一化：将大坐标移动到原点附近
        /// </summary>
        private static DBObjectCollection TryCoordinateNormalization(Curve leftCurve, Curve rightCurve, Line startCap, Line endCap)
        {
            // Every piece is shifted by the same center, so the pieces keep their relative layout
            // unless NormalizePoint scales a point. The returned loop stays in the shifted
            // coordinates; nothing here moves it back.
            try
            {
                // 计算几何中心点
                var centerPoint = CalculateGeometryCenter(leftCurve, rightCurve);

                // 创建归一化的副本
                var normalizedLoop = new DBObjectCollection();

                // 归一化左侧曲线
                var normalizedLeft = NormalizeCurve(leftCurve, centerPoint);
                normalizedLoop.Add(normalizedLeft);

                // 归一化右侧曲线
                var normalizedRight = NormalizeCurve(rightCurve, centerPoint);
                normalizedLoop.Add(normalizedRight);

                // 归一化封闭线
                var normalizedStartCap = NormalizeLine(startCap, centerPoint);
                var normalizedEndCap = NormalizeLine(endCap, centerPoint);
                normalizedLoop.Add(normalizedStartCap);
                normalizedLoop.Add(normalizedEndCap);

                return normalizedLoop;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 计算几何中心点
        /// </summary>
        private static Point3d CalculateGeometryCenter(Curve leftCurve, Curve rightCurve)
        {
            // Averages the four curve end points in X and Y and puts the result at Z 0. Example:
            // ends (1000000,0), (1000010,0), (1000000,5) and (1000010,5) give (1000005, 2.5).
            try
            {
                var allPoints = new List<Point3d>
                {
                    leftCurve.StartPoint,
                    leftCurve.EndPoint,
                    rightCurve.StartPoint,
                    rightCurve.EndPoint
                };

                var avgX = 0.0;
                var avgY = 0.0;

                foreach (var point in allPoints)
                {
                    avgX += point.X;
                    avgY += point.Y;
                }

                avgX /= allPoints.Count;
                avgY /= allPoints.Count;

                return new Point3d(avgX, avgY, 0);
            }
            catch
            {
                // Falling back to the origin makes the later shift a no-op.
                return Point3d.Origin;
            }
        }

        /// <summary>
        /// 归一化曲线（移动到原点附近）
        /// </summary>
        private static Curve NormalizeCurve(Curve originalCurve, Point3d centerPoint)
        {
            // Lines are rebuilt and polyline vertices moved. Curves of other types are cloned
            // without moving, so they keep their original coordinates, and a failure returns the
            // input curve itself.
            try
            {
                // 处理线段
                if (originalCurve is Line line)
                {
                    var startPoint = NormalizePoint(line.StartPoint, centerPoint);
                    var endPoint = NormalizePoint(line.EndPoint, centerPoint);
                    // A rebuilt line carries over only its two end points, not the other
                    // properties of the original.
                    return new Line(startPoint, endPoint);
                }

                // 处理多段线
                if (originalCurve is Polyline polyline)
                {
                    var normalizedPolyline = (Polyline)polyline.Clone();
                    
                    for (int i = 0; i < normalizedPolyline.NumberOfVertices; i++)
                    {
                        var point = normalizedPolyline.GetPoint3dAt(i);
                        var normalizedPoint = NormalizePoint(point, centerPoint);
                        // SetPointAt takes a 2D point, so the Z from NormalizePoint is dropped,
                        // the polyline keeps its own elevation, and bulges are unchanged.
                        normalizedPolyline.SetPointAt(i, new Point2d(normalizedPoint.X, normalizedPoint.Y));
                    }
                    
                    return normalizedPolyline;
                }

                // 其他类型的曲线
                return (Curve)originalCurve.Clone();
            }
            catch
            {
                return originalCurve;
            }
        }

        /// <summary>
        /// 归一化线段
        /// </summary>
        private static Line NormalizeLine(Line originalLine, Point3d centerPoint)
        {
            try
            {
                var startPoint = NormalizePoint(originalLine.StartPoint, centerPoint);
                var endPoint = NormalizePoint(originalLine.EndPoint, centerPoint);
                // Same rebuild as the Line case in NormalizeCurve. A throwing constructor returns
                // the input line.
                return new Line(startPoint, endPoint);
            }
            catch
            {
                return originalLine;
            }
        }

        /// <summary>
        /// 归一化单个点
        /// </summary>
        private static Point3d NormalizePoint(Point3d originalPoint, Point3d centerPoint)
        {
            try
            {
                // 计算相对坐标
                var relativeX = originalPoint.X - centerPoint.X;
                var relativeY = originalPoint.Y - centerPoint.Y;

                // 检查相对坐标是否合理
                var maxRelative = Math.Max(Math.Abs(relativeX), Math.Abs(relativeY));
                // A point still farther than the threshold from the center has both offsets scaled
                // by one factor, so its larger offset equals the threshold. With threshold T,
                // offsets (3T, T) become (T, T/3). Points scaled this way no longer keep their
                // distances to unscaled ones.
                if (maxRelative > LargeCoordinateGeometryFixer.LARGE_COORDINATE_THRESHOLD)
                {
                    // 如果相对坐标仍然过大，进行缩放
                    var scaleFactor = LargeCoordinateGeometryFixer.LARGE_COORDINATE_THRESHOLD / maxRelative;
                    relativeX *= scaleFactor;
                    relativeY *= scaleFactor;
                }

                // Z is always set to 0 here.
                return new Point3d(relativeX, relativeY, 0);
            }
            catch
            {
                return originalPoint;
            }
        }

        /// <summary>
        /// 精度增强：使用更高精度的坐标
        /// </summary>
        private static DBObjectCollection TryPrecisionEnhancement(Curve leftCurve, Curve rightCurve, Line startCap, Line endCap)
        {
            try
            {
                var enhancedLoop = new DBObjectCollection();

                // 增强左侧曲线精度
                var enhancedLeft = EnhanceCurvePrecision(leftCurve);
                // EnhanceCurvePrecision merges vertices closer than 0.001, a thousand times looser
                // than the 1e-6 that FixCurveContinuity uses.
                enhancedLoop.Add(enhancedLeft);

                // 增强右侧曲线精度
                var enhancedRight = EnhanceCurvePrecision(rightCurve);
                enhancedLoop.Add(enhancedRight);

                // 创建更精确的封闭线
                var startCapEnhanced = CreatePreciseConnectionLine(enhancedLeft.StartPoint, enhancedRight.StartPoint);
                // These caps always pair start with start and end with end, whatever the
                // directions of the two curves.
                var endCapEnhanced = CreatePreciseConnectionLine(enhancedLeft.EndPoint, enhancedRight.EndPoint);
                enhancedLoop.Add(startCapEnhanced);
                enhancedLoop.Add(endCapEnhanced);

                return enhancedLoop;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 端点精度修正
        /// </summary>
        private static DBObjectCollection TryEndpointPrecisionFix(Curve leftCurve, Curve rightCurve, Line startCap, Line endCap)
        {
            try
            {
                var fixedLoop = new DBObjectCollection();

                // 克隆原始曲线
                var fixedLeft = (Curve)leftCurve.Clone();
                // Unlike TryPrecisionEnhancement, the curves are cloned without removing any
                // vertex. The caps use the same start-to-start and end-to-end pairing.
                var fixedRight = (Curve)rightCurve.Clone();

                // 重新计算端点连接，确保使用最高精度
                var leftStart = fixedLeft.StartPoint;
                var leftEnd = fixedLeft.EndPoint;
                var rightStart = fixedRight.StartPoint;
                var rightEnd = fixedRight.EndPoint;

                // 创建高精度的封闭线
                var newStartCap = CreatePreciseConnectionLine(leftStart, rightStart);
                var newEndCap = CreatePreciseConnectionLine(leftEnd, rightEnd);

                fixedLoop.Add(fixedLeft);
                fixedLoop.Add(fixedRight);
                fixedLoop.Add(newStartCap);
                fixedLoop.Add(newEndCap);

                return fixedLoop;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 增强曲线精度
        /// </summary>
        private static Curve EnhanceCurvePrecision(Curve originalCurve)
        {
            try
            {
                // 对于多段线，移除冗余顶点
                if (originalCurve is Polyline polyline)
                {
                    var enhanced = (Polyline)polyline.Clone();
                    
                    // 移除重复或过近的顶点
                    if (enhanced.NumberOfVertices > 2)
                    {
                        // Walks from the last vertex down for the same index reason as in
                        // FixCurveContinuity, so the start point is never removed.
                        for (int i = enhanced.NumberOfVertices - 1; i > 0; i--)
                        {
                            var currentPoint = enhanced.GetPoint3dAt(i);
                            var previousPoint = enhanced.GetPoint3dAt(i - 1);
                            
                            if (currentPoint.DistanceTo(previousPoint) < 0.001)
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
                return originalCurve;
            }
        }

        /// <summary>
        /// 创建精确的连接线
        /// </summary>
        private static Line CreatePreciseConnectionLine(Point3d startPoint, Point3d endPoint)
        {
            // For end points closer than 0.001, the end is pulled 0.1% back toward the start.
            // Example: start (0,0,0) and end (0.0005,0,2) give end (0.0004995,0,0), so Z is taken
            // from the start point. The catch repeats the plain constructor, so a second failure
            // propagates.
            try
            {
                // 如果端点过近，终点取两点连线上 0.999 处（Z 取起点的值）
                if (startPoint.DistanceTo(endPoint) < 0.001)
                {
                    var adjustedEndPoint = new Point3d(
                        startPoint.X + (endPoint.X - startPoint.X) * 0.999,
                        startPoint.Y + (endPoint.Y - startPoint.Y) * 0.999,
                        startPoint.Z
                    );

                    return new Line(startPoint, adjustedEndPoint);
                }

                return new Line(startPoint, endPoint);
            }
            catch
            {
                // 如果创建失败，返回最简单的线段
                return new Line(startPoint, endPoint);
            }
        }

        /// <summary>
        /// 计算边界框
        /// </summary>
        private static Extents3d CalculateBoundingBox(Curve leftCurve, Curve rightCurve)
        {
            try
            {
                var leftExtents = leftCurve.GeometricExtents;
                var rightExtents = rightCurve.GeometricExtents;

                // Union of the two curves' extents in X and Y, flattened to Z 0. Any exception
                // returns a default Extents3d.
                var minPoint = new Point3d(
                    Math.Min(leftExtents.MinPoint.X, rightExtents.MinPoint.X),
                    Math.Min(leftExtents.MinPoint.Y, rightExtents.MinPoint.Y),
                    0
                );

                var maxPoint = new Point3d(
                    Math.Max(leftExtents.MaxPoint.X, rightExtents.MaxPoint.X),
                    Math.Max(leftExtents.MaxPoint.Y, rightExtents.MaxPoint.Y),
                    0
                );

                return new Extents3d(minPoint, maxPoint);
            }
            catch
            {
                return new Extents3d();
            }
        }

        /// <summary>
        /// 检查几何是否有效
        /// </summary>
        private static bool IsValidGeometry(DBObjectCollection loop)
        {
            // 端点连接按 IsLoopClosed 检查（左、右、起始封闭线、结束封闭线），端点距离小于 0.01 即可
            return IsLoopClosed(loop, 0.01);
        }

        /// <summary>
        /// 尝试精确坐标变换
        /// </summary>
        private static DBObjectCollection TryPreciseCoordinateTransform(Curve leftCurve, Curve rightCurve, Line startCap, Line endCap)
        {
            try
            {
                // 计算几何中心点
                var center = CalculateGeometryCenter(leftCurve, rightCurve);

                // 直接变换坐标，不进行归一化
                var matrix = Matrix3d.Displacement(-center.GetAsVector());

                // 变换左侧曲线
                var leftClone = (Curve)leftCurve.Clone();
                // Shifting by minus the center puts the end-point average at the origin. With
                // center (1000005, 2.5), a left start of (1000000,0) becomes (-5,-2.5).
                leftClone.TransformBy(matrix);

                // 变换右侧曲线
                var rightClone = (Curve)rightCurve.Clone();
                rightClone.TransformBy(matrix);

                // 重新创建连接线
                var precisionResult = CreatePreciseConnections(leftClone, rightClone);

                var result = new DBObjectCollection();
                result.Add(leftClone);
                result.Add(rightClone);
                result.Add(precisionResult.StartCap);
                result.Add(precisionResult.EndCap);

                // 封闭线在平移后的坐标中求得，再整体移回原位，面域才落在曲线处
                var back = Matrix3d.Displacement(center.GetAsVector());
                // The foreach casts every item to Curve. All four items here are curves, so the
                // cast holds.
                foreach (Curve curve in result)
                {
                    curve.TransformBy(back);
                }

                return result;
            }
            catch
            {
                // Any failure, including in Clone or TransformBy, gives null, and TryFixGeometry
                // then moves on to forced alignment.
                return null;
            }
        }

        /// <summary>
        /// 尝试强制端点对齐
        /// </summary>
        private static DBObjectCollection TryForceEndpointAlignment(Curve leftCurve, Curve rightCurve, Line startCap, Line endCap)
        {
            try
            {
                // 创建几何体副本
                var leftClone = (Curve)leftCurve.Clone();
                var rightClone = (Curve)rightCurve.Clone();

                // 获取端点
                var leftStart = leftClone.StartPoint;
                var leftEnd = leftClone.EndPoint;
                var rightStart = rightClone.StartPoint;
                var rightEnd = rightClone.EndPoint;

                // 强制端点对齐
                // 确定最佳的端点配对
                bool useDirectMatch = leftStart.DistanceTo(rightStart) <= leftStart.DistanceTo(rightEnd);
                
                // The pairing is decided from the left start alone. It is direct when the left
                // start is at least as close to the right start as to the right end, and a tie
                // counts as direct.
                Point3d newStartPoint, newEndPoint;
                
                // Example: left (0,0)-(10,0) and right (10,1)-(0,1). The left start is about 10.05
                // from the right start and 1 from the right end, so crossed pairing is used.
                if (useDirectMatch)
                {
                    // 直接配对：leftStart-rightStart, leftEnd-rightEnd
                    newStartPoint = rightStart;
                    newEndPoint = rightEnd;
                    
                    // 强制对齐到最近的完美点
                    if (leftStart.DistanceTo(rightStart) < 0.01)
                    {
                        // A right end within 0.01 of its left partner is replaced by the left
                        // point itself, giving a zero-length cap. The right curve is not moved, so
                        // that cap stops up to 0.01 short of it, which is inside IsValidGeometry's
                        // tolerance.
                        newStartPoint = leftStart;
                    }
                    if (leftEnd.DistanceTo(rightEnd) < 0.01)
                    {
                        newEndPoint = leftEnd;
                    }
                }
                else
                {
                    // 交叉配对：leftStart-rightEnd, leftEnd-rightStart
                    newStartPoint = rightEnd;
                    newEndPoint = rightStart;
                    
                    // 强制对齐到最近的完美点
                    if (leftStart.DistanceTo(rightEnd) < 0.01)
                    {
                        newStartPoint = leftStart;
                    }
                    if (leftEnd.DistanceTo(rightStart) < 0.01)
                    {
                        newEndPoint = leftEnd;
                    }
                }

                // 创建新的封闭线
                var newStartCap = new Line(leftStart, newStartPoint);
                // Caps always begin at the left curve's ends, matching the positions IsLoopClosed
                // checks for the start cap and end cap.
                var newEndCap = new Line(leftEnd, newEndPoint);

                var result = new DBObjectCollection();
                result.Add(leftClone);
                result.Add(rightClone);
                result.Add(newStartCap);
                result.Add(newEndCap);

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 创建精确的连接线
        /// </summary>
        private static ConnectionResult CreatePreciseConnections(Curve leftCurve, Curve rightCurve)
        {
            // If reading end points throws, the catch reads them again with the direct pairing, so
            // the same exception would then reach the caller.
            try
            {
                // 获取左右曲线的端点
                var leftStart = leftCurve.StartPoint;
                var leftEnd = leftCurve.EndPoint;
                var rightStart = rightCurve.StartPoint;
                var rightEnd = rightCurve.EndPoint;

                // 计算四种连接方式的总距离
                var distanceStart_Start = leftStart.DistanceTo(rightStart);
                var distanceStart_End = leftStart.DistanceTo(rightEnd);
                var distanceEnd_Start = leftEnd.DistanceTo(rightStart);
                // The pairing with the smaller total cap length wins, and a tie goes to direct.
                // For left (0,0)-(10,0) and right (10,1)-(0,1), direct gives about
                // 10.05+10.05=20.10 and crossed gives 1+1=2, so crossed caps are built.
                var distanceEnd_End = leftEnd.DistanceTo(rightEnd);

                // 选择总距离更短的连接方式，确保端点精确匹配
                if (distanceStart_Start + distanceEnd_End <= distanceStart_End + distanceEnd_Start)
                {
                    // 使用 leftStart-rightStart, leftEnd-rightEnd 连接
                    return new ConnectionResult
                    {
                        StartCap = new Line(leftStart, rightStart),
                        EndCap = new Line(leftEnd, rightEnd)
                    };
                }
                else
                {
                    // 使用 leftStart-rightEnd, leftEnd-rightStart 连接
                    return new ConnectionResult
                    {
                        StartCap = new Line(leftStart, rightEnd),
                        EndCap = new Line(leftEnd, rightStart)
                    };
                }
            }
            catch
            {
                // 如果计算失败，使用默认连接
                return new ConnectionResult
                {
                    StartCap = new Line(leftCurve.StartPoint, rightCurve.StartPoint),
                    EndCap = new Line(leftCurve.EndPoint, rightCurve.EndPoint)
                };
            }
        }
    }
}
