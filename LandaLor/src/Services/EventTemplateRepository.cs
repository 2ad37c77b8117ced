/*
 * Keeps the reusable event templates: three built-in ones made from the default event, and the
 * user's own in event-templates.json beside events.json. Each stored template sits in an envelope
 * with the time of its last change (Unix milliseconds); a deleted one stays as an envelope without
 * payload, so a later sync neither brings it back nor forgets to delete it online. Load lists the
 * built-ins first, lets a stored copy with the same id (an edited built-in) take a built-in's
 * place, and appends the rest in stored order. SyncWithCloudAsync exchanges the user's templates
 * with the account's presets through LicenseService in the way AccountUiPresetSyncService does
 * for its presets: the side with the newer time wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LandaLor.Models;

namespace LandaLor.Services;

public sealed class EventTemplateRepository
{
    /// <summary>
    /// The preset kind on the account server: PUT/DELETE /account/ui-presets/event_template/{id},
    /// listed by GET /account/ui-presets under "event_template_presets".
    /// </summary>
    private const string CloudKind = "event_template";

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private static string StorePath => Path.Combine(AppPaths.UserRoot, "event-templates.json");

    private static List<AccountUiPresetEnvelope<EventTemplateDefinition>> ReadStore()
        => File.Exists(StorePath)
            ? JsonFile.Read<List<AccountUiPresetEnvelope<EventTemplateDefinition>>>(StorePath)
            : new List<AccountUiPresetEnvelope<EventTemplateDefinition>>();

    /// <summary>
    /// The packaged templates. Their configurations are new default events, so they follow the
    /// current defaults and frame list rather than a stored copy.
    /// </summary>
    private static List<EventTemplateDefinition> BuiltInTemplates(IEnumerable<TemplateDefinition>? templates)
    {
        var events = new EventRepository();
        EventTemplateDefinition Make(string id, string icon, string name, string kind, string description)
        {
            var config = events.CreateDefaultEvent(templates);
            config.Name = name;
            config.EventKind = kind;
            return new EventTemplateDefinition { Id = id, Icon = icon, Name = name, EventKind = kind, Description = description, IsBuiltIn = true, EventConfig = config };
        }

        return new List<EventTemplateDefinition>
        {
            Make("builtin-wedding", "💍", "Tiệc Cưới", "Sự kiện cưới", "Cấu hình chuẩn cho tiệc cưới: chụp ảnh, đếm ngược và in ảnh."),
            Make("builtin-birthday", "🎂", "Tiệc Sinh Nhật", "Sinh nhật", "Cấu hình chuẩn cho tiệc sinh nhật."),
            Make("builtin-corporate", "🏢", "Sự Kiện Doanh Nghiệp", "Doanh nghiệp", "Cấu hình chuẩn cho sự kiện doanh nghiệp."),
        };
    }

    public IReadOnlyList<EventTemplateDefinition> Load(IEnumerable<TemplateDefinition> templates)
    {
        var result = BuiltInTemplates(templates);
        foreach (var entry in ReadStore().Where(e => e.Payload != null))
        {
            int index = result.FindIndex(t => t.Id == entry.SlotKey);
            if (index >= 0) result[index] = entry.Payload!;
            else result.Add(entry.Payload!);
        }
        return result;
    }

    /// <summary>
    /// Stores a copy of the event's settings as a new template. Without includeMedia the frames,
    /// background media and logo are left out, as the save dialog says.
    /// </summary>
    public EventTemplateDefinition SaveCustomTemplate(EventDefinition source, string name, string description, bool includeMedia = false)
    {
        var template = new EventTemplateDefinition
        {
            Name = name,
            Description = description,
            EventKind = source.EventKind,
            IsBuiltIn = false,
            EventConfig = CloneEventForTemplate(source, !includeMedia)
        };
        Put(template);
        return template;
    }

    public void UpdateTemplate(EventTemplateDefinition template) => Put(template);

    public void RenameTemplate(string id, string newName)
    {
        var template = Find(id);
        template.Name = newName;
        Put(template);
    }

    /// <summary>Built-in templates are packaged with the app and cannot be deleted.</summary>
    public void DeleteTemplate(string id)
    {
        if (Find(id).IsBuiltIn)
            throw new InvalidOperationException("Không thể xóa sự kiện mẫu có sẵn của phần mềm.");
        Store(new AccountUiPresetEnvelope<EventTemplateDefinition> { SlotKey = id, UpdatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    /// <summary>
    /// A copy of the event for a template or from one: the settings without the running counters.
    /// With stripMedia the frame ids and media files are dropped; without it the copy keeps them,
    /// so a new event made from a template gets the frames the template was saved with.
    /// </summary>
    public static EventDefinition CloneEventForTemplate(EventDefinition source, bool stripMedia)
    {
        var copy = new EventRepository().Duplicate(source, includeMedia: !stripMedia);
        copy.Name = source.Name;
        copy.ResetAllShootAndPrintCounters();
        return copy;
    }

    /// <summary>
    /// Pulls the account's templates that are newer than the local ones, then sends the local
    /// changes (saves and deletions) that are newer than the account's. Returns true when the
    /// local templates changed. Signed out, nothing is sent and nothing changes.
    /// </summary>
    public async Task<bool> SyncWithCloudAsync()
    {
        if (!LicenseService.Current.IsAuthenticated) return false;

        var store = ReadStore();
        var cloudTimes = new Dictionary<string, long>();
        bool changed = false;
        var res = await LicenseService.Current.RequestAsync("/account/ui-presets", HttpMethod.Get);
        if (res.ValueKind == JsonValueKind.Object && res.TryGetProperty(CloudKind + "_presets", out var presets) && presets.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in presets.EnumerateObject())
            {
                var item = prop.Value;
                if (item.ValueKind != JsonValueKind.Object) continue;
                long cloudUpdated = item.TryGetProperty("updated_at", out var ua) && ua.ValueKind == JsonValueKind.Number ? ua.GetInt64() : 0;
                cloudTimes[prop.Name] = cloudUpdated;
                var local = store.FirstOrDefault(e => e.SlotKey == prop.Name);
                if (local != null && local.UpdatedAtUtc >= cloudUpdated) continue;
                if (!item.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object) continue;
                var template = payload.Deserialize<EventTemplateDefinition>(JsonOpts);
                if (template == null) continue;
                template.Id = prop.Name;
                template.IsBuiltIn = false;
                Store(new AccountUiPresetEnvelope<EventTemplateDefinition> { SlotKey = prop.Name, UpdatedAtUtc = cloudUpdated, Payload = template }, store);
                changed = true;
            }
        }

        // Edited built-ins stay on this machine; every machine has the built-ins.
        foreach (var entry in store.Where(e => e.Payload?.IsBuiltIn != true).ToList())
        {
            bool inCloud = cloudTimes.TryGetValue(entry.SlotKey, out var cloudUpdated);
            if (inCloud && cloudUpdated >= entry.UpdatedAtUtc) continue;
            var path = $"/account/ui-presets/{CloudKind}/" + Uri.EscapeDataString(entry.SlotKey);
            try
            {
                if (entry.Payload == null)
                {
                    if (inCloud) await LicenseService.Current.RequestAsync(path, HttpMethod.Delete);
                }
                else
                {
                    await LicenseService.Current.RequestAsync(path, HttpMethod.Put, new JsonObject
                    {
                        ["updatedAt"] = entry.UpdatedAtUtc,
                        ["payload"] = JsonSerializer.SerializeToNode(entry.Payload, JsonOpts)
                    });
                }
            }
            catch
            {
                // Left for the next sync: the local time stays newer than the account's.
            }
        }
        return changed;
    }

    private static EventTemplateDefinition Find(string id)
        => ReadStore().FirstOrDefault(e => e.SlotKey == id)?.Payload
           ?? BuiltInTemplates(null).FirstOrDefault(t => t.Id == id)
           ?? throw new InvalidOperationException("Không tìm thấy sự kiện mẫu.");

    private static void Put(EventTemplateDefinition template)
        => Store(new AccountUiPresetEnvelope<EventTemplateDefinition> { SlotKey = template.Id, UpdatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Payload = template });

    /// <summary>Replaces the entry with the same id in place (or appends it) and writes the file.</summary>
    private static void Store(AccountUiPresetEnvelope<EventTemplateDefinition> entry, List<AccountUiPresetEnvelope<EventTemplateDefinition>>? store = null)
    {
        store ??= ReadStore();
        int index = store.FindIndex(e => e.SlotKey == entry.SlotKey);
        if (index >= 0) store[index] = entry;
        else store.Add(entry);
        JsonFile.Write(StorePath, store);
    }
}
