/*
 * Trigger that pings one or more addresses about every five seconds inside Work and sets a
 * one-shot flag when the hosts are judged to come online, or to go offline when TriggerOffline is
 * true. IsTriggered returns and clears that flag, so each transition is seen by one poll. During
 * the first 20 seconds of Work, changes only set the baseline. After that, going online needs the
 * offline period to exceed MinSecondsOffline, and going offline needs the host to stay unseen
 * longer than MinSecondsOnline. Work loops until its token is cancelled and swallows the resulting
 * exception.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace macroon.automation
{
    public class TriggerIPDetection : ITrigger
    {
        ILogger logger;
        bool isOnline;
        DateTime timeLastChange;
        bool triggered;

        public string IP { get; set; }
        public int MinSecondsOnline { get; set; }
        public int MinSecondsOffline { get; set; }
        public bool? TriggerOffline { get; set; }
        [JsonIgnore] public string Description => $"IP Detection ({IP})";

        public bool IsTriggered()
        {
            var ret = triggered;
            triggered = false;
            return ret;
        }

        public async Task Work(CancellationToken cancellationToken, ILogger logger)
        {
            this.logger = logger;
            
            logger?.LogInformation($"TriggerIPDetection.Work...");

            // Both minimums are floored at 15 seconds, overwriting the configured values.
            MinSecondsOnline = Math.Max(MinSecondsOnline, 15);
            MinSecondsOffline = Math.Max(MinSecondsOffline, 15);

            var triggerOffline = TriggerOffline != null && TriggerOffline.Value;
            // The fallback passed here is used only when no address is listed or pinging throws,
            // so it then starts in the state that does not fire.
            isOnline = await detect(triggerOffline);
            timeLastChange = DateTime.UtcNow;

            var timeStartWork = DateTime.UtcNow;
            try
            {
                while (true)
                {
                    // Each cycle is this 4.9 s wait plus ping time, up to 2 s per address on
                    // timeout.
                    await Task.Delay(4900, cancellationToken);

                    var newIsOnline = await detect(isOnline);
                    if (newIsOnline != isOnline)
                    {
                        var now = DateTime.UtcNow;
                        if (newIsOnline)
                        {
                            // Startup grace period: the new state is adopted without logging or
                            // firing.
                            if (now < timeStartWork.AddSeconds(20))
                            {
                                isOnline = true;
                                timeLastChange = now;
                            }
                            else if (now > timeLastChange.AddSeconds(MinSecondsOffline))
                            {
                                // timeLastChange is not refreshed while offline, so it marks when
                                // the host went offline. In offline mode this edge is logged but
                                // does not fire.
                                isOnline = true;
                                timeLastChange = now;
                                logger?.LogInformation($"TriggerIPDetection: isOnline({IP}): false -> true");
                                if (TriggerOffline != null && TriggerOffline.Value)
                                {
                                    continue;
                                }
                                triggered = true;
                            }
                        }
                        else
                        {
                            if (now < timeStartWork.AddSeconds(20))
                            {
                                isOnline = false;
                                timeLastChange = now;
                            }
                            else if (now > timeLastChange.AddSeconds(MinSecondsOnline))
                            {
                                // timeLastChange was the last poll that saw the host online, so
                                // failures must persist past MinSecondsOnline; with 15 s that
                                // means about three or four consecutive failed polls.
                                isOnline = false;
                                timeLastChange = now;
                                logger?.LogInformation($"TriggerIPDetection: isOnline({IP}): true -> false");
                                if (TriggerOffline != null && TriggerOffline.Value)
                                {
                                    triggered = true;
                                }
                            }
                        }
                    }
                    else if (isOnline)
                    {
                        // Refreshing the timestamp on every online poll measures offline time from
                        // the last successful sighting.
                        timeLastChange = DateTime.UtcNow;
                    }
                }
            }
            catch (Exception) {}

            logger?.LogInformation($"TriggerIPDetection.Work... done");
        }

        private async Task<bool> detect(bool lastOnline)
        {
            // With no addresses configured the previous state is kept, so no change is ever
            // detected.
            if (IP == null) return lastOnline;
            var IPs = IP.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(ip => ip.Trim()).ToList();
            if (!IPs.Any()) return lastOnline;

            var triggerOffline = TriggerOffline != null && TriggerOffline.Value;

            using var pingSender = new Ping();
            PingOptions options = new PingOptions()
            {
                DontFragment = true
            };
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            int timeout = 2000;

            // Normal mode needs every address to answer and stops at the first failure; offline
            // mode needs any one to answer and stops at the first success. Example: two addresses,
            // the first failing, gives offline after one ping in normal mode, while offline mode
            // pings the second.
            var online = !triggerOffline;
            try
            {
                foreach (var address in IPs)
                {
                    // IPAddress.Parse accepts only literal addresses; an entry it cannot parse
                    // throws, is caught below and leaves the previous state in place.
                    PingReply reply = await pingSender.SendPingAsync(IPAddress.Parse(address), timeout, buffer, options);
                    var ok = reply.Status == IPStatus.Success;
                    if (triggerOffline)
                    {
                        online |= ok;
                        if (online) break;
                    }
                    else
                    {
                        online &= ok;
                        if (!online) break;
                    }
                }
            }
            catch (Exception e)
            {
                logger?.LogInformation($"TriggerIPDetection.isOnline: e = {e}");
                online = lastOnline;
            }
            logger?.LogInformation($"TriggerIPDetection.isOnline: {IP} = {online}");
            return online;
        }
    }
}
