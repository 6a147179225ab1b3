/*
 * Base of the plug-in's events: each subclass constructor fixes a name, a description and a Guid
 * for its kind, may set the occurrence time, and ToString writes the whole event as indented JSON.
 */
using Newtonsoft.Json;

namespace Torritix.TechHub.Plugins.SystemNotification;

public abstract class BaseEvent
{
    public string Name { get; }

    public string Description { get; }

    public Guid Id { get; }

    public DateTime OccurrenceTime { get; internal set; }

    protected BaseEvent(string name, string description, Guid id)
    {
        Name = name;
        Description = description;
        Id = id;
    }

    /// <summary>
    /// The event as indented JSON.
    /// </summary>
    public override string ToString() => JsonConvert.SerializeObject(this, Formatting.Indented);
}
