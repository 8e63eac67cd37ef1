/*
 * Static 2D geometry helpers for WPF rectangles, points and four-point outlines. They cover
 * snapping one rectangle to another's edges, angle and distance measurement, rotation about a
 * pivot, point-to-segment distance, polygon overlap through WPF geometry objects, and quad shape
 * checks. The methods share no state but build on each other: RotatePoint underlies the
 * rotated-rectangle helpers, Cross underlies the crossing and concavity tests, and GetPathGeometry
 * feeds both overlap methods. Angles are in degrees throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BraraRia
{
    internal class GeometryUtils
    {
        /// <summary>
        /// Uses exact equality, so only 0, 90, 180 and 270 return true. Values such as 360, -90 or
        /// 89.9999 return false, so angles need normalizing before this test.
        /// </summary>
        public static bool IsBenchmarkAngle(double angle)
        {
            return (angle == 0 || angle == 90 || angle == 180 || angle == 270) ? true : false;
        }

        /// <summary>
        /// Moves toSnap onto the given side of snapToRect. With outside it sits just beyond that
        /// edge; otherwise its matching edge lies on that edge. Example for left with outside:
        /// snapToRect.X of 100 and a toSnap width of 40 give toSnap.X of 60. snapToRect's position
        /// is truncated to int here, and snapDist is used only by the alsoSnap step.
        /// </summary>
        public static void SnapRect(ref Rect toSnap, Rect snapToRect, Side side, double snapDist, bool outside, bool alsoSnap)
        {
            if (side == Side.left)
            {
                toSnap.X = outside ? (int)snapToRect.X - toSnap.Width : (int)snapToRect.X;
            }
            else if (side == Side.top)
            {
                toSnap.Y = outside ? (int)snapToRect.Y - toSnap.Height : (int)snapToRect.Y;
            }
            else if (side == Side.right)
            {
                toSnap.X = outside ? (int)snapToRect.X + snapToRect.Width : (int)snapToRect.Right - toSnap.Width;
            }
            else if (side == Side.bottom)
            {
                toSnap.Y = outside ? (int)snapToRect.Y + snapToRect.Height : (int)snapToRect.Bottom - toSnap.Height;
            }

            // Optional second pass on the other axis. After snapping to a left or right side, the
            // top edges are aligned if they are within snapDist, else the bottom edges; top and
            // bottom sides do the same with the left and right edges. Top or left wins when both
            // are in range.
            if (alsoSnap == true)
            {
                if (side == Side.left || side == Side.right)
                {
                    if (Math.Abs(toSnap.Y - (int)snapToRect.Y) < snapDist)
                    {
                        toSnap.Y = (int)snapToRect.Y;
                    }
                    else if (Math.Abs(toSnap.Y - (snapToRect.Y + snapToRect.Height - toSnap.Height)) < snapDist)
                    {
                        toSnap.Y = snapToRect.Y + snapToRect.Height - toSnap.Height;
                    }
                }
                else if (side == Side.top || side == Side.bottom)
                { 
                    if (Math.Abs(toSnap.X - (int)snapToRect.X) < snapDist)
                    {
                        toSnap.X = (int)snapToRect.X;
                    }
                    else if (Math.Abs(toSnap.X - (snapToRect.Left + snapToRect.Width - toSnap.Width)) < snapDist)
                    {
                        toSnap.X = snapToRect.Left + snapToRect.Width - toSnap.Width;
                    }
                }
            }
        }

        /// <summary>
        /// The comparisons are inclusive, so rectangles that only touch count as not overlapping.
        /// Example: r1.Right of 10 and r2.Left of 10 give false.
        /// </summary>
        public static bool RectOverlap(Rect r1, Rect r2)
        {
            if (r1.Left >= r2.Right || r1.Right <= r2.Left) return false;
            if (r1.Top >= r2.Bottom || r1.Bottom <= r2.Top) return false;
            return true;
        }

        /// <summary>
        /// Direction from A to B in [0, 360). Atan2 yields (-180, 180], and adding 360 before the
        /// remainder folds negative results up. Example: A (0,0) and B (0,-1) give -90, which
        /// becomes 270. With WPF's downward y axis, larger angles turn clockwise on screen.
        /// </summary>
        public static double GetAngle(Point A, Point B)
        {
            double dx = B.X - A.X;
            double dy = B.Y - A.Y;
            double angleRad = Math.Atan2(dy, dx);
            return (angleRad * (180.0 / Math.PI) + 360) % 360;
        }

        public static double GetDistance(Point A, Point B)
        {
            double dx = B.X - A.X;
            double dy = B.Y - A.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Translates to the pivot, applies the 2D rotation matrix, then translates back. With y
        /// pointing down, a positive angle turns clockwise on screen: (1,0) about (0,0) by 90 gives
        /// (0,1).
        /// </summary>
        public static Point RotatePoint(Point pointToRotate, Point centerPoint, double angleDegrees)
        {
            double r = angleDegrees * Math.PI / 180.0;
            double cosA = Math.Cos(r);
            double sinA = Math.Sin(r);

            double translatedX = pointToRotate.X - centerPoint.X;
            double translatedY = pointToRotate.Y - centerPoint.Y;

            double rotatedX = translatedX * cosA - translatedY * sinA;
            double rotatedY = translatedX * sinA + translatedY * cosA;

            return new Point(centerPoint.X + rotatedX, centerPoint.Y + rotatedY);
        }

        /// <summary>
        /// Rotates all four corners and takes their minimum and maximum, giving the axis-aligned
        /// box around the rotated rectangle. At 0 degrees this is the input rectangle; at 45 it is
        /// larger.
        /// </summary>
        public static Rect RotateRectBounds(Rect rect, Point point, double angleDegrees)
        {
            var p1 = RotatePoint(new Point(rect.Left, rect.Top), point, angleDegrees);
            var p2 = RotatePoint(new Point(rect.Right, rect.Top), point, angleDegrees);
            var p3 = RotatePoint(new Point(rect.Right, rect.Bottom), point, angleDegrees);
            var p4 = RotatePoint(new Point(rect.Left, rect.Bottom), point, angleDegrees);

            double minX = Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
            double maxX = Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
            double minY = Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
            double maxY = Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));

            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }


        /// <summary>
        /// Remainder plus a +360 for negatives brings angle into [0, 360), e.g. -90 becomes 270.
        /// When snapDegrees is positive, the angle is then rounded to the nearest multiple, using
        /// double division. The result can be 360: 350 with a snap of 45 gives Math.Round(7.78) =
        /// 8, so 360.
        /// </summary>
        public static int NormalizeAngle(int angle, double snapDegrees)
        {
            angle = angle % 360;

            if (angle < 0)
            {
                angle += 360;
            }

            if (snapDegrees > 0)
            {
                angle = (int)(Math.Round(angle / snapDegrees) * snapDegrees);
            }

            return angle;
        }

        /// <summary>
        /// The pivot is the unrotated top-left corner, so the result is where the center lands when
        /// the rectangle turns about that corner.
        /// </summary>
        public static Point GetCenterOfRotatedRect(Rect rect, double angle)
        {
            Point c = new Point(rect.X, rect.Y);

            Point center = new Point(rect.X + rect.Width/2, rect.Y + rect.Height/2);

            return RotatePoint(center, c, angle);
        }

        /// <summary>
        /// Finds the unrotated top-left corner from the center and size, then rotates it about the
        /// center to get that corner's rotated position.
        /// </summary>
        public static Point getTopLeftOfRotatedRect(Point center, double w, double h, double angle)
        {
            var c = new Point(center.X - w / 2.0, center.Y - h / 2.0);

            return RotatePoint(c, center, angle);
        }

        /// <summary>
        /// Distance to the segment AB, not to the infinite line. A dot1 of zero or less means the
        /// point lies past B, so the distance to B is returned; dot2 does the same for A. Otherwise
        /// the cross product is divided by the segment length. A zero-length segment makes dot1
        /// zero, so the method returns before that division.
        /// </summary>
        public static double DistanceToLine(double ax, double ay, double bx, double by, double x, double y)
        {
            double dot1 = (ax - bx) * (x - bx) + (ay - by) * (y - by);
            if (dot1 <= 0)
                return Math.Sqrt((x - bx) * (x - bx) + (y - by) * (y - by));

            double dot2 = (bx - ax) * (x - ax) + (by - ay) * (y - ay);
            if (dot2 <= 0)
                return Math.Sqrt((x - ax) * (x - ax) + (y - ay) * (y - ay));

            double d = Math.Abs((by - ay) * x - (bx - ax) * y + bx * ay - by * ax) / Math.Sqrt((ay - by) * (ay - by) + (ax - bx) * (ax - bx));
            return d;
        }

        /// <summary>
        /// distance and side are in-out values, so a match is recorded only when it beats what they
        /// already hold; a distance of 0 counts as no match yet. Returns true only when it records
        /// a new side.
        /// </summary>
        public static bool ShortestSnapRect(ref double distance, ref Side side, Rect rectA, Rect rectB, bool outside, double snapDist, Side onlySide = Side.unknown)
        {
            Point pointA = new Point(rectA.X + rectA.Width / 2, rectA.Y + rectA.Height / 2);
            Point pointB = new Point(rectB.X + rectB.Width / 2, rectB.Y + rectB.Height / 2);

            // The centers decide which side of rectB that rectA faces. The overlap flags require
            // the two rectangles to share some extent on the other axis.
            bool AtoL = pointA.X < pointB.X;
            bool AtoT = pointA.Y < pointB.Y;
            bool AtoR = pointA.X > pointB.X;
            bool AtoB = pointA.Y > pointB.Y;
            bool HorzOverlap = ((rectA.X + rectA.Width > rectB.X) && (rectA.X < rectB.X + rectB.Width));
            bool VertOverlap = ((rectA.Y + rectA.Height > rectB.Y) && (rectA.Y < rectB.Y + rectB.Height));

            // Sides are tried in the order left, top, right, bottom, and the method returns at the
            // first that qualifies, even if a later side is nearer. Example for left with outside:
            // rectA at X 0 with width 50 and rectB at X 55 give d = 5. With snapDist 10 and
            // distance 0, it stores 5 and left.
            if (AtoL && VertOverlap)
            {
                if (onlySide == Side.unknown || onlySide == Side.left)
                {
                    double d = Math.Abs(rectB.X - (rectA.X + (outside ? rectA.Width : 0)));
                    if (d < snapDist) 
                    { 
                        if (distance == 0 || d < distance)
                        {distance = d; side = Side.left; return true; }
                    }
                }
            }
            if (AtoT && HorzOverlap)
            {
                if (onlySide == Side.unknown || onlySide == Side.top)
                {
                    double d = Math.Abs(rectB.Y - (rectA.Y + (outside ? rectA.Height : 0)));
                    if (d < snapDist) 
                    { 
                        if (distance == 0 || d < distance)
                        { distance = d; side = Side.top; return true; }
                    }
                }
            }
            // For right and bottom the edge pairing flips: with outside, A's left edge is measured
            // against B's right edge; otherwise the two right edges are compared.
            if (AtoR && VertOverlap)
            {
                if (onlySide == Side.unknown || onlySide == Side.right)
                {
                    double d = Math.Abs((rectB.X + rectB.Width) - (rectA.X + (outside ? 0 : rectA.Width)));
                    if (d < snapDist) 
                    { 
                        if (distance == 0 || d < distance)
                        { distance = d; side = Side.right; return true; }
                    }
                }
            }
            if (AtoB && HorzOverlap)
            {
                if (onlySide == Side.unknown ||  onlySide == Side.bottom)
                {
                    double d = Math.Abs((rectB.Y + rectB.Height) - (rectA.Y + (outside ? 0 : rectA.Height)));
                    if (d < snapDist) 
                    { 
                        if (distance == 0 || d < distance)
                        { distance = d; side = Side.bottom; return true; }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one closed, filled figure that starts at the first vertex and runs a polyline
        /// through every vertex. The collection needs at least one point.
        /// </summary>
        public static PathGeometry GetPathGeometry(PointCollection vertices)
        {
            var points = vertices;
            var lineSegments = new List<PathSegment>{ new PolyLineSegment(points, true) };

            var pathGeometry = new PathGeometry();
            pathGeometry.Figures.Add(new PathFigure(vertices[0], lineSegments, true));

            return pathGeometry;
        }

        /// <summary>
        /// FillContainsWithDetail reports Empty only when the filled areas are disjoint. Partial
        /// overlap and containment either way all return true.
        /// </summary>
        public static bool IsPolygonsIntersecting(PointCollection a, PointCollection b)
        {
            var geoA = GetPathGeometry(a);
            var geoB = GetPathGeometry(b);

            return geoA.FillContainsWithDetail(geoB) != IntersectionDetail.Empty;
        }

        /// <summary>
        /// Area of the region both polygons cover, taken from an Intersect combined geometry; it is
        /// 0 when they are disjoint.
        /// </summary>
        public static double IntersectionArea(PointCollection a, PointCollection b)
        {
            var geoA = GetPathGeometry(a);
            var geoB = GetPathGeometry(b);

            var combined = new CombinedGeometry(GeometryCombineMode.Intersect, geoA, geoB);
            double area = combined.GetArea();
            return area;
        }

        /// <summary>
        /// Shifts every point by the smallest X and smallest Y so the bounding box starts at (0,0).
        /// Example: (5,7) and (9,8) become (0,0) and (4,1). Null or empty input is returned as
        /// given; any other input yields a new collection.
        /// </summary>
        public static PointCollection NormalizeToOrigin(PointCollection points)
        {
            if (points == null || points.Count == 0)
                return points;

            double originX = points.Min(p => p.X);
            double originY = points.Min(p => p.Y);

            var newPoints = new PointCollection(points.Count);
            foreach (var p in points)
            {
                newPoints.Add(new Point(p.X - originX, p.Y - originY));
            }
            return newPoints;
        }

        /// <summary>
        /// Point is a value type, so the caller's point is unchanged. Returns point minus origin,
        /// which AddToOrigin below reverses.
        /// </summary>
        public static Point NormalizeToOrigin(Point origin, Point point)
        {
            point.X -= origin.X;
            point.Y -= origin.Y;
            return point;
        }

        public static Point AddToOrigin(Point origin, Point point)
        {
            point.X += origin.X;
            point.Y += origin.Y;
            return point;
        }

        // 2d cross product (z-component)
        public static double Cross(Point a, Point b, Point c)
        {
            // The sign tells which side of line ab the point c lies on, and zero means collinear.
            // The magnitude is twice the area of triangle abc.
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        // true if p1p2 crosses q1q2
        public static bool LinesIntersect(Point p1, Point p2, Point q1, Point q2)
        {
            // Each segment must have the other's endpoints strictly on opposite sides, so touching
            // endpoints and collinear overlap do not count.
            double d1 = Cross(p1, p2, q1);
            double d2 = Cross(p1, p2, q2);
            double d3 = Cross(q1, q2, p1);
            double d4 = Cross(q1, q2, p2);
            return (d1 * d2 < 0) && (d3 * d4 < 0);
        }
        /// <summary>
        /// The outline crosses itself when either pair of opposite sides, AB with CD or BC with DA,
        /// crosses.
        /// </summary>
        public static bool IsBowTie(Point A, Point B, Point C, Point D)
        {
            // Order: A,B,C,D
            return LinesIntersect(A, B, C, D) || LinesIntersect(B, C, D, A);
        }

        // True if quad is concave at any vertex
        public static bool IsConcave(Point A, Point B, Point C, Point D)
        {
            // Turn direction at each corner in order; a straight corner gives zero and counts as
            // neither sign.
            double c1 = Cross(A, B, C);
            double c2 = Cross(B, C, D);
            double c3 = Cross(C, D, A);
            double c4 = Cross(D, A, B);

            bool hasPos = (c1 > 0 || c2 > 0 || c3 > 0 || c4 > 0);
            bool hasNeg = (c1 < 0 || c2 < 0 || c3 < 0 || c4 < 0);

            return hasPos && hasNeg; // mixed sign = concave
        }

        public static Point GetLineCenter(Point A, Point B)
        {
            return new Point(
                (A.X + B.X) / 2,
                (A.Y + B.Y) / 2);
        }

        /// <summary>
        /// Plain vertex average, not the area centroid; the two differ for uneven quads.
        /// </summary>
        public static Point GetPolyCenter(Point A, Point B, Point C, Point D)
        {
            return new Point(
                (A.X + B.X + C.X + D.X) / 4,
                (A.Y + B.Y + C.Y + D.Y) / 4);
        }

        /// <summary>
        /// Shoelace centroid: each edge's cross term adds to the area and to the weighted
        /// coordinate sums. Example square (0,0),(2,0),(2,2),(0,2): area 4, sums 24 and 24, factor
        /// 1/24, giving (1,1). Reversing the order flips the sign of both area and sums, so the
        /// result is unchanged.
        /// </summary>
        public static Point GetPolyCenterCentroid(Point p0, Point p1, Point p2, Point p3)
        {
            // Order in clockwise or counter-clockwise
            Point[] vertices = { p0, p1, p2, p3 };

            double signedArea = 0;
            double cx = 0, cy = 0;

            for (int i = 0; i < vertices.Length; i++)
            {
                var current = vertices[i];
                var next = vertices[(i + 1) % vertices.Length];

                double cross = current.X * next.Y - next.X * current.Y;
                signedArea += cross;
                cx += (current.X + next.X) * cross;
                cy += (current.Y + next.Y) * cross;
            }

            signedArea *= 0.5;

            // Zero area, as with collinear points, would divide by zero, so the vertex average is
            // used instead.
            if (signedArea == 0)
                return GetPolyCenter(p0, p1, p2, p3);

            double factor = 1.0 / (6.0 * signedArea);
            return new Point(cx * factor, cy * factor);
        }
    }


}
