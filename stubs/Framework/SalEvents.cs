// Stand-in for the platform's events in SAL.Abstractions (missing framework): the [SALEvent] attribute that names an
// event and the base class of event types. The engine carries events by their type and key (Wait/Event stages).
namespace SAL.Abstractions
{
    /// <summary>Names an event type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SALEventAttribute : Attribute
    {
        public SALEventAttribute(string name, Exposure exposure = default)
        {
            Name = name;
            Exposure = exposure;
        }

        public string Name { get; }
        public Exposure Exposure { get; }
    }

    /// <summary>The base of event types.</summary>
    public abstract class BaseEvent
    {
    }
}
