/*
 * Defines the internal event raised when a release's merge conflict is resolved or its build is
 * aborted. The event carries the release id and a continue or abort decision.
 */
using SAL.Abstractions;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Events
{
    [Description("Конфликт слияния задач в ветке релиза решён или сборка прервана (RELEASES-DESIGN §4.5). Ключ публикации — ReleaseId: будит сборку этого релиза")]
    [SALEvent("Hub.Releases.Conflict.Resolved", Exposure.Internal)]
    public class HubReleasesConflictResolvedEvent : BaseEvent
    {
        [Required]
        public long ReleaseId { get; set; }
        [Required]
        [AllowedValues("continue", "abort")]
        public string Decision { get; set; }
        /// <summary>
        /// By is nullable and not required, so the event can be published without it.
        /// </summary>
        public long? By { get; set; }
    }
}
