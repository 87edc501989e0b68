/*
 * Computes where a tile dragged on a WPF Canvas should land so that it snaps to, or is pulled
 * toward, the edges, centers and fixed-gap positions of other TileShell children, and draws guide
 * lines, halos and a ring to show that pull. Calculate returns a MagneticResult that UpdateVisuals
 * turns into overlay elements, and ResolveOverlap can then push a position out of neighbors'
 * spacing margins. GetMagneticCluster gathers tiles that touch edge to edge, and
 * PushNeighborsAfterResize moves tiles downward after one grows. All settings and state are static
 * and shared: IsEnabled and the suppression flag gate both calculation and visuals, and the
 * overlay list and last-snapped targets carry over between UpdateVisuals calls until
 * ClearAllVisuals resets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace NORROMEX
{
    /// <summary>
    /// Every member is static, so the settings, the suppression flag, the overlay list and the
    /// pulse tracking are shared by every canvas and drag that uses this class.
    /// </summary>
    public static class MagneticAlignmentHelper
    {
        /// <summary>
        /// Distance in canvas units within which a candidate alignment counts at all. It also sets
        /// the size of the ring drawn around the dragged tile.
        /// </summary>
        public static double MagneticRange { get; set; } = 55.0;
        /// <summary>
        /// At or below this distance an axis snaps fully. Between it and MagneticRange the position
        /// is only pulled part way. If it is set at or above MagneticRange, every in-range
        /// candidate snaps fully and the partial-pull branch never runs.
        /// </summary>
        public static double SnapThreshold { get; set; } = 8.0;
        /// <summary>
        /// Scales only the partial pull. Full snaps always move the whole delta.
        /// </summary>
        public static double MagneticStrength { get; set; } = 1.0;
        /// <summary>
        /// Gap kept between tiles: for gap snap targets, as the overlap margin in ResolveOverlap
        /// and PushNeighborsAfterResize, and as the base of the cluster adjacency tolerance.
        /// </summary>
        public static double FixedSpacing { get; set; } = 5.0;

        /// <summary>
        /// Master toggle. When false, no snapping or visuals occur.
        /// </summary>
        public static bool IsEnabled { get; set; } = false;

        /// <summary>
        /// True when the last enabled Calculate produced a guide on either axis. It is cleared by
        /// Suppress, ClearAllVisuals and a Calculate made while disabled or suppressed.
        /// </summary>
        public static bool IsMagneticActive { get; private set; } = false;

        /// <summary>Disables magnetic snapping and visuals while set.</summary>
        private static bool _suppressed;

        /// <summary>
        /// Suppression lasts until ResetSuppression or ClearAllVisuals. While it lasts, Calculate
        /// returns the proposed position unchanged, and UpdateVisuals removes existing overlays and
        /// draws nothing.
        /// </summary>
        public static void Suppress() { _suppressed = true; IsMagneticActive = false; }
        public static void ResetSuppression() { _suppressed = false; }

        /// <summary>
        /// GuideX and GuideY are -1 when that axis found no candidate in range. SnappedX and
        /// SnappedY are true only for a full snap, not a partial pull.
        /// </summary>
        public struct MagneticResult
        {
            public double X, Y;
            public bool SnappedX, SnappedY;
            public double GuideX, GuideY;
            public FrameworkElement? TargetX;
            public FrameworkElement? TargetY;
        }

        // Track last snapped targets for visual feedback
        private static FrameworkElement? _lastSnappedTargetX;
        /// <summary>
        /// These hold the tile that last got a full snap on each axis, so PulseSnap fires once per
        /// lock and not on every drag update.
        /// </summary>
        private static FrameworkElement? _lastSnappedTargetY;

        // Visual state
        private static readonly List<UIElement> _overlays = new();
        /// <summary>
        /// Each look comes in a snap variant and a pull variant. The pull variants are more
        /// transparent, or the same color at lower alpha.
        /// </summary>
        private static readonly SolidColorBrush SnapLineBrush = new(Color.FromArgb(255, 80, 200, 255));
        private static readonly SolidColorBrush PullLineBrush = new(Color.FromArgb(80, 80, 200, 255));
        private static readonly SolidColorBrush SnapGlowBrush = new(Color.FromArgb(255, 0, 180, 255));
        private static readonly SolidColorBrush PullGlowBrush = new(Color.FromArgb(200, 0, 180, 255));
        private static readonly SolidColorBrush RingBrush = new(Color.FromArgb(100, 80, 200, 255));
        private static readonly SolidColorBrush RingSnapBrush = new(Color.FromArgb(200, 80, 200, 255));
        /// <summary>
        /// Dash patterns are used only for the pull (not snapped) look. Snapped lines and rings are
        /// solid.
        /// </summary>
        private static readonly DoubleCollection LineDash = new() { 4, 3 };
        private static readonly DoubleCollection RingDash = new() { 3, 4 };

        /// <summary>
        /// Calculates where the dragged tile should be placed, considering magnetic
        /// snapping to neighbor edges/centers and the fixed spacing gap.
        /// excludeElements: optional set of canvas children to ignore (e.g. cluster members).
        /// </summary>
        public static MagneticResult Calculate(
            FrameworkElement dragged,
            Canvas canvas,
            double proposedX,
            double proposedY,
            IEnumerable<UIElement>? excludeElements = null)
        {
            // The result starts as "no change": the proposed position with no guides, so every
            // early return hands back exactly what the caller proposed.
            var result = new MagneticResult
            {
                X = proposedX,
                Y = proposedY,
                GuideX = -1,
                GuideY = -1
            };

            if (!IsEnabled || _suppressed)
            {
                IsMagneticActive = false;
                return result;
            }

            double dw = dragged.ActualWidth;
            double dh = dragged.ActualHeight;
            // A tile with no layout size yet cannot be measured, so its proposed position is
            // returned without snapping.
            if (dw <= 0 || dh <= 0) return result;

            double spacing = FixedSpacing;

            // Edges and centers of the dragged tile at the proposed spot, not at its current
            // canvas position.
            double pdLeft = proposedX;
            double pdRight = proposedX + dw;
            double pdCX = proposedX + dw / 2.0;
            double pdTop = proposedY;
            double pdBottom = proposedY + dh;
            double pdCY = proposedY + dh / 2.0;

            // Best snap candidates
            double bestDeltaX = 0;
            // Best distances start at MaxValue, so the first candidate within MagneticRange on
            // each axis is always taken.
            double bestDistX = double.MaxValue;
            double bestGuideX = -1;
            double bestDeltaY = 0;
            double bestDistY = double.MaxValue;
            double bestGuideY = -1;

            FrameworkElement? bestTargetX = null;
            FrameworkElement? bestTargetY = null;

            // The exclude list is copied to a HashSet so each child check is a constant-time
            // lookup.
            var excludeSet = excludeElements != null ? new HashSet<UIElement>(excludeElements) : null;

            foreach (UIElement child in canvas.Children)
            {
                if (child == dragged) continue;
                // Only TileShell children are candidates, which skips overlay lines, halos and
                // rings this class adds to the same canvas.
                if (child is not TileShell neighbor) continue;
                if (excludeSet != null && excludeSet.Contains(child)) continue;

                double nLeft = Canvas.GetLeft(neighbor);
                double nTop = Canvas.GetTop(neighbor);
                // A NaN Left or Top means the neighbor's canvas position was never set, so it has
                // no edges to align with.
                if (double.IsNaN(nLeft) || double.IsNaN(nTop)) continue;

                double nw = neighbor.ActualWidth;
                double nh = neighbor.ActualHeight;
                if (nw <= 0 || nh <= 0) continue;

                double nRight = nLeft + nw;
                double nBottom = nTop + nh;
                double nCX = nLeft + nw / 2.0;
                double nCY = nTop + nh / 2.0;

                // ---- X axis snapping (edges, spacing gaps and center) ----
                TryAlign(pdLeft, nLeft, neighbor, ref bestDeltaX, ref bestDistX, ref bestGuideX, nLeft, ref bestTargetX);
                // Each neighbor offers five X candidates: left to left, right to right, two gap
                // positions and center to center. Only the single closest over all neighbors is
                // kept.
                TryAlign(pdRight, nRight, neighbor, ref bestDeltaX, ref bestDistX, ref bestGuideX, nRight, ref bestTargetX);
                // Places the dragged tile left of the neighbor with the fixed gap, but the guide
                // is drawn at the neighbor's own left edge. Example: nLeft 200, spacing 5, width
                // 100, proposedX 92 gives pdRight 192 and target 195, so delta is 3 and X snaps to
                // 95.
                TryAlign(pdRight, nLeft - spacing, neighbor, ref bestDeltaX, ref bestDistX, ref bestGuideX, nLeft, ref bestTargetX);
                TryAlign(pdLeft, nRight + spacing, neighbor, ref bestDeltaX, ref bestDistX, ref bestGuideX, nRight, ref bestTargetX);
                // TryAlign replaces a candidate only when the new one is strictly closer. On a
                // tie, the earlier check and the earlier child in Children order win.
                TryAlign(pdCX, nCX, neighbor, ref bestDeltaX, ref bestDistX, ref bestGuideX, nCX, ref bestTargetX);

                // ---- Y axis edge snapping ----
                TryAlign(pdTop, nTop, neighbor, ref bestDeltaY, ref bestDistY, ref bestGuideY, nTop, ref bestTargetY);
                // The Y checks mirror the X checks: top to top, bottom to bottom, gap above, gap
                // below and center to center.
                TryAlign(pdBottom, nBottom, neighbor, ref bestDeltaY, ref bestDistY, ref bestGuideY, nBottom, ref bestTargetY);
                TryAlign(pdBottom, nTop - spacing, neighbor, ref bestDeltaY, ref bestDistY, ref bestGuideY, nTop, ref bestTargetY);
                TryAlign(pdTop, nBottom + spacing, neighbor, ref bestDeltaY, ref bestDistY, ref bestGuideY, nBottom, ref bestTargetY);
                TryAlign(pdCY, nCY, neighbor, ref bestDeltaY, ref bestDistY, ref bestGuideY, nCY, ref bestTargetY);
            }

            // ----- APPLY X -----
            if (bestDistX <= MagneticRange)
            {
                // Within SnapThreshold the full delta is applied and the axis counts as snapped.
                if (bestDistX <= SnapThreshold)
                {
                    result.X = proposedX + bestDeltaX;
                    result.SnappedX = true;
                }
                else
                {
                    // Partial pull: magnetic strength controls how much of the delta is applied
                    double pullWeight = 1.0 - (bestDistX - SnapThreshold) / (MagneticRange - SnapThreshold);
                    // The weight falls linearly from 1 at SnapThreshold to 0 at MagneticRange.
                    // Example with defaults: a distance of 31.5 gives 1 - 23.5/47 = 0.5, so a
                    // delta of 31.5 moves X by 15.75 at strength 1.
                    result.X = proposedX + bestDeltaX * MagneticStrength * pullWeight;
                }
                // The guide and target are reported for partial pulls too, so visuals show the
                // pull before the snap locks.
                result.GuideX = bestGuideX;
                result.TargetX = bestTargetX;
            }

            // ----- APPLY Y -----
            if (bestDistY <= MagneticRange)
            {
                if (bestDistY <= SnapThreshold)
                {
                    result.Y = proposedY + bestDeltaY;
                    result.SnappedY = true;
                }
                else
                {
                    double pullWeight = 1.0 - (bestDistY - SnapThreshold) / (MagneticRange - SnapThreshold);
                    result.Y = proposedY + bestDeltaY * MagneticStrength * pullWeight;
                }
                result.GuideY = bestGuideY;
                result.TargetY = bestTargetY;
            }

            // A guide at coordinate 0 is valid, so the test is >= 0 and not > 0.
            IsMagneticActive = result.GuideX >= 0 || result.GuideY >= 0;
            return result;
        }

        /// <summary>
        /// Finds the gap from dragEdge to targetEdge and keeps it if it beats the current best and
        /// is within range. guidePos is passed separately from targetEdge so that gap snaps draw
        /// their guide on the neighbor's real edge, not at the spacing offset.
        /// </summary>
        private static void TryAlign(
            double dragEdge, double targetEdge,
            FrameworkElement target,
            ref double bestDelta, ref double bestDist, ref double bestGuide,
            double guidePos,
            ref FrameworkElement? bestTarget)
        {
            double delta = targetEdge - dragEdge;
            double dist = Math.Abs(delta);
            if (dist < bestDist && dist <= MagneticRange)
            {
                bestDist = dist;
                bestDelta = delta;
                bestGuide = guidePos;
                bestTarget = target;
            }
        }

        /// <summary>
        /// If dragged tile overlaps any neighbor, nudges it along the overlap axis
        /// so it sits at spacing distance. Returns adjusted X/Y.
        /// </summary>
        public static (double X, double Y) ResolveOverlap(
            FrameworkElement dragged,
            Canvas canvas,
            double x,
            double y,
            IEnumerable<UIElement>? excludeElements = null)
        {
            // The dragged tile's size is needed to find its far edges at (x, y). A tile with no
            // size is returned unchanged.
            double dw = dragged.ActualWidth;
            double dh = dragged.ActualHeight;
            double sp = FixedSpacing;
            if (dw <= 0 || dh <= 0) return (x, y);

            // Current position of moving element (dragged's current Canvas pos)
            double curX = Canvas.GetLeft(dragged);
            // The current position decides which side the tile approaches from. A NaN position
            // falls back to the proposed one.
            double curY = Canvas.GetTop(dragged);
            if (double.IsNaN(curX)) curX = x;
            if (double.IsNaN(curY)) curY = y;

            // Determine canvas content width to prevent pushing off-screen
            double maxX = double.MaxValue;
            // Only the parent's width limits the tile. There is no bottom limit, so vertical
            // pushes are never clamped except at 0.
            if (canvas.Parent is FrameworkElement parentFw && parentFw.ActualWidth > 0)
                maxX = parentFw.ActualWidth;

            var excludeSet = excludeElements != null ? new HashSet<UIElement>(excludeElements) : null;

            // Collect blocker bounds (non-excluded children, excluding dragged)
            var blockers = new List<(double left, double top, double w, double h)>();
            // Blocker bounds are read once here. Later pushes change only x and y, not the
            // blockers.
            foreach (UIElement child in canvas.Children)
            {
                if (child == dragged) continue;
                if (child is not TileShell s) continue;
                if (excludeSet != null && excludeSet.Contains(child)) continue;
                double bLeft = Canvas.GetLeft(s);
                double bTop = Canvas.GetTop(s);
                if (double.IsNaN(bLeft) || double.IsNaN(bTop)) continue;
                double bw = s.ActualWidth;
                double bh = s.ActualHeight;
                if (bw <= 0 || bh <= 0) continue;
                blockers.Add((bLeft, bTop, bw, bh));
            }

            // Helper: check if a candidate position at (newX, newY) overlaps any blocker
            bool AnyOverlap(double nx, double ny)
            {
                // The spacing margin is added to both sides, so tiles closer than FixedSpacing
                // count as overlapping, while tiles exactly FixedSpacing apart do not, because the
                // comparison is strict.
                foreach (var (bLeft, bTop, bw, bh) in blockers)
                {
                    bool xOverlap = nx < bLeft + bw + sp && nx + dw + sp > bLeft;
                    bool yOverlap = ny < bTop + bh + sp && ny + dh + sp > bTop;
                    if (xOverlap && yOverlap) return true;
                }
                return false;
            }

            // Resolve against each blocker in turn
            foreach (var (bLeft, bTop, bw, bh) in blockers)
            {
                // Each blocker is tested against the x and y left by earlier blockers, so the
                // Children order affects the result. A later push can move the tile back into an
                // earlier blocker, which the final AnyOverlap check catches.
                bool xOverlap = x < bLeft + bw + sp && x + dw + sp > bLeft;
                bool yOverlap = y < bTop + bh + sp && y + dh + sp > bTop;
                if (!xOverlap || !yOverlap) continue;

                // Centers use the current position, not the proposed one, so "the side the tile
                // comes from" means where it sat before this move.
                double dragCX = curX + dw / 2.0;
                double dragCY = curY + dh / 2.0;
                double bCX = bLeft + bw / 2.0;
                double bCY = bTop + bh / 2.0;

                // Each value is how far the tile would have to move to clear that side, including
                // the gap. Example: blocker Left 200 and width 100, x 180, width 50, spacing 5
                // gives overlapLeft 35 and overlapRight 125, so the tile is pushed left to 145.
                double overlapLeft = (x + dw + sp) - bLeft;
                double overlapRight = (bLeft + bw + sp) - x;
                double overlapTop = (y + dh + sp) - bTop;
                double overlapBottom = (bTop + bh + sp) - y;
                double minOverlap = Math.Min(Math.Min(overlapLeft, overlapRight), Math.Min(overlapTop, overlapBottom));

                // Resolve toward the side with least overlap, preferring the side the tile comes from
                double newX = x, newY = y;
                // The first four branches need the side with the least depth and an approach from
                // that side. The last four fall back to the least depth alone. Exact equality
                // works because minOverlap is one of the four values.
                if (minOverlap == overlapLeft && dragCX <= bCX)
                    newX = bLeft - dw - sp;
                else if (minOverlap == overlapRight && dragCX >= bCX)
                    newX = bLeft + bw + sp;
                else if (minOverlap == overlapTop && dragCY <= bCY)
                    newY = bTop - dh - sp;
                else if (minOverlap == overlapBottom && dragCY >= bCY)
                    newY = bTop + bh + sp;
                else if (minOverlap == overlapLeft)
                    newX = bLeft - dw - sp;
                else if (minOverlap == overlapRight)
                    newX = bLeft + bw + sp;
                else if (minOverlap == overlapTop)
                    newY = bTop - dh - sp;
                else
                    newY = bTop + bh + sp;

                // Check if moved position is still within canvas; if not, revert
                if (newX + dw > maxX && newX != x)
                {
                    // If a horizontal push would cross the parent's width, X is kept and the tile
                    // goes above or below the blocker instead, chosen by how the two vertical
                    // centers compare.
                    newX = x;
                    if (dragCY <= bCY)
                        newY = bTop - dh - sp;
                    else
                        newY = bTop + bh + sp;
                }

                // The position after this blocker becomes the input for the next one.
                x = newX;
                y = newY;
            }

            // Clamping to the canvas origin and the parent width can move the tile back into a
            // blocker. The AnyOverlap check after this clamp handles that.
            x = Math.Max(0, x);
            y = Math.Max(0, y);
            if (maxX < double.MaxValue)
                x = Math.Min(x, maxX - dw);

            // If resolution still leaves overlap, revert to original position
            if (AnyOverlap(x, y)) { x = curX; y = curY; }

            // The result is either a position clear of every blocker's spacing margin, or the
            // tile's current position when no clear spot was found. That current position is not
            // itself checked for overlap.
            return (x, y);
        }

        /// <summary>
        /// Builds a magnetic cluster starting from a source tile, expanding to all
        /// edge-adjacent tiles (touching within spacing threshold).
        /// </summary>
        public static List<TileShell> GetMagneticCluster(TileShell source, Canvas canvas)
        {
            // A null source or canvas gives an empty list, not an exception.
            var cluster = new List<TileShell>();
            if (source == null || canvas == null) return cluster;

            // The source is marked visited before the search, so it appears exactly once and
            // first. The visited set keeps every tile from being enqueued twice.
            var visited = new HashSet<TileShell>();
            var queue = new Queue<TileShell>();
            queue.Enqueue(source);
            visited.Add(source);

            // With the default spacing the tolerance is 8, so tiles placed with a 5 gap by
            // snapping, or nearly so, still count as touching.
            double spacing = FixedSpacing + 3.0; // small tolerance

            while (queue.Count > 0)
            {
                // Breadth-first search: the list holds tiles in order of hop distance from the
                // source.
                var current = queue.Dequeue();
                cluster.Add(current);

                double cLeft = Canvas.GetLeft(current);
                double cTop = Canvas.GetTop(current);
                double cw = current.ActualWidth;
                double ch = current.ActualHeight;

                // Non-TileShell children such as overlays are skipped. Tiles with no position or
                // size are never joined.
                foreach (var child in canvas.Children)
                {
                    if (child is not TileShell neighbor) continue;
                    if (visited.Contains(neighbor)) continue;

                    double nLeft = Canvas.GetLeft(neighbor);
                    double nTop = Canvas.GetTop(neighbor);
                    if (double.IsNaN(nLeft) || double.IsNaN(nTop)) continue;
                    double nw = neighbor.ActualWidth;
                    double nh = neighbor.ActualHeight;
                    if (nw <= 0 || nh <= 0) continue;

                    // Check left-right adjacency (vertical neighbors)
                    bool adjX = (Math.Abs(cLeft + cw - nLeft) <= spacing ||
                                 Math.Abs(nLeft + nw - cLeft) <= spacing) &&
                                 cTop < nTop + nh && cTop + ch > nTop;

                    // Check top-bottom adjacency (horizontal neighbors)
                    bool adjY = (Math.Abs(cTop + ch - nTop) <= spacing ||
                                 Math.Abs(nTop + nh - cTop) <= spacing) &&
                                 cLeft < nLeft + nw && cLeft + cw > nLeft;

                    // adjX needs facing vertical edges within tolerance plus a strict vertical
                    // overlap, so tiles touching only at a corner do not join. Example: current 0
                    // to 100 wide and neighbor Left 105 gives a gap of 5, which joins if their
                    // vertical ranges overlap. Math.Abs also lets tiles that overlap by up to the
                    // tolerance join.
                    if (adjX || adjY)
                    {
                        visited.Add(neighbor);
                        queue.Enqueue(neighbor);
                    }
                }
            }

            // The cluster always contains the source, even if it has no position or size.
            return cluster;
        }

        /// <summary>
        /// After resizing a tile, checks if it now overlaps its neighbors and
        /// pushes them apart so they don't go crazy overlapping. Runs iteratively
        /// until no overlaps remain (at most one pass per tile plus one).
        /// </summary>
        public static void PushNeighborsAfterResize(TileShell? resized, Canvas canvas)
        {
            // A null tile or canvas makes this a no-op.
            if (resized == null || canvas == null) return;

            double spacing = FixedSpacing;
            // Passes are capped at the tile count plus one, so the loop always ends even if pushes
            // keep creating new overlaps.
            int maxPasses = canvas.Children.OfType<TileShell>().Count() + 1;

            for (int pass = 0; pass < maxPasses; pass++)
            {
                bool anyOverlap = false;
                // The tile list is rebuilt each pass, and neighbor positions are read fresh, so a
                // push earlier in a pass counts for later pairs. The outer tile's own bounds are
                // read once per tile.
                var children = canvas.Children.OfType<TileShell>().ToList();

                // Collect all tile bounds
                foreach (var tile in children)
                {
                    double tLeft = Canvas.GetLeft(tile);
                    double tTop = Canvas.GetTop(tile);
                    double tw = tile.ActualWidth;
                    double th = tile.ActualHeight;
                    if (double.IsNaN(tLeft) || double.IsNaN(tTop) || tw <= 0 || th <= 0) continue;

                    foreach (var neighbor in children)
                    {
                        if (neighbor == tile) continue;

                        double nLeft = Canvas.GetLeft(neighbor);
                        double nTop = Canvas.GetTop(neighbor);
                        double nw = neighbor.ActualWidth;
                        double nh = neighbor.ActualHeight;
                        if (double.IsNaN(nLeft) || double.IsNaN(nTop) || nw <= 0 || nh <= 0) continue;

                        // Overlap includes the spacing margin, so a neighbor closer than
                        // FixedSpacing is treated as overlapping.
                        bool xOverlap = nLeft < tLeft + tw + spacing && nLeft + nw + spacing > tLeft;
                        bool yOverlap = nTop < tTop + th + spacing && nTop + nh + spacing > tTop;

                        if (!xOverlap || !yOverlap) continue;

                        // Neighbor is overlapping. Should this neighbor get pushed?
                        // The resized tile itself is never pushed; neighbors of the resized
                        // tile are always pushed, others only if positioned below.
                        if (neighbor == resized) continue;
                        // The resized tile pushes every overlapping neighbor, even one above it,
                        // which ends up directly below the resized tile.
                        double nCenterY = nTop + nh / 2.0;
                        double tCenterY = tTop + th / 2.0;
                        // Other tiles push only neighbors whose center is strictly lower, so
                        // pushes cascade downward and never move a tile up.
                        if (tile != resized && nCenterY <= tCenterY) continue; // not below, don't push

                        // Push straightforward: move neighbor's top edge to below this tile
                        double newTop = tTop + th + spacing;
                        // Only Top changes, and Left stays the same. Example: a tile at Top 0 and
                        // height 120 with spacing 5 puts the neighbor at Top 125.
                        Canvas.SetTop(neighbor, newTop);
                        anyOverlap = true;
                    }
                }

                // A pass with no push means no qualifying overlaps remain, so the loop stops
                // early.
                if (!anyOverlap) break;
            }
        }

        /// <summary>
        /// Updates or creates visual indicators. Call when magnetic state changes.
        /// </summary>
        public static void UpdateVisuals(Canvas canvas, FrameworkElement dragged, MagneticResult result)
        {
            // Overlays are rebuilt from scratch on every call, so only one set exists at a time.
            ClearOverlays(canvas);

            if (!IsEnabled || _suppressed) return;

            double canvasHeight = canvas.ActualHeight;
            double canvasWidth = canvas.ActualWidth;
            // An explicit Height larger than the laid-out height is preferred so vertical guides
            // span the full scrollable area. 600 by 800 is used only when the canvas has no size
            // yet.
            if (!double.IsNaN(canvas.Height) && canvas.Height > canvasHeight) canvasHeight = canvas.Height;
            if (canvasHeight <= 0) canvasHeight = 600;
            if (canvasWidth <= 0) canvasWidth = 800;

            // ----- GUIDE LINES -----
            if (result.GuideX >= 0)
            {
                // Vertical guide spanning the canvas height. Its style shows a full snap or a
                // partial pull.
                AddOverlay(canvas, MakeGuideLine(result.GuideX, 0, result.GuideX, canvasHeight, result.SnappedX));
            }
            if (result.GuideY >= 0)
            {
                AddOverlay(canvas, MakeGuideLine(0, result.GuideY, canvasWidth, result.GuideY, result.SnappedY));
            }

            // ----- TARGET GLOW HALOS (track snapped target per axis) -----
            var xTarget = result.TargetX;
            // Each axis's target gets a halo, styled by whether that axis snapped.
            if (xTarget != null)
            {
                AddOverlay(canvas, MakeTargetGlow(xTarget, result.SnappedX));
            }
            var yTarget = result.TargetY;
            // When both axes align to the same tile, only the X halo is drawn.
            if (yTarget != null && yTarget != xTarget) // avoid double glow on same element
            {
                AddOverlay(canvas, MakeTargetGlow(yTarget, result.SnappedY));
            }

            // ----- MAGNETIC RING AROUND DRAGGED TILE -----
            if (result.GuideX >= 0 || result.GuideY >= 0)
            {
                // The ring is solid if either axis snapped and dashed when only pulling.
                AddOverlay(canvas, MakeMagneticRing(dragged, result.SnappedX || result.SnappedY));
            }

            // ----- SNAP PULSE (only on snapped elements, once per lock) -----
            if (result.SnappedX && result.TargetX is TileShell snappedTileX &&
                snappedTileX != _lastSnappedTargetX)
            {
                // The pulse fires when an axis locks onto a new tile. Staying snapped to the same
                // tile does not pulse again, and losing the snap clears the tracking so the next
                // lock pulses.
                PulseSnap(snappedTileX);
                _lastSnappedTargetX = snappedTileX;
            }
            else if (!result.SnappedX) _lastSnappedTargetX = null;

            if (result.SnappedY && result.TargetY is TileShell snappedTileY &&
                snappedTileY != _lastSnappedTargetY)
            {
                PulseSnap(snappedTileY);
                _lastSnappedTargetY = snappedTileY;
            }
            else if (!result.SnappedY) _lastSnappedTargetY = null;
        }

        /// <summary>
        /// Ends a magnetic session: removes overlays, forgets pulse tracking, clears the active
        /// flag and lifts any suppression set by Suppress.
        /// </summary>
        public static void ClearAllVisuals(Canvas canvas)
        {
            ClearOverlays(canvas);
            _lastSnappedTargetX = null;
            _lastSnappedTargetY = null;
            IsMagneticActive = false;
            ResetSuppression();
        }

        /// <summary>
        /// Removes tracked overlays first, then sweeps any child with z-index 9999 and hit testing
        /// off, whether or not this call's list created it, so overlays left on this canvas from
        /// other calls are removed too.
        /// </summary>
        private static void ClearOverlays(Canvas canvas)
        {
            foreach (var overlay in _overlays)
            {
                canvas.Children.Remove(overlay);
            }
            _overlays.Clear();

            // Also remove any stale overlay lines/halos from a previous session
            var toRemove = canvas.Children.OfType<UIElement>()
                .Where(e => Panel.GetZIndex(e) == 9999 && !e.IsHitTestVisible)
                .ToList();
            foreach (var el in toRemove)
                canvas.Children.Remove(el);
        }

        /// <summary>
        /// Overlays sit above tiles at z-index 9999 and are tracked for removal. MakeGuideLine,
        /// MakeTargetGlow and MakeMagneticRing turn hit testing off, which the sweep in
        /// ClearOverlays relies on.
        /// </summary>
        private static void AddOverlay(Canvas canvas, UIElement element)
        {
            canvas.Children.Add(element);
            Panel.SetZIndex(element, 9999);
            _overlays.Add(element);
        }

        /// <summary>
        /// Snapped guides are solid and 1 unit thick. Pulled guides are dashed and half as thick.
        /// </summary>
        private static Line MakeGuideLine(double x1, double y1, double x2, double y2, bool snapped)
        {
            var line = new Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = snapped ? SnapLineBrush : PullLineBrush,
                StrokeThickness = snapped ? 1.0 : 0.5,
                StrokeDashArray = snapped ? null : LineDash,
                IsHitTestVisible = false
            };
            return line;
        }

        /// <summary>
        /// The halo is sized and placed from the target's size and position when it is built, 4
        /// units larger on every side. It does not follow later moves until UpdateVisuals runs
        /// again.
        /// </summary>
        private static Border MakeTargetGlow(FrameworkElement target, bool snapped)
        {
            double pad = 4.0;
            var halo = new Border
            {
                Width = target.ActualWidth + pad * 2,
                Height = target.ActualHeight + pad * 2,
                CornerRadius = new CornerRadius(8),
                BorderBrush = snapped ? SnapGlowBrush : PullGlowBrush,
                BorderThickness = new Thickness(snapped ? 2 : 1),
                Background = Brushes.Transparent,
                IsHitTestVisible = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Cyan,
                    ShadowDepth = 0,
                    BlurRadius = snapped ? 20.0 : 10.0,
                    Opacity = snapped ? 0.8 : 0.3
                }
            };
            Canvas.SetLeft(halo, Canvas.GetLeft(target) - pad);
            Canvas.SetTop(halo, Canvas.GetTop(target) - pad);
            return halo;
        }

        /// <summary>
        /// The ring extends 0.8 times MagneticRange past each edge. Example with defaults: r is 44,
        /// so a 100 by 60 tile gets a 188 by 148 ellipse offset 44 up and left.
        /// </summary>
        private static Ellipse MakeMagneticRing(FrameworkElement dragged, bool snapped)
        {
            double dw = dragged.ActualWidth;
            double dh = dragged.ActualHeight;
            double r = MagneticRange * 0.8;
            double ring = dw + r * 2;
            var ellipse = new Ellipse
            {
                Width = ring,
                Height = dh + r * 2,
                Stroke = snapped ? RingSnapBrush : RingBrush,
                StrokeThickness = snapped ? 1.5 : 1.0,
                StrokeDashArray = snapped ? null : RingDash,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(ellipse, Canvas.GetLeft(dragged) - (ring - dw) / 2);
            Canvas.SetTop(ellipse, Canvas.GetTop(dragged) - ((dh + r * 2) - dh) / 2);
            return ellipse;
        }

        /// <summary>
        /// Scales the tile's ScaleXform up to 1.03 over 80 ms, then back to 1.0 over 120 ms once
        /// the first animation completes. Both animations set only a To value, so each starts from
        /// the current scale.
        /// </summary>
        private static void PulseSnap(TileShell tile)
        {
            var up = new DoubleAnimation(1.03, TimeSpan.FromMilliseconds(80))
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(80))
            };
            var down = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(120))
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(120))
            };

            up.Completed += (_, _) =>
            {
                tile.ScaleXform.BeginAnimation(ScaleTransform.ScaleXProperty, down);
                tile.ScaleXform.BeginAnimation(ScaleTransform.ScaleYProperty, down);
            };

            tile.ScaleXform.BeginAnimation(ScaleTransform.ScaleXProperty, up);
            tile.ScaleXform.BeginAnimation(ScaleTransform.ScaleYProperty, up);
        }
    }
}
