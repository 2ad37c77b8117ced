/*
 * Where the studio is: AppRoute names a place (the event list, an event's overview or one of its
 * design sections, or the live booth of an event) and NavigationState holds the current one for the
 * window to bind to. The event's name is looked up through a resolver the window supplies, so a
 * renamed event shows its new name after Refresh.
 */
using System;
using LandaLor.Models;

namespace LandaLor.Navigation;

public sealed record AppRoute(AppEnvironment Environment, string? EventId = null, EventWorkspaceSection? Section = null, DesignSectionKey? DesignSection = null)
{
    public static AppRoute Events() => new(AppEnvironment.EventLibrary);
    public static AppRoute EventOverview(string? eventId) => new(AppEnvironment.EventWorkspace, eventId, EventWorkspaceSection.Overview);
    public static AppRoute Live(string? eventId) => new(AppEnvironment.LiveBooth, eventId);
    public static AppRoute Design(string? eventId, DesignSectionKey section) => new(AppEnvironment.EventWorkspace, eventId, EventWorkspaceSection.Design, section);
}

public sealed class NavigationState : NotifyBase
{
    private Func<string, string?>? _eventNameResolver;
    private AppRoute _current = AppRoute.Events();
    private string? _currentEventName;

    public AppRoute Current { get => _current; private set => SetProperty(ref _current, value); }

    /// <summary>
    /// The name of the current route's event, or null when the route has no event or the resolver
    /// does not know it.
    /// </summary>
    public string? CurrentEventName { get => _currentEventName; private set => SetProperty(ref _currentEventName, value); }

    public void SetEventNameResolver(Func<string, string?> resolver)
    {
        _eventNameResolver = resolver;
        Refresh();
    }

    public void Navigate(AppRoute route)
    {
        Current = route;
        Refresh();
    }

    public void Refresh()
    {
        CurrentEventName = string.IsNullOrWhiteSpace(Current.EventId) ? null : _eventNameResolver?.Invoke(Current.EventId);
    }
}
