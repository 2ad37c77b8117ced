/*
 * Keeps the kiosk window's dashboard, event deletion and shot capture in step through small
 * context objects. Each context is filled in by the window, carries its state into background
 * work, and then posts results back through the window's Dispatcher. A dashboard refresh builds
 * counts, recent activity and half-hour chart bars off the collections. It checks a refresh id so
 * that only the newest refresh for the selected event is applied. Event deletion tries the cloud
 * first and then removes local data. Shot contexts share an attempt generation, so countdown ticks
 * and freeze frames from a superseded attempt are ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private sealed partial class DashboardDelegates
    {
        /// <summary>
        /// The one instance whose methods the contexts below use as delegates, and those delegates,
        /// each made on first use and then reused.
        /// </summary>
        internal static readonly DashboardDelegates Instance = new DashboardDelegates();
        internal static System.Func<string, bool>? isImageFile;
        internal static System.Func<LandaLor.Models.SessionRecord, System.DateTime>? getCreatedAt;
        internal static System.Func<LandaLor.Models.SessionRecord, System.TimeSpan>? getMinTimeOfDay;
        internal static System.Func<LandaLor.Models.SessionRecord, System.TimeSpan>? getMaxTimeOfDay;
        /// <summary>
        /// True for account-default effects except the one whose Id is exactly "normal". The
        /// comparison is ordinal and case-sensitive.
        /// </summary>
        internal bool IsNonNormalAccountDefault( LandaLor.Services.PhotoEffectDefinition f ) => f.IsAccountDefault && f.Id != "normal";
        /// <summary>
        /// Matches by extension, ignoring case: "A.JPG" and "b.Png" pass, "c.webp" and "d.jpg.tmp"
        /// do not.
        /// </summary>
        internal bool IsImageFile( string f ) => f.EndsWith( ".jpg", System.StringComparison.OrdinalIgnoreCase ) || f.EndsWith( ".jpeg", System.StringComparison.OrdinalIgnoreCase ) || f.EndsWith( ".png", System.StringComparison.OrdinalIgnoreCase );
        internal System.DateTime GetCreatedAt( LandaLor.Models.SessionRecord s ) => s.CreatedAt;
        /// <summary>
        /// Identical to the next method; the callers feed one to Min and the other to Max to find
        /// the earliest and latest capture times of day.
        /// </summary>
        internal System.TimeSpan GetMinTimeOfDay( LandaLor.Models.SessionRecord s ) => s.CreatedAt.TimeOfDay;
        internal System.TimeSpan GetMaxTimeOfDay( LandaLor.Models.SessionRecord s ) => s.CreatedAt.TimeOfDay;
        internal bool AlwaysFalse() => false;
    }
    /// <summary>
    /// Decides whether brand info is hidden for one event id. The delegate is cached so a repeated
    /// lookup reuses it.
    /// </summary>
    private sealed class BrandInfoLookup
    {
        public string eventId;
        public LandaLor.MainWindow owner;
        public System.Func<LandaLor.Models.EventDefinition,bool> matchEventPredicate;
        internal bool IsBrandInfoHidden()
        {
            LandaLor.Models.EventDefinition f = System.Linq.Enumerable.FirstOrDefault(owner._allEvents, matchEventPredicate ??= MatchesEvent);
            // An event id missing from _allEvents falls back to the selected event's flag. With no
            // selected event the result is false.
            return f == null ? owner.SelectedEvent?.HideBrandInfo == true : f.HideBrandInfo;
        }
        internal bool MatchesEvent( LandaLor.Models.EventDefinition ev ) => string.Equals( ev.Id, eventId, System.StringComparison.OrdinalIgnoreCase );
    }
    /// <summary>
    /// The share server asks this whether an event's guest page hides the brand.
    /// </summary>
    private bool ShouldHideBrandOnSharePage( string eventId ) => ShouldHideBrandInfo( eventId );
    /// <summary>
    /// Holds everything one dashboard refresh needs. Run computes a DashboardRefreshResult and
    /// posts its Apply to the dispatcher. currentId is compared with the window's
    /// _dashboardRefreshId so that superseded refreshes stop early.
    /// </summary>
    private sealed class DashboardRefreshContext
    {
        public LandaLor.MainWindow owner;
        public System.Nullable<System.DateTime> countersResetAtUtc;
        public int currentId;
        public string origDir;
        public bool isBookingTimeLimit;
        public LandaLor.Models.EventDefinition eventDef;
        public string startTime;
        public string endTime;
        public string eventId;
        public System.Func<LandaLor.Models.SessionRecord,bool> sessionFilter;
        public System.Func<string,bool> photoFilter;
        internal void Run()
        {
            try
            {
                LandaLor.MainWindow.DashboardRefreshResult result = new LandaLor.MainWindow.DashboardRefreshResult();
                result.context = this;
                System.Collections.Generic.IReadOnlyList<LandaLor.Models.SessionRecord> allSessions = owner._sessionStore.GetAllSessions();
                // The session filter is only applied when a counter reset time exists, which keeps
                // IsSessionAfterReset from reading an empty Nullable.
                result.sessions = countersResetAtUtc != null ?
                    System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(allSessions, sessionFilter ??= IsSessionAfterReset))
                    : System.Linq.Enumerable.ToList(allSessions);
                // A newer refresh has bumped _dashboardRefreshId, so this result would be
                // discarded anyway and the file scan is skipped.
                if (owner._dashboardRefreshId != currentId) { return; }
                result.realPhotoCount = 0;
                if (System.IO.Directory.Exists(origDir))
                {
                    // Counts image files in the originals folder that pass the reset filter. A
                    // missing folder leaves the count at 0.
                    result.realPhotoCount = System.Linq.Enumerable.Count(System.Linq.Enumerable.Where(System.IO.Directory.EnumerateFiles(origDir, "*.*"), DashboardDelegates.isImageFile ??= DashboardDelegates.Instance.IsImageFile), photoFilter ??= IsPhotoAfterReset);
                }
                if (owner._dashboardRefreshId != currentId) { return; }
                result.otSessions = 0;
                result.otPhotos = 0;
                // Overtime tallies are only computed for events with a booking time limit.
                // Otherwise they stay 0 and Apply does not write them.
                if (isBookingTimeLimit)
                {
                    foreach (LandaLor.Models.SessionRecord sess in result.sessions)
                    {
                        if (eventDef.IsOvertime(sess.CreatedAt))
                        {
                            result.otSessions++;
                            result.otPhotos += sess.PhotoPaths?.Count ?? 0;
                        }
                    }
                }
                // Takes the five newest sessions by CreatedAt for the activity timeline.
                List<LandaLor.Models.SessionRecord> recentSessions = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(result.sessions, DashboardDelegates.getCreatedAt ??= DashboardDelegates.Instance.GetCreatedAt), 5));
                result.activityItems = new System.Collections.Generic.List<LandaLor.Models.TimelineActivityItem>();
                foreach (LandaLor.Models.SessionRecord sess in recentSessions)
                {
                    // Overtime sessions get the amber color and the suffix; all others get the
                    // pink color and no suffix.
                    bool isOvertime = isBookingTimeLimit && eventDef.IsOvertime(sess.CreatedAt);
                    string color = isOvertime ? "#F59E0B" : "#EC4899";
                    string suffix = isOvertime ? " (Phát sinh)" : "";
                    result.activityItems.Add(new LandaLor.Models.TimelineActivityItem {
                        Title = "Lượt chụp #" + sess.SessionId + suffix,
                        TimeAgo = LandaLor.MainWindow.FormatTimeAgo(sess.CreatedAt),
                        Icon = "📸",
                        Detail = $"{sess.PhotoPaths?.Count ?? 0} ảnh • {sess.CreatedAt:HH:mm}",
                        IconBrush = new SolidColorBrush( ( System.Windows.Media.Color ) System.Windows.Media.ColorConverter.ConvertFromString( color ) )
                    } );
                }

                // Default chart window of 10:00–18:00, which is exactly 16 half-hour slots. It is
                // used when there is no booking window and there are no sessions.
                TimeSpan start = TimeSpan.FromHours( 10 );
                TimeSpan end = TimeSpan.FromHours( 18 );
                if (isBookingTimeLimit && TimeSpan.TryParse( startTime, out TimeSpan parsedStart ) && TimeSpan.TryParse( endTime, out TimeSpan parsedEnd ))
                {
                    // Rounds the booking window out to whole hours. For example, "08:30"–"17:15"
                    // becomes 08:00–18:00.
                    start = TimeSpan.FromHours( Math.Floor( parsedStart.TotalHours ) );
                    end = TimeSpan.FromHours( Math.Ceiling( parsedEnd.TotalHours ) );
                    // A window that ends at or before its start, such as "20:00"–"02:00", is given
                    // a four-hour span from the start instead.
                    if (end <= start)
                    {
                        end = start.Add( TimeSpan.FromHours( 4 ) );
                    }
                }
                else if (result.sessions.Count > 0)
                {
                    double firstHr = Math.Floor( result.sessions.Min( DashboardDelegates.getMinTimeOfDay ??= DashboardDelegates.Instance.GetMinTimeOfDay ).TotalHours );
                    // Adds one hour after the last capture. For sessions at 09:15 and 14:40 the
                    // window is 09:00 to 16:00: floor 9, ceiling 15 plus 1. It is kept at least 3
                    // hours long and never past 24:00.
                    double lastHr = Math.Ceiling( result.sessions.Max( DashboardDelegates.getMaxTimeOfDay ??= DashboardDelegates.Instance.GetMaxTimeOfDay ).TotalHours ) + 1;
                    start = TimeSpan.FromHours( Math.Max( 0, firstHr ) );
                    end = TimeSpan.FromHours( Math.Min( 24, Math.Max( start.TotalHours + 3, lastHr ) ) );
                }

                // The window is converted to half-hour slots and clamped to 4–16. In the
                // 08:00–18:00 example, 20 slots become 16, so the chart shows 08:00–15:30.
                int totalSlots = ( int ) Math.Round( ( end - start ).TotalMinutes / 30.0 );
                if (totalSlots < 4) { totalSlots = 4; }
                if (totalSlots > 16) { totalSlots = 16; }

                var hourCounts = new List<(string time, int count)>();
                // Starts at 1 so the bar-height division never divides by zero when every slot is
                // empty.
                int maxHourly = 1;
                for (int i = 0; i < totalSlots; i++)
                {
                    // A new filter object is made per slot, so each Contains delegate keeps its
                    // own bounds.
                    LandaLor.MainWindow.TimeSlotFilter slot = new LandaLor.MainWindow.TimeSlotFilter();
                    slot.cur = start.Add( TimeSpan.FromMinutes( i * 30 ) );
                    slot.next = slot.cur.Add( TimeSpan.FromMinutes( 30 ) );
                    int count = result.sessions.Count( slot.Contains );
                    if (count > maxHourly) { maxHourly = count; }
                    hourCounts.Add( (slot.cur.ToString( @"hh\:mm" ), count) );
                }

                result.chartBars = new System.Collections.Generic.List<LandaLor.Models.ChartBarItem>();
                foreach ((string slotLabel, int slotCount) in hourCounts)
                {
                    // Empty slots get a 4-unit stub. Others scale to 130 for the busiest slot with
                    // a floor of 12. With a maximum of 20, a count of 1 gives 6.5, raised to 12,
                    // and a count of 10 gives 65.
                    double barHeight = slotCount == 0 ? 4 : Math.Max( 12, slotCount / ( double ) maxHourly * 130 );
                    result.chartBars.Add( new LandaLor.Models.ChartBarItem { TimeLabel = slotLabel, Count = slotCount, BarHeight = barHeight } );
                }

                // The result is handed to the UI thread at Background priority, because Apply
                // changes bound collections and event properties.
                owner.Dispatcher.InvokeAsync( new System.Action( result.Apply ), System.Windows.Threading.DispatcherPriority.Background );
            }
            catch (System.Exception) { }
        }
        /// <summary>
        /// Compares in UTC, so a local CreatedAt is converted before checking against the reset
        /// time.
        /// </summary>
        internal bool IsSessionAfterReset( LandaLor.Models.SessionRecord s ) => s.CreatedAt.ToUniversalTime() >= countersResetAtUtc.Value;
        /// <summary>
        /// A photo counts if either its creation or last-write time is at or after the reset. With
        /// no reset every image counts.
        /// </summary>
        internal bool IsPhotoAfterReset( string f ) => countersResetAtUtc == null || System.IO.File.GetCreationTimeUtc( f ) >= countersResetAtUtc.Value || System.IO.File.GetLastWriteTimeUtc( f ) >= countersResetAtUtc.Value;
    }
    /// <summary>
    /// Carries computed dashboard values from Run to the UI thread, together with the context that
    /// produced them.
    /// </summary>
    private sealed class DashboardRefreshResult
    {
        public System.Collections.Generic.List<LandaLor.Models.SessionRecord> sessions;
        public int realPhotoCount;
        public int otSessions;
        public int otPhotos;
        public System.Collections.Generic.List<LandaLor.Models.TimelineActivityItem> activityItems;
        public System.Collections.Generic.List<LandaLor.Models.ChartBarItem> chartBars;
        public LandaLor.MainWindow.DashboardRefreshContext context;
        internal void Apply()
        {
            // Drops the result if a newer refresh has started or the user has switched to another
            // event since this one began.
            if (context.owner._dashboardRefreshId != context.currentId || context.owner._selectedEvent?.Id != context.eventId)
            {
                return;
            }
            context.eventDef.SessionCount = sessions.Count;
            // PhotoCount is left unchanged when no reset is active, no image files were found, and
            // sessions exist. That keeps an existing count when the originals folder is empty.
            if (context.countersResetAtUtc != null || realPhotoCount > 0 || sessions.Count == 0)
            {
                context.eventDef.PhotoCount = realPhotoCount;
            }
            if (context.isBookingTimeLimit)
            {
                context.eventDef.OvertimeSessionCount = otSessions;
                context.eventDef.OvertimePhotoCount = otPhotos;
            }
            // The bound collections are cleared and refilled in place, not replaced, so existing
            // bindings keep working.
            context.owner.RecentActivities.Clear();
            foreach (LandaLor.Models.TimelineActivityItem item in activityItems)
            {
                context.owner.RecentActivities.Add( item );
            }
            context.owner.HourlyCaptureChart.Clear();
            foreach (LandaLor.Models.ChartBarItem bar in chartBars)
            {
                context.owner.HourlyCaptureChart.Add( bar );
            }
        }
    }
    private sealed class TimeSlotFilter
    {
        public TimeSpan cur;
        public TimeSpan next;
        /// <summary>
        /// A half-open interval: a session at exactly 10:30 falls only in the 10:30 slot. Only the
        /// time of day is compared, so sessions from different dates share the same slot.
        /// </summary>
        internal bool Contains( LandaLor.Models.SessionRecord s ) => s.CreatedAt.TimeOfDay >= cur && s.CreatedAt.TimeOfDay < next;
    }
    /// <summary>
    /// Carries one event deletion through cloud removal, local cleanup and the UI refresh. The
    /// deleted id is always taken out of _deletingEventIds at the end, even after a failure.
    /// </summary>
    private sealed class EventDeletionContext
    {
        public LandaLor.Models.EventDefinition deleted;
        public bool deleteCloudAlso;
        public LandaLor.MainWindow owner;
        public System.Action deleteLocalData;
        public System.Func<System.Threading.Tasks.Task> refreshUploadSummary;
        public System.Func<bool> removeDeletingId;
        internal bool IsDeletedCandidate( LandaLor.Models.EventDefinition c ) => string.Equals( c.Id, deleted.Id, System.StringComparison.OrdinalIgnoreCase );
        internal bool IsDeletedEvent( LandaLor.Models.EventDefinition ev ) => string.Equals( ev.Id, deleted.Id, System.StringComparison.OrdinalIgnoreCase );
        internal bool IsDeletedEventInAll( LandaLor.Models.EventDefinition ev ) => string.Equals( ev.Id, deleted.Id, System.StringComparison.OrdinalIgnoreCase );
        internal bool IsDeletedCandidateInList( LandaLor.Models.EventDefinition c ) => string.Equals( c.Id, deleted.Id, System.StringComparison.OrdinalIgnoreCase );
        internal async System.Threading.Tasks.Task DeleteAsync()
        {
            try
            {
                if (deleteCloudAlso)
                {
                    System.Exception apiErr = null;
                    try
                    {
                        // Asks the cloud service to delete the event, sending a confirmation body.
                        // A not-found reply counts as already deleted.
                        await LicenseService.Current.RequestAsync(
                            "/events/" + deleted.Id,
                            System.Net.Http.HttpMethod.Delete,
                            new
                            {
                                confirmation = "OK"
                            } );
                    }
                    catch (System.Exception ex) when (LandaLor.MainWindow.IsCloudNotFoundError( ex ))
                    {
                    }
                    catch (System.Exception e)
                    {
                        apiErr = e;
                    }
                    // Other cloud errors are shown in the status text, but local deletion still
                    // goes ahead.
                    if (apiErr != null)
                    {
                        LandaLor.MainWindow.CloudWarning warning = new LandaLor.MainWindow.CloudWarning();
                        warning.deletion = this;
                        warning.apiEx = apiErr;
                        await owner.Dispatcher.InvokeAsync( new System.Func<string>( warning.Report ) );
                    }
                }
                // RemoveEventLocallyAsync receives DeleteLocalData as its cleanup callback. When
                // it returns false, the event's data directory is deleted directly instead.
                if (!await owner._cloudSyncService.RemoveEventLocallyAsync( deleted.Id, deleteLocalData ??= DeleteLocalData ))
                {
                    LandaLor.MainWindow.DeleteEventDataDirectory( deleted );
                }
                await owner.Dispatcher.InvokeAsync( refreshUploadSummary ??= RefreshUploadSummarySafeAsync );
            }
            catch { }
            finally
            {
                // Runs in finally and on the dispatcher, so the id is released on the UI thread
                // whether or not the steps above threw.
                await owner.Dispatcher.InvokeAsync( removeDeletingId ??= RemoveFromDeleting );
            }
        }
        internal void DeleteLocalData() => LandaLor.MainWindow.DeleteEventDataDirectory( deleted );
        internal async System.Threading.Tasks.Task RefreshUploadSummarySafeAsync()
        {
            try
            {
                await owner.RefreshUploadSummaryAsync();
            }
            catch { }
        }
        internal bool RemoveFromDeleting() => owner._deletingEventIds.Remove( deleted.Id );
    }
    private sealed class CloudWarning
    {
        public System.Exception apiEx;
        public LandaLor.MainWindow.EventDeletionContext deletion;
        /// <summary>
        /// Returns the message as well as setting StatusText so it can be invoked as a
        /// Func&lt;string&gt; through the dispatcher.
        /// </summary>
        internal string Report()
        {
            string message = "Cảnh báo cloud: " + this.apiEx.Message;
            this.deletion.owner.StatusText = message;
            return message;
        }
    }
    private sealed class TemplateAddContext
    {
        public LandaLor.Models.TemplateDefinition newDef;
        public LandaLor.MainWindow owner;
        /// <summary>
        /// Treats a template as a duplicate when either its Id or its Name matches, ignoring case.
        /// </summary>
        internal bool MatchesTemplate( LandaLor.Models.TemplateDefinition t ) => t.Id.Equals( newDef.Id, System.StringComparison.OrdinalIgnoreCase ) || t.Name.Equals( newDef.Name, System.StringComparison.OrdinalIgnoreCase );
        internal System.Threading.Tasks.Task<bool> PushEventAsync() => owner.ForcePushEventToCloudAsync( owner.SelectedEvent, false );
    }
    private sealed class TemplateImportContext
    {
        public LandaLor.Models.TemplateDefinition newDef;
        public LandaLor.MainWindow owner;
        internal bool MatchesTemplate( LandaLor.Models.TemplateDefinition t ) => t.Id.Equals( newDef.Id, System.StringComparison.OrdinalIgnoreCase ) || t.Name.Equals( newDef.Name, System.StringComparison.OrdinalIgnoreCase );
        /// <summary>
        /// Uses exact ordinal equality on the Id, unlike the case-insensitive template match above.
        /// </summary>
        internal bool MatchesCard( LandaLor.Models.TemplateCard c ) => c.Template.Id == newDef.Id;
        internal System.Threading.Tasks.Task<bool> PushEventAsync() => owner.ForcePushEventToCloudAsync( owner.SelectedEvent, false );
    }
    private sealed class ShotContext
    {
        public int shotNumber;
        public System.Threading.CancellationToken cancellationToken;
        public LandaLor.MainWindow owner;
    }
    private sealed class ShotFileContext
    {
        public string shotDirectory;
        public string path;
        public LandaLor.MainWindow.ShotContext shot;
        internal string CreateMirror() => LandaLor.Services.CapturedPhotoMirror.Create( path );
        internal System.Windows.Media.Imaging.BitmapImage LoadPreview() => LandaLor.MainWindow.LoadBitmap( path, 1600 );
    }
    private sealed class ShotCaptureContext
    {
        /// <summary>
        /// The _shotAttemptGeneration value at the moment this attempt started. Dispatched
        /// callbacks compare it with the current value and do nothing on a mismatch.
        /// </summary>
        public long shotAttemptGen;
        public LandaLor.Services.ICameraAdapter shotCamera;
        public LandaLor.MainWindow.ShotFileContext shotFile;
        public System.Func<System.Threading.Tasks.Task<string>> captureOnDispatcher;
        internal void OnCountdownTick( int count )
        {
            LandaLor.MainWindow.CountdownTick tick = new LandaLor.MainWindow.CountdownTick();
            tick.count = count;
            tick.capture = this;
            // Posted at Send priority so the countdown digit and the flash appear ahead of other
            // queued UI work.
            shotFile.shot.owner.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Send, new System.Action( tick.Apply ) );
        }
        internal System.Threading.Tasks.Task<string> CaptureAsync()
        {
            LandaLor.MainWindow.FreezeFrameContext freeze = new LandaLor.MainWindow.FreezeFrameContext();
            freeze.capture = this;
            // The freeze frame is only scheduled when one was produced and neither a retake nor an
            // exit was requested. ShowFreezeFrame repeats these checks once it runs on the
            // dispatcher.
            freeze.freezeFrame = shotFile.shot.owner.CreateFreshFreezeFrameForPreview();
            if (freeze.freezeFrame != null && !shotFile.shot.owner._isEscRetakeRequested && !shotFile.shot.owner._exitCaptureRequested)
            {
                shotFile.shot.owner.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Send, new System.Action( freeze.ShowFreezeFrame ) );
            }
            // Hold is called after the freeze frame is queued and before the capture starts.
            shotFile.shot.owner._capturePresentation.Hold();
            // A real camera is called directly. The mock camera is called through the dispatcher,
            // and the nested task is unwrapped so the caller awaits the file path itself.
            return shotCamera != shotFile.shot.owner._mockCamera ? shotCamera.CaptureAsync( shotFile.shotDirectory, shotFile.shot.shotNumber, shotFile.shot.cancellationToken ) : System.Threading.Tasks.TaskExtensions.Unwrap( shotFile.shot.owner.Dispatcher.InvokeAsync( captureOnDispatcher ??= CaptureOnCamera ).Task );
        }
        internal System.Threading.Tasks.Task<string> CaptureOnCamera() => shotCamera.CaptureAsync( shotFile.shotDirectory, shotFile.shot.shotNumber, shotFile.shot.cancellationToken );
        internal System.Threading.Tasks.Task PrepareCaptureAsync() => shotCamera.PrepareCaptureAsync( shotFile.shotDirectory, shotFile.shot.shotNumber, shotFile.shot.cancellationToken );
    }
    private sealed class CountdownTick
    {
        public int count;
        public LandaLor.MainWindow.ShotCaptureContext capture;
        internal void Apply()
        {
            if (System.Threading.Volatile.Read( ref capture.shotFile.shot.owner._shotAttemptGeneration ) != capture.shotAttemptGen) { return; }
            // Ticks above zero show the number. Zero clears the text and fires the shutter flash.
            capture.shotFile.shot.owner.CountdownText = count > 0 ? count.ToString() : "";
            if (count == 0)
            {
                capture.shotFile.shot.owner.TriggerShutterFlash();
            }
        }
    }
    private sealed class FreezeFrameContext
    {
        public System.Windows.Media.Imaging.BitmapSource freezeFrame;
        public LandaLor.MainWindow.ShotCaptureContext capture;
        internal void ShowFreezeFrame()
        {
            // Only sets the preview if this attempt is still current and no preview is already
            // shown, so it never overwrites a captured photo or a newer attempt's image.
            if (System.Threading.Volatile.Read( ref capture.shotFile.shot.owner._shotAttemptGeneration ) == capture.shotAttemptGen && capture.shotFile.shot.owner.PreviewImage == null && !capture.shotFile.shot.owner._isEscRetakeRequested && !capture.shotFile.shot.owner._exitCaptureRequested)
            {
                capture.shotFile.shot.owner.PreviewImage = freezeFrame;
            }
        }
    }
    private sealed class RetouchContext
    {
        public string retouchedPath;
        internal System.Windows.Media.Imaging.BitmapImage LoadRetouched() => LandaLor.MainWindow.LoadBitmap( retouchedPath, 1600 );
    }
    private sealed partial class RecordingFlushContext
    {
        public LandaLor.MainWindow owner;
        public LandaLor.Models.SessionRecord targetSession;
    }
}
