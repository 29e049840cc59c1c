/*
 * Cached display name keyed by either a macro Id or an output Id.
 */
namespace macroon.automation
{
    public class Lookup
    {
        public string? OutputId { get; set; }

        public string? MacroId { get; set; }

        public string? DisplayName { get; set; }
    }
}
