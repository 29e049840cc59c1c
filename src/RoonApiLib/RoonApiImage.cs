using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RoonApiLib
{
    /// <summary>
    /// The Core's image service: an image by its key, scaled to the asked size.
    /// </summary>
    public class RoonApiImage
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum EScale { fit, fill, stretch }

        public class Image
        {
            [JsonProperty("image_key")]
            public string ImageKey { get; set; }
            [JsonProperty("scale")]
            public EScale Scale { get; set; }
            [JsonProperty("format")]
            public string Format { get; set; }
            [JsonProperty("width")]
            public int Width { get; set; }
            [JsonProperty("height")]
            public int Height { get; set; }
        }

        private readonly RoonApi api;

        public RoonApiImage(RoonApi api)
        {
            this.api = api;
        }

        /// <summary>
        /// The image body, or null when the Core has no such image or is not connected.
        /// </summary>
        public async Task<byte[]> GetImage(Image image)
        {
            var response = await api.SendRequest("com.roonlabs.image:1/get_image", image);
            return response?.Name == "Success" ? response.Body : null;
        }
    }
}
