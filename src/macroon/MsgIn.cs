/*
 * Holds the shape of an incoming message. Every member is nullable, so a message carries only the
 * fields it needs and the absent ones stay null. tag and command travel with each message, and the
 * other members hold arguments such as zone, output, queue item, image, macro, volume, playback
 * settings, browse options or a sleep timer.
 */
using static RoonApiLib.RoonApiBrowse;
using static RoonApiLib.RoonApiTransport;

namespace macroon
{
    public class MsgIn
    {
        public string? tag { get; set; }

        public string? command { get; set; }

        public string? zone_id { get; set; }

        public string? output_id { get; set; }

        public string? image_key { get; set; }

        public int? image_size { get; set; }

        public string? image_tag { get; set; }

        public string? zone_id_dest { get; set; }

        public long? queue_item_id { get; set; }

        public string? macro_id { get; set; }

        public SetVolume[]? set_volumes { get; set; }

        public SettingsShuffle? settings_shuffle { get; set; }

        public SettingsLoop? settings_loop { get; set; }

        public SettingsRadio? settings_radio { get; set; }

        public BrowseOptions? browse_options { get; set; }

        public SleepTimer? sleep_timer { get; set; }

        /// <summary>
        /// A single volume entry. value and absolute are both nullable, so either can be left out
        /// on its own.
        /// </summary>
        public class SetVolume
        {
            public string? output_id { get; set; }

            public float? value { get; set; }

            public bool? absolute { get; set; }
        }

        public class SettingsShuffle
        {
            public bool? shuffle { get; set; }
        }

        public class SettingsLoop
        {
            /// <summary>
            /// Held as a string rather than a bool, unlike the shuffle and radio flags.
            /// </summary>
            public string? loop { get; set; }
        }

        public class SettingsRadio
        {
            public bool? auto_radio { get; set; }
        }
    }
}
