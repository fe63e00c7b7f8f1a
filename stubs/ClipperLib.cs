// Stand-in for Pathfinding.ClipperLib, the game's copy of a polygon clipper: only the members the
// plug-in calls, each handing its work to the Clipper2 package.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Pathfinding.ClipperLib
{
    public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor }
    public enum PolyType { ptSubject, ptClip }
    public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative }
    public enum JoinType { jtSquare, jtRound, jtMiter }
    public enum EndType { etClosedPolygon, etClosedLine, etOpenButt, etOpenSquare, etOpenRound }

    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long x, long y)
        {
            X = x;
            Y = y;
        }
    }

    public sealed class Clipper
    {
        private readonly Paths64 _subjects = new Paths64();
        private readonly Paths64 _clips = new Paths64();

        /// <summary>Clipper2 always returns simple polygons, so this is only kept.</summary>
        public bool StrictlySimple { get; set; }
        public bool PreserveCollinear { get; set; }

        public bool AddPaths(List<List<IntPoint>> paths, PolyType type, bool closed)
        {
            foreach (List<IntPoint> path in paths)
                (type == PolyType.ptSubject ? _subjects : _clips).Add(ToPath64(path));
            // Clipper 6 answers whether any path was actually taken in, rejecting closed paths
            // with too few points. This stub answers true for any non-empty list, even one of
            // degenerate paths.
            return paths.Count > 0;
        }

        public bool Execute(ClipType clipType, List<List<IntPoint>> solution, PolyFillType subjectFill, PolyFillType clipFill)
        {
            Clipper64 clipper = new Clipper64 { PreserveCollinear = PreserveCollinear };
            clipper.AddSubject(_subjects);
            if (_clips.Count > 0) clipper.AddClip(_clips);
            Paths64 result = new Paths64();
            // Only subjectFill reaches Clipper2, which takes one fill rule for subjects and clips
            // alike. Clipper 6 fills clip paths by their own clipFill, so results can differ when
            // the two fill types differ.
            bool ok = clipper.Execute(ToClipType(clipType), ToFillRule(subjectFill), result);
            solution.Clear();
            solution.AddRange(result.Select(FromPath64));
            return ok;
        }

        public static bool Orientation(List<IntPoint> path)
        {
            return Clipper2Lib.Clipper.IsPositive(ToPath64(path));
        }

        public static List<IntPoint> CleanPolygon(List<IntPoint> path, double distance = 1.415)
        {
            Path64 cleaned = Clipper2Lib.Clipper.StripDuplicates(ToPath64(path), true);
            cleaned = Clipper2Lib.Clipper.SimplifyPath(cleaned, distance, true);
            return FromPath64(cleaned);
        }

        public static List<List<IntPoint>> OffsetPaths(List<List<IntPoint>> paths, double delta, JoinType joinType, EndType endType, double limit)
        {
            Paths64 input = new Paths64(paths.Select(ToPath64));
            Paths64 result = Clipper2Lib.Clipper.InflatePaths(input, delta, ToJoinType(joinType), ToEndType(endType), limit);
            return result.Select(FromPath64).ToList();
        }

        private static Path64 ToPath64(List<IntPoint> path)
        {
            return new Path64(path.Select(p => new Point64(p.X, p.Y)));
        }

        private static List<IntPoint> FromPath64(Path64 path)
        {
            return path.Select(p => new IntPoint(p.X, p.Y)).ToList();
        }

        private static Clipper2Lib.ClipType ToClipType(ClipType type)
        {
            switch (type)
            {
                case ClipType.ctIntersection: return Clipper2Lib.ClipType.Intersection;
                case ClipType.ctUnion: return Clipper2Lib.ClipType.Union;
                case ClipType.ctDifference: return Clipper2Lib.ClipType.Difference;
                default: return Clipper2Lib.ClipType.Xor;
            }
        }

        private static FillRule ToFillRule(PolyFillType type)
        {
            switch (type)
            {
                case PolyFillType.pftEvenOdd: return FillRule.EvenOdd;
                case PolyFillType.pftNonZero: return FillRule.NonZero;
                case PolyFillType.pftPositive: return FillRule.Positive;
                default: return FillRule.Negative;
            }
        }

        private static Clipper2Lib.JoinType ToJoinType(JoinType type)
        {
            switch (type)
            {
                case JoinType.jtSquare: return Clipper2Lib.JoinType.Square;
                case JoinType.jtRound: return Clipper2Lib.JoinType.Round;
                default: return Clipper2Lib.JoinType.Miter;
            }
        }

        private static Clipper2Lib.EndType ToEndType(EndType type)
        {
            switch (type)
            {
                case EndType.etClosedPolygon: return Clipper2Lib.EndType.Polygon;
                case EndType.etClosedLine: return Clipper2Lib.EndType.Joined;
                case EndType.etOpenButt: return Clipper2Lib.EndType.Butt;
                case EndType.etOpenSquare: return Clipper2Lib.EndType.Square;
                default: return Clipper2Lib.EndType.Round;
            }
        }
    }
}
