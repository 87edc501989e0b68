/*
 * Hosts a card on the main window's canvas and gives it shift-click selection, group dragging of
 * the selected tiles, a drop animation and a right-click menu that gains SNMP items when SNMP is
 * enabled. A group drag runs in a fixed order. Mouse-down on a tile in a selection of more than
 * one records every selected tile's start position and z-order, lifts the tiles and captures the
 * mouse. Each mouse move then recomputes all positions from those saved starts. Mouse-up, or loss
 * of capture, restores z-order, animates the drop and clears that state. The static
 * AnyGroupDragging flag shares the drag state with every tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;

namespace NORROMEX;

public partial class TileShell : UserControl
{
    /// <summary>
    /// Backing field for IsSelected; set it only through the setter so the card highlight stays in
    /// step.
    /// </summary>
    private bool _isSelected;
    /// <summary>
    /// Stays null until InitDragIndex runs, so reading it earlier gives null despite the
    /// non-nullable type.
    /// </summary>
    public DragItem DragInfo { get; private set; } = null!;

    /// <summary>
    /// The same index seeds the drag item and the z-order, so a tile given a higher index draws
    /// above tiles with lower ones.
    /// </summary>
    public void InitDragIndex(int index)
    {
        DragInfo = new DragItem(index);
        Panel.SetZIndex(this, index);
    }
    public TileShell()
    {
        InitializeComponent();
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        // A transparent brush, unlike a null background, makes the empty parts of the tile
        // hit-testable, so clicks there still reach the mouse handlers.
        Background = Brushes.Transparent;
        Cursor = Cursors.Hand;
        // The shadow is set on every Loaded, including when the tile is loaded again after being
        // re-parented.
        Loaded += (_, __) =>
        {
            Shadow.BlurRadius = 20;
            Shadow.Color = Colors.Red;
        };
    }

    /// <summary>
    /// Static, so it is shared by all tiles. It is true from a group mouse-down until the dragging
    /// tile's mouse-up.
    /// </summary>
    public static bool AnyGroupDragging { get; private set; } = false;

    public static bool SnapTiles { get; set; } = true;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // An unchanged value returns early and skips the visual refresh.
            if (_isSelected == value) return;
            _isSelected = value;
            UpdateSelectionVisual();
        }
    }

    private void UpdateSelectionVisual()
    {
        // Only HostCardControl content shows a highlight; other content keeps the flag with no
        // visual change.
        if (Content is HostCardControl hostCard)
            hostCard.Highlight = _isSelected;
    }

    /// <summary>
    /// Window-relative pointer position at press. Each move measures the total offset from this
    /// point, not the step since the last move.
    /// </summary>
    private Point _startPos;
    /// <summary>
    /// This tile's canvas position at press, used when it has no entry in _groupDragOrigins.
    /// </summary>
    private Point _startCanvasPos;
    private bool _isDragging = false;
    /// <summary>
    /// Z-order of each selected tile before it was lifted, restored on drop.
    /// </summary>
    private readonly Dictionary<TileShell, int> _originalZIndexes = new();
    /// <summary>
    /// Only tiles whose DragBehavior this drag turned off, so drop re-enables just those.
    /// </summary>
    private readonly List<TileShell> _dragBehaviorDisabled = new();
    /// <summary>
    /// Start position of each selected tile. Every move places tiles at start plus one shared
    /// delta, so clamping and snapping never build up across moves.
    /// </summary>
    private readonly Dictionary<TileShell, Point> _groupDragOrigins = new();

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var mw = Window.GetWindow(this) as MainWindow;

        // Left clicks on SNMP placeholder content are ignored and left unhandled, so they keep
        // routing.
        if (Content is SnmpDummyControl)
            return;

        // Shift+Click to select/deselect — Pro only
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        {
            // With bulk operations locked, shift-click returns unhandled and does not change the
            // selection.
            if (!FeatureLockConfig.AllowBulkOperations)
                return;

            if (mw != null)
            {
                // Shift-click toggles this tile's membership in the window's selection.
                if (_isSelected)
                    mw.DeselectTile(this);
                else
                    mw.SelectTile(this);
            }
            e.Handled = true;
            return;
        }

        // Check if this tile is part of an existing selection group.
        if (mw != null && mw.SelectedTiles.Count > 1 && mw.SelectedTiles.Contains(this))
        {
            _isDragging = true;
            _startPos = e.GetPosition(null);
            _startCanvasPos = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));

            // Positions are copied for every selected tile before any of them moves.
            _groupDragOrigins.Clear();
            foreach (var tile in mw.SelectedTiles)
                if (tile is TileShell t)
                    _groupDragOrigins[t] = new Point(Canvas.GetLeft(t), Canvas.GetTop(t));

            _originalZIndexes.Clear();
            // Lifts the group above normal tiles, stacked in selection order; three selected tiles
            // get 10000, 10001 and 10002.
            int zBase = 10000;
            int offset = 0;
            foreach (var tileObj in mw.SelectedTiles)
            {
                if (tileObj is TileShell tile)
                {
                    _originalZIndexes[tile] = Panel.GetZIndex(tile);
                    Panel.SetZIndex(tile, zBase + offset);

                    // The last drop's animations hold their end values until they are removed
                    tile.ScaleXform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    tile.ScaleXform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    tile.Shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, null);
                    // A slight scale-up plus a cyan glow marks each dragged tile.
                    tile.ScaleXform.ScaleX = tile.ScaleXform.ScaleY = 1.03;
                    tile.Shadow.BlurRadius = 12;
                    tile.Shadow.Color = Color.FromRgb(0, 255, 255);

                    // Failures from DragBehavior are swallowed; a tile is recorded only when its
                    // dragging was actually turned off.
                    try
                    {
                        if (DragBehavior.GetCanDrag(tile))
                        {
                            DragBehavior.SetCanDrag(tile, false);
                            _dragBehaviorDisabled.Add(tile);
                        }
                    }
                    catch { }
                }
                else
                {
                    // Entries that are not TileShell are lifted but not recorded, so drop resets
                    // them to zero.
                    Panel.SetZIndex(tileObj, zBase + offset);
                }
                offset++;
            }

            // Capturing the mouse keeps move and up events coming to this tile even when the
            // pointer leaves it.
            AnyGroupDragging = true;
            CaptureMouse();
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Each move runs these steps. It clamps the pointer delta to the canvas's left, top and right
    /// edges, then snaps this tile magnetically and clamps again. It then shrinks the delta to the
    /// most restrictive per-tile overlap result and applies that one delta to all selected tiles.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_isDragging)
            return;

        var mw = Window.GetWindow(this) as MainWindow;
        // If this tile drops out of the selection mid-drag, moves stop having any effect until
        // release.
        if (mw == null || !mw.SelectedTiles.Contains(this))
            return;

        if (Parent is not Canvas canvas)
            return;

        var pos = e.GetPosition(null);
        double dx = pos.X - _startPos.X;
        double dy = pos.Y - _startPos.Y;

        // Compute minimum original X and Y across the group so we can prevent moving
        // any tile outside the canvas (left/top edges).
        double minOriginalX = double.MaxValue;
        double minOriginalY = double.MaxValue;
        foreach (var tileObj in mw.SelectedTiles)
        {
            if (tileObj is TileShell t && _groupDragOrigins.TryGetValue(t, out var orig))
            {
                if (orig.X < minOriginalX) minOriginalX = orig.X;
                if (orig.Y < minOriginalY) minOriginalY = orig.Y;
            }
        }

        // Clamp the pointer-based delta so no selected tile goes left of x=0 or above y=0.
        if (minOriginalX + dx < 0)
            dx = -minOriginalX;
        if (minOriginalY + dy < 0)
            dy = -minOriginalY;

        // Calculate maximum allowed delta to prevent overflow beyond canvas (right edge)
        var parentElement = canvas.Parent as FrameworkElement;
        double viewportWidth = parentElement?.ActualWidth ?? 0;
        if (viewportWidth > 0)
        {
            double maxOrigRight = double.MinValue;
            foreach (var tileObj in mw.SelectedTiles)
            {
                if (tileObj is TileShell t && _groupDragOrigins.TryGetValue(t, out var orig))
                {
                    double right = orig.X + t.ActualWidth;
                    if (right > maxOrigRight) maxOrigRight = right;
                }
            }

            // Worked case: a rightmost edge of 900 in a 1000 wide viewport with dx 150 limits dx
            // to 100.
            if (maxOrigRight + dx > viewportWidth)
                dx = viewportWidth - maxOrigRight;
        }

        // If Escape is down, suppress magnetic alignment
        if (Keyboard.IsKeyDown(Key.Escape))
        {
            // Suppress is called on every move while Escape is held.
            MagneticAlignmentHelper.Suppress();
        }

        // get the drop-item's delta (including any group clamping above)
        var itemOrig = _groupDragOrigins.GetValueOrDefault(this, _startCanvasPos);
        double intendedX = itemOrig.X + dx;
        double intendedY = itemOrig.Y + dy;
        // Only this tile is snapped; the group then follows the delta between its snapped position
        // mr and its start.
        var mr = MagneticAlignmentHelper.Calculate(this, canvas, intendedX, intendedY, mw.SelectedTiles);
        double deltaX = mr.X - itemOrig.X;
        double deltaY = mr.Y - itemOrig.Y;
        // Recheck left/top edges after magnetic correction
        if (minOriginalX + deltaX < 0)
            deltaX = -minOriginalX;
        if (minOriginalY + deltaY < 0)
            deltaY = -minOriginalY;

        // Recheck right edge after magnetic correction
        if (viewportWidth > 0)
        {
            double maxOrigRight2 = double.MinValue;
            foreach (var tileObj in mw.SelectedTiles)
            {
                if (tileObj is TileShell t && _groupDragOrigins.TryGetValue(t, out var orig))
                {
                    double right = orig.X + t.ActualWidth;
                    if (right > maxOrigRight2) maxOrigRight2 = right;
                }
            }

            if (maxOrigRight2 + deltaX > viewportWidth)
                deltaX = viewportWidth - maxOrigRight2;
        }

        // Calculate the final delta for EVERY tile before applying
        // to prevent stacking/rigidity from anchored tiles.
        double effectiveGroupDeltaX = deltaX;
        double effectiveGroupDeltaY = deltaY;

        foreach (var tileObj in mw.SelectedTiles)
        {
            if (tileObj is not TileShell tile)
                continue;

            if (!_groupDragOrigins.TryGetValue(tile, out var orig))
                continue;

            double targetX = orig.X + deltaX;
            double targetY = orig.Y + deltaY;

            // Get final alignment that respects other non-moving tiles
            var finalAxis = MagneticAlignmentHelper.ResolveOverlap(
                tile,
                canvas,
                targetX,
                targetY,
                mw.SelectedTiles);

            double adjDx = finalAxis.X - orig.X;
            double adjDy = finalAxis.Y - orig.Y;

            // Apply the most restrictive movement found so ALL tiles match delta.
            // This prevents some tiles from ending up left/up relative to others
            // due to their individual 'ResolveOverlap' snapping.
            if (deltaX >= 0) effectiveGroupDeltaX = Math.Min(effectiveGroupDeltaX, adjDx);
            else effectiveGroupDeltaX = Math.Max(effectiveGroupDeltaX, adjDx);

            if (deltaY >= 0) effectiveGroupDeltaY = Math.Min(effectiveGroupDeltaY, adjDy);
            else effectiveGroupDeltaY = Math.Max(effectiveGroupDeltaY, adjDy);
        }

        // Apply the uniform delta to all tiles
        foreach (var tileObj in mw.SelectedTiles)
        {
            if (tileObj is TileShell tile && _groupDragOrigins.TryGetValue(tile, out var orig))
            {
                // Every tile gets its start plus the same delta, so the group keeps its shape.
                Canvas.SetLeft(tile, orig.X + effectiveGroupDeltaX);
                Canvas.SetTop(tile, orig.Y + effectiveGroupDeltaY);
            }
        }

        // Also update the 'this' tile's local variable with the final snapped values.
        double finalLeft = Canvas.GetLeft(this);
        double finalTop = Canvas.GetTop(this);

        // Clear guides if the final position differs from the magnetic result,
        // otherwise show the guides for the magnetic result
        if (Math.Abs(finalLeft - mr.X) > 0.5 || Math.Abs(finalTop - mr.Y) > 0.5)
        {
            MagneticAlignmentHelper.ClearAllVisuals(canvas);
        }
        else
        {
            MagneticAlignmentHelper.UpdateVisuals(canvas, this, mr);
        }

        // Height is recomputed because tiles may be dragged below the current canvas bottom.
        mw.UpdateCanvasHeight();
    }

    /// <summary>
    /// Only the tile that began the group drag has _isDragging set, so this tile finishes the drag
    /// for the whole group.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_isDragging)
            return;

        // Cleared before releasing capture: the release raises LostMouseCapture, which calls this
        // method again while the flag is still true.
        _isDragging = false;
        ReleaseMouseCapture();

        var mw = Window.GetWindow(this) as MainWindow;
        if (mw != null)
        {
            foreach (var tileObj in mw.SelectedTiles)
            {
                if (tileObj is TileShell tile)
                {
                    // Tiles selected after the drag began have no stored z-order and drop to zero.
                    if (_originalZIndexes.TryGetValue(tile, out int storedZIndex))
                        Panel.SetZIndex(tile, storedZIndex);
                    else
                        Panel.SetZIndex(tile, 0);

                    tile.AnimateDrop();

                    if (_dragBehaviorDisabled.Contains(tile))
                    {
                        try { DragBehavior.SetCanDrag(tile, true); }
                        catch { }
                    }
                }
                else
                {
                    Panel.SetZIndex(tileObj, 0);
                }
            }

            // Drag state is cleared only when the window is found.
            mw.UpdateCanvasHeight();
            _originalZIndexes.Clear();
            _dragBehaviorDisabled.Clear();
            _groupDragOrigins.Clear();
            if (Parent is Canvas clearCanvas)
                MagneticAlignmentHelper.ClearAllVisuals(clearCanvas);
            AnyGroupDragging = false;
        }
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Capture lost mid-drag (e.g. the window was deactivated): drop the group where it is
        if (_isDragging)
            OnMouseLeftButtonUp(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left));
    }

    /// <summary>
    /// Animates scale back to 1 and blur to 0 over 150 ms. These animations hold their end values,
    /// which is why mouse-down removes them before setting new values.
    /// </summary>
    private void AnimateDrop()
    {
        // One animation instance drives both ScaleX and ScaleY.
        var anim = new DoubleAnimation(1, TimeSpan.FromMilliseconds(150));
        ScaleXform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        ScaleXform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        Shadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)));
    }

    /// <summary>
    /// A size change redraws the card's waveform and may change the canvas height the window needs.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);

        if (Content is HostCardControl hostCard)
            hostCard.InvalidateWaveform();

        var mw = Window.GetWindow(this) as MainWindow;
        mw?.UpdateCanvasHeight();
    }

    /// <summary>
    /// Removes any margin and clip the wave canvas had at load.
    /// </summary>
    private void WaveCanvas_Loaded(object sender, RoutedEventArgs e)
    {
        WaveCanvas.Margin = new Thickness(0, 0, 0, 0);
        WaveCanvas.Clip = null;
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);

        // Placeholder content opens its own RootBorder menu instead of the tile menu.
        if (Content is SnmpDummyControl)
        {
            var rootBorder = (Content as FrameworkElement)?.FindName("RootBorder") as Border;
            if (rootBorder?.ContextMenu != null)
            {
                rootBorder.ContextMenu.PlacementTarget = Content as UIElement;
                rootBorder.ContextMenu.IsOpen = true;
            }
            e.Handled = true;
            return;
        }

        // The grid's menu is preferred over the tile's own.
        var contextMenu = RootGrid?.ContextMenu ?? ContextMenu;
        if (contextMenu == null) return;

        // First pass: show the Name item only when custom host names are allowed
        foreach (var menuItem in contextMenu.Items.OfType<MenuItem>())
        {
            // Matched by header text, so renaming the item in markup stops this visibility toggle.
            if ((menuItem.Header?.ToString() ?? "") == "Name")
                menuItem.Visibility = FeatureLockConfig.AllowCustomHostNames ? Visibility.Visible : Visibility.Collapsed;
        }

        var mw = Window.GetWindow(this) as MainWindow;
        // SNMP items are left out when this tile is part of a multi-selection.
        bool isMultiSelect = mw != null && _isSelected && mw.SelectedTiles.Count > 1;

        // Second pass: remove any old SNMP items before re-adding
        while (contextMenu.Items.Count > 4)
            contextMenu.Items.RemoveAt(contextMenu.Items.Count - 1);

        // ONLY show SNMP items when the global SNMP Switch is ON
        if (SnmpManager.IsEnabled)
        {
            var content = Content;
            // SNMP items appear only for host cards.
            if (content is HostCardControl hostCard && !isMultiSelect)
            {
                var items = contextMenu.Items;

                // 🔹 Divider before SNMP
                var divider = new Separator
                {
                    Background = new SolidColorBrush(Color.FromRgb(0, 194, 183)),
                    Height = 1,
                    Margin = new Thickness(4, 2, 4, 2)
                };
                items.Add(divider);

                // 🔹 Main SNMP header
                var snmpHeader = new MenuItem
                {
                    Header = "SNMP 📡",
                    Tag = "SNMP",
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 194, 183)),
                    Background = new SolidColorBrush(Color.FromRgb(24, 28, 35)),
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold
                };
                DarkSubmenuHelper.ApplyDarkSubmenuStyle(snmpHeader);

                // 🔹 Configure SNMP Walk
                var configureWalk = new MenuItem { Header = "Configure Alert..." };
                DarkSubmenuHelper.ApplyDarkSubItemStyle(configureWalk);
                // mw is captured when the menu opens and checked again on click.
                configureWalk.Click += (s, args) =>
                {
                    if (mw == null) return;
                    hostCard.WalkSelect_Click(s, args);
                };

                // Settings item — opens SnmpSettingsWindow
                var settingsMenu = new MenuItem { Header = "Settings" };
                DarkSubmenuHelper.ApplyDarkSubItemStyle(settingsMenu);
                settingsMenu.Click += (s, args) =>
                {
                    if (mw == null) return;
                    // Looks the host up by IP. When there is none, the dialog opens with a default
                    // config and no OIDs, and the host is added only if the dialog is accepted.
                    var current = SnmpManager.MonitoredHosts.FirstOrDefault(h => h.IP == hostCard.HostIp);
                    var config = current?.Config ?? new SnmpConfig();
                    var oids = current?.Oids ?? new List<SnmpOid>();

                    var dlg = new SnmpSettingsWindow(hostCard.HostIp, config, oids)
                    {
                        Owner = mw
                    };
                    if (dlg.ShowDialog() == true)
                    {
                        if (current == null)
                        {
                            current = new SnmpHost
                            {
                                IP = hostCard.HostIp,
                                Config = dlg.Config,
                                Oids = dlg.Oids
                            };
                            SnmpManager.MonitoredHosts.Add(current);
                        }
                        else
                        {
                            current.Config = dlg.Config;
                            current.Oids = dlg.Oids;
                        }
                        // Apply settings and refresh card without resetting status text
                        hostCard.SetupSnmp(dlg.Config, dlg.Oids, null);
                        // The host is added to the SNMP panel after its settings are applied to
                        // the card.
                        mw.SnmpPanel.AddHost(hostCard.HostIp);
                    }
                };

                snmpHeader.Items.Add(configureWalk);
                snmpHeader.Items.Add(settingsMenu);

                // 🔹 Upload MIB file(s) to Monitoring folder
                var mibUpload = new MenuItem { Header = "MIB Upload" };
                DarkSubmenuHelper.ApplyDarkSubItemStyle(mibUpload);
                mibUpload.Click += (s, args) =>
                {
                    HostCardControl.UploadMibFiles(mw);
                };
                snmpHeader.Items.Add(mibUpload);

                // 🔹 Open containing folder for the monitored MIB
                var openMibFolder = new MenuItem { Header = "Open MIB Folder" };
                DarkSubmenuHelper.ApplyDarkSubItemStyle(openMibFolder);
                openMibFolder.Click += (s, args) =>
                {
                    MibRepository.EnsureFolderExists();
                    var folder = MibRepository.GetMibFolder();
                    try
                    {
                        // A failure to start Explorer is logged, not shown.
                        System.Diagnostics.Process.Start("explorer.exe", folder);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogConfig("MIB", "OpenFolder", "Failed: " + ex.Message);
                    }
                };
                snmpHeader.Items.Add(openMibFolder);

                // Acknowledge item — shown only when there are active alerts
                if (hostCard.ActiveAlertCount > 0)
                {
                    var ackItem = new MenuItem
                    {
                        Header = $"✔ Acknowledge ({hostCard.ActiveAlertCount})",
                        Foreground = new SolidColorBrush(Color.FromRgb(255, 170, 0)),
                        FontWeight = FontWeights.SemiBold
                    };
                    DarkSubmenuHelper.ApplyDarkSubItemStyle(ackItem);
                    ackItem.Click += (s, args) =>
                    {
                        hostCard.AcknowledgeAlerts();
                    };
                    snmpHeader.Items.Add(ackItem);
                }

                items.Add(snmpHeader);
            }
        }

        // The menu is placed against the content when there is some, otherwise against the tile.
        var contextContent = Content as UIElement;
        if (contextContent != null)
            contextMenu.PlacementTarget = contextContent;
        else
            contextMenu.PlacementTarget = this;

        // Ensure layout is updated before opening
        contextMenu.UpdateLayout();
        contextMenu.IsOpen = true;

        e.Handled = true;
    }

    /// <summary>
    /// Ensures an SNMP host entry exists with a default config, walks the standard mib-2 subtree
    /// and passes the results to the panel. Any exception becomes an error line in the panel
    /// output.
    /// </summary>
    private async Task PerformSnmpWalk(string ip, MainWindow mw)
    {
        try
        {
            var host = SnmpManager.MonitoredHosts.FirstOrDefault(h => h.IP == ip);
            if (host == null)
            {
                host = new SnmpHost { IP = ip, Config = new SnmpConfig() };
                SnmpManager.MonitoredHosts.Add(host);
            }
            List<SnmpResult> results =
                await SnmpManager.WalkAsync(ip, "1.3.6.1.2.1", host.Config);
            mw.SnmpPanel.AddWalkResult(ip, results);
        }
        catch (Exception ex)
        {
            mw.SnmpPanel.AppendOutput(ip, $"Walk error: {ex.Message}");
        }
    }

    /// <summary>
    /// The rename box is refilled with the card's current name each time the menu opens.
    /// </summary>
    private void TileContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (Content is HostCardControl hostCard)
            NameBox.Text = hostCard.Host.Name;
    }

    /// <summary>
    /// Only Enter commits. The old name is logged before Rename replaces it, and the uptime logs
    /// are updated before the menu closes.
    /// </summary>
    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Content is not HostCardControl hostCard) return;

        string name = NameBox.Text.Trim();
        Logger.LogConfig("MODIFY", hostCard.HostIp, $"Renamed from '{hostCard.Host.Name}' to '{name}'");
        hostCard.Rename(name);
        Logger.UpdateHostNameInUptimeLogs(hostCard.HostIp, name);
        RootGrid.ContextMenu.IsOpen = false;
        e.Handled = true;
    }

    /// <summary>
    /// The picker's rename event is wired to the window, and group counts are refreshed even when
    /// the picker is cancelled.
    /// </summary>
    private void Group_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is not MainWindow mw || Content is not HostCardControl hostCard) return;

        var picker = new GroupPickerWindow(hostCard.Host.GroupId) { Owner = mw };
        picker.GroupRenamed += mw.RenameGroup;
        if (picker.ShowDialog() == true && picker.SelectedGroup != hostCard.Host.GroupId)
        {
            Logger.LogConfig("MODIFY", hostCard.HostIp, $"Group {hostCard.Host.GroupId} -> {picker.SelectedGroup}");
            hostCard.Host.GroupId = picker.SelectedGroup;
        }
        mw.UpdateGroupCounts();
    }

    /// <summary>
    /// Stops the card and removes its SNMP host and panel entry. The tile leaves the selection
    /// before it leaves the canvas, and group counts are updated after the removal.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is not MainWindow mw || Content is not HostCardControl hostCard) return;

        hostCard.Stop();
        var snmpHost = SnmpManager.MonitoredHosts.FirstOrDefault(h => h.IP == hostCard.HostIp);
        if (snmpHost != null)
            SnmpManager.MonitoredHosts.Remove(snmpHost);
        mw.SnmpPanel.RemoveHost(hostCard.HostIp);
        mw.DeselectTile(this);
        mw.TileCanvas.Children.Remove(this);
        mw.UpdateGroupCounts();
        Logger.LogConfig("REMOVE", hostCard.HostIp, "Host removed");
    }
}
