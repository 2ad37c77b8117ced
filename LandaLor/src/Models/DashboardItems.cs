/*
 * The rows of the event dashboard: the activity timeline, the bars of the capture chart, and one
 * session folder as the dashboard's scan counts it. They are built whole and then added to the
 * dashboard's lists.
 */
using System;
using System.Windows.Media;

namespace LandaLor.Models;

public sealed class TimelineActivityItem
{
    public string Title { get; set; } = "";
    public string TimeAgo { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Detail { get; set; } = "";
    public SolidColorBrush? IconBrush { get; set; }
}

public sealed class ChartBarItem
{
    public ChartBarItem()
    {
    }

    /// <summary>
    /// Scales the bar the way the hourly chart does: an empty bar is a 4-unit stub, the largest
    /// count reaches 130, and any other bar is at least 12.
    /// </summary>
    public ChartBarItem(string label, int count, int max)
    {
        TimeLabel = label;
        Count = count;
        BarHeight = count == 0 ? 4 : Math.Max(12, count / (double)max * 130);
    }

    public string TimeLabel { get; set; } = "";
    public int Count { get; set; }
    public double BarHeight { get; set; }
    public SolidColorBrush? BarBrush { get; set; }
}

/// <summary>
/// A session folder found by the dashboard's scan: its folder, session id, whether it was taken
/// outside the booked hours, when, how many photos it holds and how many prints were ordered.
/// </summary>
public sealed record DashboardSessionRecord(string Directory, string Id, bool IsOvertime, DateTime CreatedAt, int PhotoCount, int PrintQuantity);
