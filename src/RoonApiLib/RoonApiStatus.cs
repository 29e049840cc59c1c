namespace RoonApiLib
{
    /// <summary>
    /// The status service the extension provides: the Core shows its message in the extension's
    /// settings.
    /// </summary>
    public class RoonApiStatus
    {
        public RoonApiStatus(RoonApi api, string message, bool isError)
        {
            var status = new { message, is_error = isError };
            api.RegisterService("com.roonlabs.status:1", request =>
            {
                if (request.Name.EndsWith("/subscribe_status"))
                    return api.Reply(request, "CONTINUE", "Subscribed", status);
                if (request.Name.EndsWith("/unsubscribe_status"))
                    return api.Reply(request, "COMPLETE", "Unsubscribed", null);
                return api.Reply(request, "COMPLETE", "Success", status);
            });
        }
    }
}
