/*
 * Lets any FrameworkElement placed directly on a Canvas be dragged with the left mouse button once
 * its CanDrag attached property is set to true. A drag has two phases. Mouse down records a
 * pending element and its start positions. Mouse move promotes it to a real drag only after the
 * cursor travels more than 10 units and no group drag, multi-selection or foreign mouse capture is
 * in the way. Every move runs the position through MagneticAlignmentHelper and then clamps it. All
 * drag state lives in static fields, so only one element can be pending or dragged at a time
 * across the whole application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace NORROMEX
{
    public static class DragBehavior
    {
        // Определение Attached Property
        public static readonly DependencyProperty CanDragProperty =
            DependencyProperty.RegisterAttached("CanDrag", typeof(bool), typeof(DragBehavior),
                new PropertyMetadata(false, OnCanDragChanged));

        public static bool GetCanDrag(DependencyObject obj)
        {
            return (bool)obj.GetValue(CanDragProperty);
        }

        public static void SetCanDrag(DependencyObject obj, bool value)
        {
            obj.SetValue(CanDragProperty, value);
        }

        /// <summary>
        /// Shared by every element that has CanDrag set. draggedElement is non-null only from the
        /// threshold crossing until mouse up.
        /// </summary>
        private static FrameworkElement? draggedElement;
        /// <summary>
        /// Snapshot taken on mouse down. It is copied into startPos and originalPos only when the
        /// move threshold is crossed, so a plain click never touches the active drag state.
        /// </summary>
        private static FrameworkElement? pendingElement;
        private static Point pendingMouseDownPos;
        private static Point pendingOriginalPos;
        private static Point startPos;
        private static Point originalPos;
        private static bool isDragging = false;
        /// <summary>
        /// False while a press is only pending, because draggedElement is still null then.
        /// </summary>
        public static bool IsDragging => isDragging && draggedElement != null;

        private static readonly DropShadowEffect HighlightEffect = new()
        {
            Color = Colors.Cyan,
            ShadowDepth = 0,
            BlurRadius = 15,
            Opacity = 0.9
        };

        /// <summary>
        /// Subscribes the three mouse handlers when the value becomes true and removes them when it
        /// becomes false. Values set on anything other than a FrameworkElement are ignored.
        /// </summary>
        private static void OnCanDragChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element)
            {
                if ((bool)e.NewValue)
                {
                    element.MouseLeftButtonDown += OnMouseDown;
                    element.MouseMove += OnMouseMove;
                    element.MouseLeftButtonUp += OnMouseUp;
                }
                else
                {
                    element.MouseLeftButtonDown -= OnMouseDown;
                    element.MouseMove -= OnMouseMove;
                    element.MouseLeftButtonUp -= OnMouseUp;
                }
            }
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // Check for modifier keys (Multi-selection)
                TileShell? tile = element as TileShell;
                // The tile is either the element itself or its nearest TileShell ancestor in the
                // visual tree.
                if (tile == null)
                {
                    DependencyObject? parent = element;
                    while (parent != null && parent is not TileShell)
                        parent = VisualTreeHelper.GetParent(parent);
                    tile = parent as TileShell;
                }
                var mainWindow = Window.GetWindow(element) as MainWindow;

                if (tile != null && mainWindow?.SelectedTiles != null)
                {
                    bool inMultiSelection = mainWindow.SelectedTiles.Count > 1 && mainWindow.SelectedTiles.Contains(tile);
                    bool hasModifier = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ||
                                       Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

                    // When the tile is one of several selected tiles, or Shift or Ctrl is held, no
                    // pending state is recorded, so later moves do nothing here and TileShell
                    // keeps control of the gesture.
                    if (inMultiSelection || hasModifier)
                    {
                        return;
                    }
                }

                pendingElement = element;
                // Positions are taken relative to the window root rather than the element, so
                // deltas stay correct while the element moves under the cursor.
                pendingMouseDownPos = e.GetPosition(null);
                pendingOriginalPos = new Point(Canvas.GetLeft(element), Canvas.GetTop(element));
            }
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Pending drag → real drag transition
            if (pendingElement != null && draggedElement == null)
            {
                var screenDelta = e.GetPosition(null) - pendingMouseDownPos;
                // The threshold is checked per axis. A delta of (6, 12) starts a drag because Y
                // exceeds 10, while (8, 8) keeps waiting.
                if (Math.Abs(screenDelta.X) > 10 || Math.Abs(screenDelta.Y) > 10)
                {
                    var element = pendingElement;

                    // GUARD 1: If this is TileShell inside group drag but NOT the anchor - don't drag!
                    TileShell? tile = element as TileShell;
                    if (tile == null)
                    {
                        DependencyObject? parent = element;
                        while (parent != null && parent is not TileShell)
                            parent = VisualTreeHelper.GetParent(parent);
                        tile = parent as TileShell;
                    }
                    var mainWindow = Window.GetWindow(element) as MainWindow;

                    // Selection is checked again at the moment the drag would start, and each
                    // guard below drops the pending press instead of keeping it for a later move.
                    if (tile != null && mainWindow != null && mainWindow.SelectedTiles != null)
                    {
                        bool inMultiSelection = mainWindow.SelectedTiles.Count > 1 && mainWindow.SelectedTiles.Contains(tile);
                        if (inMultiSelection)
                        {
                            pendingElement = null;
                            return; // Don't start DragBehavior, let TileShell handle group drag
                        }
                    }

                    // GUARD 2: If TileShell.AnyGroupDragging is true - don't start!
                    if (TileShell.AnyGroupDragging)
                    {
                        pendingElement = null;
                        return;
                    }

                    // GUARD 3: If mouse already captured by another element - don't start!
                    if (Mouse.Captured != null && Mouse.Captured != element)
                    {
                        pendingElement = null;
                        return;
                    }

                    // Clearing pendingElement at the end of this step makes later moves skip this
                    // branch and go straight to positioning.
                    draggedElement = element;
                    startPos = pendingMouseDownPos;
                    originalPos = pendingOriginalPos;
                    isDragging = true;

                    // Z-index 100 lifts the element above its siblings. Mouse capture keeps
                    // MouseMove and MouseLeftButtonUp arriving even when the cursor leaves the
                    // element.
                    Panel.SetZIndex(draggedElement, 100);
                    draggedElement.CaptureMouse();
                    draggedElement.Opacity = 0.8;

                    pendingElement = null;
                }
                else
                {
                    return;
                }
            }

            // Only elements whose direct parent is a Canvas are moved.
            if (draggedElement == null || draggedElement.Parent is not Canvas canvas) return;

            var moveDelta = e.GetPosition(null) - startPos;

            if (!isDragging)
            {
                if (Math.Abs(moveDelta.X) > 10 || Math.Abs(moveDelta.Y) > 10)
                {
                    isDragging = true;
                    draggedElement.Opacity = 0.8;
                }
            }

            if (isDragging)
            {
                // New position = original position + cursor delta. Original (40, 20), press at
                // (100, 100), cursor now at (130, 90): delta (30, -10) gives (70, 10).
                double proposedX = originalPos.X + moveDelta.X;
                double proposedY = originalPos.Y + moveDelta.Y;

                proposedY = Math.Max(0, proposedY);
                proposedX = Math.Max(0, proposedX);
                // Holding Escape calls Suppress before the alignment calculation for this move.
                if (Keyboard.IsKeyDown(Key.Escape))
                    MagneticAlignmentHelper.Suppress();
                var result = MagneticAlignmentHelper.Calculate(draggedElement, canvas, proposedX, proposedY);
                proposedX = Math.Max(0, result.X);
                proposedY = Math.Max(0, result.Y);

                var resolved = MagneticAlignmentHelper.ResolveOverlap(draggedElement, canvas, proposedX, proposedY);
       // If ResolveOverlap shifted the snapped point by more than half a unit, the snap collided
       // with something, so the alignment guides are cleared instead of drawn.
       var hasOverlap = Math.Abs(resolved.X - proposedX) > 0.5 || Math.Abs(resolved.Y - proposedY) > 0.5;
                proposedX = Math.Max(0, resolved.X);
                proposedY = Math.Max(0, resolved.Y);

                // Right bound is the canvas parent's width minus the element's width, e.g. 800 −
                // 120 = 680. It is skipped when the parent is unmeasured or narrower than the
                // element. There is no bottom bound; the canvas height is updated after each move
                // instead.
                var parentScroll = canvas.Parent as FrameworkElement;
                if (parentScroll != null && parentScroll.ActualWidth > 0)
                {
                    var maxX = parentScroll.ActualWidth - draggedElement.ActualWidth;
                    if (maxX > 0) proposedX = Math.Min(proposedX, maxX);
                }

                Canvas.SetLeft(draggedElement, proposedX);
                Canvas.SetTop(draggedElement, proposedY);

                if (hasOverlap)
                {
                    MagneticAlignmentHelper.ClearAllVisuals(canvas);
                }
                else
                {
                    MagneticAlignmentHelper.UpdateVisuals(canvas, draggedElement, result);
                }

                var window = Window.GetWindow(draggedElement) as MainWindow;
                window?.UpdateCanvasHeight();
            }
            e.Handled = true;
        }

        /// <summary>
        /// A pending press is dropped, so a click that never crossed the threshold leaves the
        /// element where it was.
        /// </summary>
        private static void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (pendingElement != null)
            {
                pendingElement = null;
            }

            if (draggedElement == null) return;

            if (draggedElement.Parent is Canvas canvas)
            {
                // Z-index goes back to the TileShell's DragInfo index, or 0 for other elements or
                // a tile without DragInfo.
                int index = draggedElement is TileShell tile && tile.DragInfo != null ? tile.DragInfo.Index : 0;
                Panel.SetZIndex(draggedElement, index);
                draggedElement.Opacity = 1;

                MagneticAlignmentHelper.ClearAllVisuals(canvas);
            }

            // Capture is released and the state reset even when the parent is no longer a Canvas.
            draggedElement.ReleaseMouseCapture();
            draggedElement = null;
            isDragging = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Holds the index that OnMouseUp restores as a TileShell's z-index after a drag.
    /// </summary>
    public class DragItem
    {
        public int Index { get; private set; }
        public DragItem(int initialIndex) { Index = initialIndex; }
        public void UpdateIndex(int newIndex) { Index = newIndex; }
    }
}
