/*
 * Finds Cores by sending one SOOD query packet to each target address from a single UDP socket,
 * then reading answers on that same socket until the timeout ends. build writes the query as a
 * packet of length-prefixed properties, and parse reads answers back into a dictionary.
 * QueryServiceId ties the two together: it keeps only answers for this service and this query, one
 * per Core, and turns each into a Result. Dispose closes the shared socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace RoonApiLib
{
    /// <summary>
    /// Finds Roon Cores by SOOD: a query to UDP port 9003 of the multicast group, or of the
    /// addresses in the environment variable ROON_SOOD_ADDRESS (';' between), and the Cores'
    /// unicast answers.
    /// </summary>
    public class Discovery : IDisposable
    {
        /// <summary>
        /// One Core that answered: its id and name come from the answer's properties, its address
        /// from the packet's sender, and HttpPort from the http_port property.
        /// </summary>
        public class Result
        {
            public string UniqueId { get; set; }
            public string CoreName { get; set; }
            public string CoreIPAddress { get; set; }
            public int HttpPort { get; set; }
        }

        private const string SERVICE_ID = "00720724-5143-4a9b-abac-0e50cba674bb";
        private const int SOOD_PORT = 9003;
        private const string SOOD_MULTICAST = "239.255.90.90";

        /// <summary>
        /// The listen window in milliseconds, handed to CancellationTokenSource; answers that
        /// arrive after it are not read.
        /// </summary>
        private readonly int timeout;
        private readonly ILogger logger;
        /// <summary>
        /// Bound to any local address and an ephemeral port; the Cores answer to this socket, so
        /// queries and answers share it.
        /// </summary>
        private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));

        public Discovery(int timeout, ILogger logger)
        {
            this.timeout = timeout;
            this.logger = logger;
        }

        public async Task<List<Result>> QueryServiceId()
        {
            // A fresh transaction id on each call lets answers to this query be told apart from
            // answers to other queries.
            var tid = Guid.NewGuid().ToString();
            var query = build('Q', new Dictionary<string, string> { { "query_service_id", SERVICE_ID }, { "_tid", tid } });
            // When the variable is unset, only the multicast group is queried; entries are
            // trimmed, empty ones are dropped, and each one must be literal IP text because
            // IPAddress.Parse reads it.
            var addresses = (Environment.GetEnvironmentVariable("ROON_SOOD_ADDRESS") ?? SOOD_MULTICAST)
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var address in addresses)
            {
                logger.LogInformation($"query: {address}:{SOOD_PORT}");
                await udp.SendAsync(query, query.Length, new IPEndPoint(IPAddress.Parse(address), SOOD_PORT));
            }

            var results = new List<Result>();
            // The source cancels itself after timeout ms, which both ends a pending ReceiveAsync
            // and stops the loop.
            using (var cts = new CancellationTokenSource(timeout))
            {
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        var answer = await udp.ReceiveAsync(cts.Token);
                        var props = parse(answer.Buffer);
                        // Skips answers that are not SOOD 'R' packets, or that are for another
                        // service.
                        if (props == null || !props.TryGetValue("service_id", out var serviceId) || serviceId != SERVICE_ID)
                            continue;
                        // An answer whose _tid differs belongs to another query; an answer with no
                        // _tid is still accepted.
                        if (props.TryGetValue("_tid", out var answerTid) && answerTid != tid)
                            continue;
                        // A Core that answers more than once is listed only once, matched by
                        // unique_id; an answer without unique_id is dropped.
                        if (!props.TryGetValue("unique_id", out var uniqueId) || results.Any(r => r.UniqueId == uniqueId))
                            continue;
                        // The port is required: an answer with no numeric http_port is skipped.
                        if (!int.TryParse(props.GetValueOrDefault("http_port"), out var httpPort))
                            continue;
                        var result = new Result
                        {
                            UniqueId = uniqueId,
                            CoreName = props.GetValueOrDefault("name"),
                            CoreIPAddress = answer.RemoteEndPoint.Address.ToString(),
                            HttpPort = httpPort
                        };
                        logger.LogInformation($"found: {result.CoreName} ({result.UniqueId}) at {result.CoreIPAddress}:{result.HttpPort}");
                        results.Add(result);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (SocketException ex)
                    {
                        // A socket error ends only this receive; the loop keeps listening until
                        // the timeout.
                        logger.LogInformation($"receive: {ex.Message}");
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// The packet is the ASCII letters SOOD, the byte 2 and the type letter, then for each
        /// property a one-byte key length, the UTF-8 key, a two-byte big-endian value length and
        /// the UTF-8 value. Example: key "name" with value "Core" adds 4, n, a, m, e, 0, 4, C, o,
        /// r, e.
        /// </summary>
        private static byte[] build(char type, Dictionary<string, string> props)
        {
            var data = new List<byte>(Encoding.ASCII.GetBytes("SOOD")) { 2, (byte)type };
            foreach (var prop in props)
            {
                var key = Encoding.UTF8.GetBytes(prop.Key);
                var value = Encoding.UTF8.GetBytes(prop.Value);
                data.Add((byte)key.Length);
                data.AddRange(key);
                data.Add((byte)(value.Length >> 8));
                data.Add((byte)value.Length);
                data.AddRange(value);
            }
            return data.ToArray();
        }

        /// <summary>
        /// Reads the layout that build writes and accepts only type 'R'. It returns null when any
        /// length runs past the end of the packet, so a truncated answer is dropped whole. A
        /// repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> parse(byte[] data)
        {
            if (data.Length < 6 || Encoding.ASCII.GetString(data, 0, 4) != "SOOD" || data[4] != 2 || data[5] != 'R')
                return null;
            var props = new Dictionary<string, string>();
            var i = 6;
            while (i < data.Length)
            {
                int keyLength = data[i++];
                // The +2 keeps room for the two value-length bytes read next.
                if (i + keyLength + 2 > data.Length)
                    return null;
                var key = Encoding.UTF8.GetString(data, i, keyLength);
                i += keyLength;
                // Big-endian: the bytes 1 and 2 give a length of 258.
                var valueLength = (data[i] << 8) | data[i + 1];
                i += 2;
                if (i + valueLength > data.Length)
                    return null;
                props[key] = Encoding.UTF8.GetString(data, i, valueLength);
                i += valueLength;
            }
            return props;
        }

        public void Dispose()
        {
            udp.Dispose();
        }
    }
}
