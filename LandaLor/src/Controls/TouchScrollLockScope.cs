/*
 * Disables touch panning on every ScrollViewer above an element for as long as the scope lives,
 * and restores each viewer's previous mode on Dispose. The constructor walks up from startElement,
 * using the visual parent and falling back to the logical parent. Dispose runs its restore only
 * once, so a using block followed by an explicit call changes nothing twice.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandaLor.Controls;

/// <summary>
/// Lock scope временно ставит PanningMode="None" на всех предков-ScrollViewer,
/// чтобы сенсорный drag шёл в элемент напрямую, без порога панорамирования.
/// При Dispose восстанавливается исходный PanningMode.
/// </summary>
public sealed class TouchScrollLockScope : IDisposable
{
    private bool _disposed;
    private readonly List<(ScrollViewer Sv, PanningMode Saved)> _locked = new();

    public TouchScrollLockScope(DependencyObject startElement)
    {
        DependencyObject? cur = startElement;
        while (cur != null)
        {
            // Viewers already at None are not recorded, so Dispose never changes them.
            if (cur is ScrollViewer sv && sv.PanningMode != PanningMode.None)
            {
                _locked.Add((sv, sv.PanningMode));
                sv.PanningMode = PanningMode.None;
            }
            try
            {
                cur = VisualTreeHelper.GetParent(cur)
                      ?? LogicalTreeHelper.GetParent(cur);
            }
            catch
            {
                // If a parent lookup throws, the walk stops and only the viewers found so far stay
                // locked.
                break;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var (sv, saved) in _locked)
        {
            // Each restore is guarded on its own, so one failing viewer does not keep the rest
            // locked.
            try { sv.PanningMode = saved; } catch { }
        }
        _locked.Clear();
    }
}
