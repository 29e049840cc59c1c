/*
 * Holds the shape of an outgoing message. All members are nullable, so each message fills only
 * what it carries, such as zone lists, removed zone ids, queue items, an image, a browse load
 * result or the macro list. The extension id, version and trial flag ride alongside tag, command
 * and timestamp.
 */
using static RoonApiLib.RoonApiBrowse;
using static RoonApiLib.RoonApiTransport;

namespace macroon
{
    public class MsgOut
    {
        public string? tag { get; set; }

        public string? command { get; set; }

        public long? timestamp { get; set; }

        public string? extension_id { get; set; }

        public string? version { get; set; }

        public bool? is_trial_version { get; set; }

        public string? queue_zone_id { get; set; }

        public int? max_queue_items { get; set; }

        public Zone[]? zones { get; set; }

        public string[]? zones_removed { get; set; }

        public QueueItem[]? queue_items { get; set; }

        public Image? image { get; set; }

        public LoadResult? load_result { get; set; }

        public Macro[]? get_macro_result { get; set; }

        public class Body
        {
            public string? type { get; set; }
            /// <summary>
            /// An int array rather than a byte[], which JSON serializers commonly write as base64
            /// text; this way the bytes go out as a plain number array.
            /// </summary>
            public int[]? data { get; set; }
        }

        public class Image
        {
            public string? image_key { get; set; }
            public string? content_type { get; set; }
            public string? image_tag { get; set; }
            public Body? body { get; set; }
            /// <summary>
            /// A second body beside body, named for the image at its original size.
            /// </summary>
            public Body? unscaled { get; set; }
        }

        public class Macro
        {
            public string? id { get; set; }
            public string? display_name { get; set; }
        }
    }
}
