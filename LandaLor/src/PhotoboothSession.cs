/*
 * A guest session as the event dashboard reads it back from the session store: its id, event, when
 * it was taken and its photos. EventCode carries the dashboard's label for the session.
 */
using System;
using System.Collections.Generic;

namespace LandaLor;

public sealed class PhotoboothSession
{
    public string? Id { get; set; }
    public string? EventId { get; set; }
    public string EventCode { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public List<string> Photos { get; set; } = new();
}
