/*
 * Connects to a Roon core as an extension, relays its zones, queues and images to browser clients
 * over a WebSocket server, and passes their commands back to the core. Run drives work, which
 * discovers cores, picks one, starts the receiver and then ticks once a second. Each tick fires
 * sleep timers, polls the RadioParadise channels and checks automation triggers; later ticks also
 * check supporter state and port changes. Pairing resets per-core state through init and
 * subscribes to zones, and the first zone notification starts the WebSocket server. Shared lists
 * and the sleep timer map are locked because client callbacks, API callbacks and the tick loop run
 * on different threads.
 */
using RoonApiLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WebSocketSharp.Server;
using WebSocketSharp;
using Newtonsoft.Json;
using static RoonApiLib.RoonApiTransport;


namespace macroon {
	public class RoonExtension {
		/// <summary>
		/// Depth of every queue subscription, and the limit reported to clients in queue_changed
		/// messages.
		/// </summary>
		private const int max_queue_items = 500;
		public static readonly string MACROON_VERSION = "1.1.11";
		public static readonly string MACROON_DATE = "27.09.2025";
		public static readonly string MACROON_EXT_ID = "com.lannenix.macroon";

		private readonly ILoggerFactory loggerFactory;
		private readonly ILogger logger;
		private readonly RoonApi api;
		private readonly RoonApiTransport apiTransport;
		private readonly RoonApiImage apiImage;
		private readonly RoonApiBrowse apiBrowse;
		private readonly RoonApiStatus apiStatus;

		public automation.Automation Automation { get; private set; }

		private readonly RoonApi.RoonRegister roonRegister;

		/// <summary>
		/// Stored inverted as disable_radio_paradise, so a saved false means the channel overlay is
		/// on; setting the property saves the new value at once.
		/// </summary>
		public bool DoRadioParadise {
			get{
				return !disableRadioParadise;
			}
			set {
				disableRadioParadise = !value;
				api.SaveConfig<bool>("disable_radio_paradise", disableRadioParadise);
			}
		}

		private bool restart = false;
		private bool disableRadioParadise = false;
		private WebSocketServer wssrv;
		/// <summary>
		/// Connected means the WebSocket server is up, not that a core is paired; the server only
		/// starts after the first zone notification.
		/// </summary>
		public bool IsConnected { get { return wssrv != null; } }
		public event Action<bool> ConnectedChanged;
		public List<Discovery.Result> Cores { get; private set; } = new List<Discovery.Result>();
		public Discovery.Result SelectedCore { get; private set; }
		public event Action<bool> RunningChanged;
		public bool IsRunning { get; private set; }
		public bool IsSupporterVerified { get; private set; } = true;
		public bool IsTrialVersion { get { return false; } }

		/// <summary>
		/// Returns -1 while the server is down and 1 once verified. For an unverified email it
		/// returns -1 while a recent email change is pending and 0 otherwise; checkSupporter clears
		/// the pending change after 75 minutes.
		/// </summary>
		public int BmcState {
			get {
				if (!IsConnected) {
					return -1;
				} else {
					if (IsSupporterVerified) {
						return 1;
					} else {
						if (lastSupporterEmailChange.HasValue) {
							return -1;
						} else {
							return 0;
						}
					}
				}
			}
		}
		public event Action<int> BmcStateChanged;

		/// <summary>
		/// Zones seen since the last pairing; a zone counts as new for auto play only the first
		/// time its id is added here.
		/// </summary>
		private HashSet<string> zoneIds = new HashSet<string>();
		/// <summary>
		/// Snapshot of all output ids, rebuilt after each zone notification, so during one
		/// notification it still holds the previous set.
		/// </summary>
		private HashSet<string> outputIds = new HashSet<string>();
		private readonly object lockSupportCheck = new object();
		/// <summary>
		/// Zones that already have a queue subscription; removing a zone does not clear its id
		/// here, so the zone is never subscribed twice.
		/// </summary>
		private HashSet<string> queueZoneIds = new HashSet<string>();
		/// <summary>
		/// Last seek position of each playing zone, rebuilt after every zone notification and used
		/// to drop small seek updates.
		/// </summary>
		private List<ZonesSeek> zonesSeek = new List<ZonesSeek>();
		private class ZonesSeek {
			public DateTime Timestamp { get; set; }
			public string ZoneId { get; set; }
			public int? SeekPosition { get; set; }
			public int? QueueTimeRemaining { get; set; }
		}
		/// <summary>
		/// Sleep timers keyed by output id, shared by client messages, applyAdditionalData and the
		/// tick loop, so every access locks the dictionary.
		/// </summary>
		private Dictionary<string, RoonApiTransport.SleepTimer> sleepTimers = new Dictionary<string, RoonApiTransport.SleepTimer>();
		/// <summary>
		/// Reset on each pairing; zones added in the first 15 seconds after it never trigger auto
		/// play.
		/// </summary>
		private DateTime timePaired = DateTime.UtcNow;

		/// <summary>
		/// The base address can be overridden through the RADIO_PARADISE_API environment variable.
		/// </summary>
		private static readonly string radioParadiseApi = Environment.GetEnvironmentVariable("RADIO_PARADISE_API") ?? "https://api.radioparadise.com";
		/// <summary>
		/// Checked in this order; applyAdditionalData and getImageRadio stop at the first channel
		/// that matches.
		/// </summary>
		private readonly RadioParadise[] radioParadise = {
			new RadioParadise("main", "[RP Main Mix]", radioParadiseApi + "/api/now_playing?chan=0", "radioparadise.mainmix."),
			new RadioParadise("mellow", "[RP Mellow Mix]", radioParadiseApi + "/api/now_playing?chan=1", "radioparadise.mellowmix."),
			new RadioParadise("rock", "[RP Rock Mix]", radioParadiseApi + "/api/now_playing?chan=2", "radioparadise.rockmix."),
			new RadioParadise("world", "[RP World/Etc Mix]", radioParadiseApi + "/api/now_playing?chan=3", "radioparadise.worldmix.")
		};

		/// <summary>
		/// One instance per WebSocket connection, created by the server factory in startServer. It
		/// forwards open, message and close events to the owning extension and only logs errors.
		/// </summary>
		private class wsClient : WebSocketBehavior {
			private readonly RoonExtension ext;
			private readonly ILogger logger;

			public wsClient(RoonExtension ext, ILoggerFactory loggerFactory) {
				this.ext = ext;
				this.logger = loggerFactory.CreateLogger("wsClient");
				logger.LogInformation("wsClient...");
			}

			protected override void OnOpen() {
				logger.LogInformation("OnOpen...");
				ext.onOpen(this);
			}

			protected override void OnMessage(MessageEventArgs e) {
				logger.LogInformation("OnMessage: Data = " + e.Data);
				ext.onMessage(this, e.Data);
			}

			protected override void OnClose(CloseEventArgs e) {
				logger.LogInformation("OnClose...");
				ext.onClose(this);
			}

			protected override void OnError(WebSocketSharp.ErrorEventArgs e) {
				logger.LogInformation("OnError: " + e.Message);
			}

			/// <summary>
			/// Serializes with Newtonsoft, so outgoing field names are the MsgOut property names.
			/// </summary>
			public void Send(MsgOut msgOut) {
				string packet = Newtonsoft.Json.JsonConvert.SerializeObject(msgOut);
				base.Send(packet);
			}
		}

		private List<wsClient> wsclients = new List<wsClient>();

		/// <summary>
		/// Shape of the downloaded supporter list: a timestamp plus hex hashes that
		/// checkSupporterWork searches.
		/// </summary>
		private class TYFYS {
			public string timestamp { get; set; }
			public string[] tyfys { get; set; }
		}

		/// <summary>
		/// Plain JSON that is encrypted and saved as ext_state after a successful check.
		/// </summary>
		private class SupporterVerified {
			public string timestamp { get; set; }
			public string bmc_email { get; set; }
		}

		/// <summary>
		/// Builds the API client with onPaired and onUnPaired as callbacks and requires the
		/// transport, image and browse services from the core. Automation macros are loaded before
		/// init resets per-core state, and nothing connects until Run.
		/// </summary>
		public RoonExtension(ILoggerFactory loggerFactory) {
			this.loggerFactory = loggerFactory;
			this.logger = loggerFactory.CreateLogger("Extension");

			api = new RoonApi(onPaired, onUnPaired, "data", loggerFactory.CreateLogger("RoonApi"));
			apiTransport = new RoonApiTransport(api);
			apiImage = new RoonApiImage(api);
			apiBrowse = new RoonApiBrowse(api);
			apiStatus = new RoonApiStatus(api, "OK", false);

			roonRegister = new RoonApi.RoonRegister {
				DisplayName = "macro.on",
				DisplayVersion = MACROON_VERSION,
				Publisher = "Sample Developer",
				Email = "dev@developer.example",
				WebSite = "https://developer.example/roon-extension-macroon-readme",
				ExtensionId = MACROON_EXT_ID,
				Token = null,
				OptionalServices = new string[] {
				},
				RequiredServices = new string[] {
					"com.roonlabs.transport:2",
					"com.roonlabs.image:1",
					"com.roonlabs.browse:1"
				},
				ProvidedServices = new string[] {
					"com.roonlabs.status:1",
					"com.roonlabs.pairing:1",
					"com.roonlabs.ping:1"
				}
			};

			// Each channel gets its own logger category named after the channel.
			foreach(RadioParadise d in radioParadise){
				d.Logger = loggerFactory.CreateLogger("RP(" + d.Channel + ")");
			}

			Automation = new automation.Automation(apiTransport, apiBrowse, loggerFactory.CreateLogger("Automation"));
			Automation.Load();

			init();
		}

		/// <summary>
		/// Clears state tied to one pairing. Called from the constructor and on every pair and
		/// unpair, after the server is stopped, so no client still holds the old list.
		/// </summary>
		private void init() {
			zoneIds = new HashSet<string>();
			queueZoneIds = new HashSet<string>();
			zonesSeek = new List<ZonesSeek>();
			
			this.wsclients = new List<wsClient>();

			sleepTimers = new Dictionary<string, RoonApiTransport.SleepTimer>();
			timePaired = DateTime.UtcNow;

			coreId = null;
		}

		/// <summary>
		/// Idempotent: a running server is left alone, so onChangedZones can call this on every
		/// notification. The port comes from GetAppPort and clients connect at the root path.
		/// </summary>
		private Task startServer() {
			if(wssrv != null) {
				return Task.CompletedTask;
			}
			int port = int.Parse(this.GetAppPort());
			logger.LogInformation($"startServer: port = {port}...");
			this.wssrv = new WebSocketServer(port);
			this.wssrv.AddWebSocketService<wsClient>("/", () => new wsClient(this, loggerFactory));
			this.wssrv.Start();
			ConnectedChanged?.Invoke(true);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Also idempotent; raises ConnectedChanged(false) only when a server was actually stopped.
		/// </summary>
		private Task stopServer() {
			if (this.wssrv == null) {
				return Task.CompletedTask;
			}
			logger.LogInformation("stopServer...");
			this.wssrv.Stop();
			this.wssrv = null;
			ConnectedChanged?.Invoke(false);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Stamps one millisecond timestamp on the message and on each zone. It lets the first
		/// matching RadioParadise channel rewrite a zone's now playing data and attaches each
		/// output's sleep timer. Outputs without a timer share one default whose Time of 0 means no
		/// timer.
		/// </summary>
		private void applyAdditionalData(MsgOut msgOut) {
			msgOut.is_trial_version = IsTrialVersion;

			long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

			SleepTimer sleepTimerDefault = new SleepTimer { Time = 0, Standby = false, Fadeout = false };

			msgOut.timestamp = timestamp;
			if (msgOut.zones != null) {
				foreach (Zone zone in msgOut.zones) {
					zone.timestamp = timestamp;
					// The radio overlay applies only when something is playing and the feature is
					// on; ApplyTo returning true ends the search for that zone.
					if (zone.NowPlaying != null && DoRadioParadise) {
						foreach (RadioParadise radioparadise in radioParadise) {
							if (radioparadise.ApplyTo(zone)) {
								break;
							}
						}
					}
					if (zone.Outputs != null) {
						foreach (Output output in zone.Outputs) {
							lock (sleepTimers) {
								if (sleepTimers.TryGetValue(output.OutputId, out SleepTimer sleepTimer)) {
									output.SleepTimer = sleepTimer;
								} else {
									output.SleepTimer = sleepTimerDefault;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds the client before sending the welcome, so it also receives any broadcast that
		/// follows; the welcome carries all current zones.
		/// </summary>
		private void onOpen(wsClient wsc) {
			lock (wsclients) {
				wsclients.Add(wsc);
				logger.LogInformation($"wsclients.Count = {wsclients.Count}");
			}
			MsgOut msgOut = new MsgOut {
				command = "welcome",
				extension_id = MACROON_EXT_ID,
				version = MACROON_VERSION,
				zones = apiTransport.Zones.Select(z => z.Value).ToArray()
			};
			applyAdditionalData(msgOut);
			wsc.Send(msgOut);
		}

		/// <summary>
		/// Dispatches one client command. Input that fails to parse or has no command is dropped
		/// silently, as is any unknown command. Most transport calls are fire and forget; get_image
		/// and browse_and_load reply later from a continuation on another thread.
		/// </summary>
		private void onMessage(wsClient wsc, string data) {
			MsgIn msgIn = null;
			try {
				msgIn = JsonConvert.DeserializeObject<MsgIn>(data);
			} catch(Exception) {
			}
			if(msgIn == null || msgIn.command == null)
				return;

			long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

			switch (msgIn.command) {
				case "run_macro": {
						if(!String.IsNullOrEmpty(msgIn.macro_id)) {
							Automation.RunMacro(msgIn.macro_id, 0).IgnoreResult();
						}
						break;
					}
				case "get_macros": {
						List<MsgOut.Macro> macros = new List<MsgOut.Macro>();
						if(Automation.Macros != null && Automation.Macros.Length > 0) {
							macros = Automation.Macros.Select(m => new MsgOut.Macro { id = m.Id, display_name = m.DisplayName }).ToList();
							// IsTrialVersion is always false here, so the list is never cut to
							// three.
							if(IsTrialVersion && macros.Count > 3) {
								macros = macros.Take(3).ToList();
							}
						}
						MsgOut msgOut = new MsgOut(); msgOut.command = "get_macros_result"; msgOut.get_macro_result = macros.ToArray();
						this.applyAdditionalData(msgOut);
						wsc.Send(msgOut);
						break;
					}
				case "get_zone": {
						// Replies with zones_changed holding at most the one zone whose id
						// matches; an unknown id yields an empty array.
						MsgOut msgOut = new MsgOut(); msgOut.command = "zones_changed"; msgOut.zones = apiTransport.Zones.Select(z => z.Value).Where(z => z.ZoneId == msgIn.zone_id).ToArray();
						this.applyAdditionalData(msgOut);
						wsc.Send(msgOut);
						break;
					}
				case "get_image": {
						// A RadioParadise channel can supply its own image key and an unscaled
						// body; with no match both are null and the client's key is used.
						var origImageKeyAndUnscaled = this.getImageRadio(msgIn);
						// Missing, zero or negative sizes fall back to a 256 by 256 fit.
						int imageSize = msgIn.image_size ?? 256;
						if (imageSize <= 0) {
							imageSize = 256;
						}
						this.apiImage.GetImage(new RoonApiImage.Image {
							ImageKey = origImageKeyAndUnscaled.Item1 ?? msgIn.image_key,
							Scale = RoonApiImage.EScale.fit,
							Format = "image/jpeg",
							Width = imageSize,
							Height = imageSize
						}).ContinueWith(t => {
							// The reply keeps the client's original image key and tag so the
							// client can match it to its request.
							MsgOut msgOut = new MsgOut(); msgOut.command = "set_image"; msgOut.image = new MsgOut.Image {
								image_key = msgIn.image_key,
								content_type = "image/jpeg",
								body = new MsgOut.Body { type = "Buffer", data = t.Result.Select(b => (int)b).ToArray() },
								unscaled = origImageKeyAndUnscaled.Item2,
								image_tag = msgIn.image_tag
							};

							this.applyAdditionalData(msgOut);
							wsc.Send(msgOut);
						});
						break;
					}
				case "get_queue": {
						MsgOut msgOut = new MsgOut(); msgOut.command = "queue_changed"; msgOut.queue_zone_id = msgIn.zone_id; msgOut.max_queue_items = RoonExtension.max_queue_items; msgOut.queue_items = apiTransport.QueueItemsByZoneId(msgIn.zone_id);
						this.applyAdditionalData(msgOut);
						wsc.Send(msgOut);
						break;
					}
				case "keep_alive": {
						MsgOut msgOut = new MsgOut(); msgOut.command = "keep_alive";
						this.applyAdditionalData(msgOut);
						wsc.Send(msgOut);
						break;
					}
				case "set_volumes": {
						if(msgIn.set_volumes != null) {
							foreach(MsgIn.SetVolume setVolume in msgIn.set_volumes) {
								// Entries without an output or value are skipped. An absolute flag
								// of true sets the level, while false allows only steps of exactly
								// 1 or -1, so a value of 5 is ignored. A missing flag ignores the
								// entry.
								if (setVolume.output_id != null && setVolume.value.HasValue) {
									if (setVolume.absolute.HasValue) {
										if (setVolume.absolute.Value) {
											apiTransport.ChangeVolume(setVolume.output_id, RoonApiTransport.EVolumeMode.absolute, setVolume.value.Value).IgnoreResult();
										} else if(setVolume.value == 1 || setVolume.value == -1) {
											apiTransport.ChangeVolume(setVolume.output_id, RoonApiTransport.EVolumeMode.relative, setVolume.value.Value).IgnoreResult();
										}
									}
								}
							}
						}
						break;
					}
				case "set_volume": {
						if (msgIn.set_volumes != null) {
							foreach (MsgIn.SetVolume setVolume in msgIn.set_volumes) {
								if (setVolume.output_id != null && setVolume.value.HasValue) {
									// Unlike set_volumes, every entry with an output and a value
									// is applied as an absolute level.
									apiTransport.ChangeVolume(setVolume.output_id, RoonApiTransport.EVolumeMode.absolute, setVolume.value.Value).IgnoreResult();
								}
							}
						}
						break;
					}
				case "set_timer": {
						// Stores or replaces the output's timer, then broadcasts that output's
						// zone to all clients so each shows the new timer. Replacing a running
						// timer with one whose Time is 0 stops an ongoing fade in sleep.
						if(msgIn.sleep_timer != null && msgIn.output_id != null) {
							lock (sleepTimers) {
								sleepTimers[msgIn.output_id] = msgIn.sleep_timer;
							}
							Zone zone = apiTransport.ZoneByOutputId(msgIn.output_id);
							if(zone != null) {
								MsgOut msgOut = new MsgOut(); msgOut.command = "zones_changed"; msgOut.zones = new RoonApiTransport.Zone[] { zone };
								this.applyAdditionalData(msgOut);
								lock (wsclients) {
									foreach (wsClient c in wsclients) {
										c.Send(msgOut);
									}
								}
							}
						}
						break;
					}
				case "change_settings": {
						bool? shuffle = msgIn.settings_shuffle?.shuffle;
						bool? auto_radio = msgIn.settings_radio?.auto_radio;
						// An unknown loop string leaves loop null, and missing shuffle or radio
						// objects leave those values null.
						RoonApiTransport.ELoop? loop = null;
						if (msgIn.settings_loop != null) {
							switch (msgIn.settings_loop.loop) {
								case "loop": { loop = RoonApiTransport.ELoop.loop; break; }
								case "loop_one": { loop = RoonApiTransport.ELoop.loop_one; break; }
								case "disabled": { loop = RoonApiTransport.ELoop.disabled; break; }
								case "next": { loop = RoonApiTransport.ELoop.next; break; }
							}
						}
						apiTransport.ChangeSettings(msgIn.zone_id, shuffle, auto_radio, loop).IgnoreResult();
						break;
					}
				case "transfer_zone": {
						apiTransport.TransferZone(msgIn.zone_id, msgIn.zone_id_dest).IgnoreResult();
						break;
					}
				case "play_from_here": {
						if(msgIn.queue_item_id != null) {
							apiTransport.PlayFromHere(new RoonApiTransport.RoonPlayFromHere { ZoneOrOutputId = msgIn.zone_id, QueueItemId = msgIn.queue_item_id.Value }).IgnoreResult();
						}
						break;
					}
				case "browse": {
						if(msgIn.browse_options != null) {
							apiBrowse.Browse(msgIn.browse_options).IgnoreResult();
						}
						break;
					}
				case "browse_and_load": {
						if(msgIn.browse_options != null) {
							apiBrowse.BrowseAndLoad(msgIn.browse_options).ContinueWith(t => {
								MsgOut msgOut = new MsgOut(); msgOut.command = "load_result"; msgOut.tag = msgIn.tag; msgOut.load_result = t.Result;
								this.applyAdditionalData(msgOut);
								wsc.Send(msgOut);
							});
						}
						break;
					}
				case "play": {
						apiTransport.Control(msgIn.zone_id, RoonApiTransport.EControl.play).IgnoreResult();
						break;
					}
				case "pause": {
						apiTransport.Control(msgIn.zone_id, RoonApiTransport.EControl.pause).IgnoreResult();
						break;
					}
				case "next": {
						apiTransport.Control(msgIn.zone_id, RoonApiTransport.EControl.next).IgnoreResult();
						break;
					}
				case "prev": {
						apiTransport.Control(msgIn.zone_id, RoonApiTransport.EControl.previous).IgnoreResult();
						break;
					}
				case "standby": {
						apiTransport.Standby(new RoonApiTransport.RoonStandby { OutputId = msgIn.output_id }).IgnoreResult();
						break;
					}
				case "restart": {
						// Ends the work loop only after the current tick; no reply is sent.
						restart = true;
						break;
					}
			}
		}

		/// <summary>
		/// Removal happens under the same lock that broadcasts hold, so a broadcast never iterates
		/// the list while it changes.
		/// </summary>
		private void onClose(wsClient wsc) {
			lock (wsclients) {
				wsclients.Remove(wsc);
				logger.LogInformation($"wsclients.Count = {wsclients.Count}");
			}
		}

		public async Task Run(CancellationToken cancellationToken) {
			await work(cancellationToken);
		}

		public void Restart() {
			restart = true;
		}

		/// <summary>
		/// Unknown ids are ignored, and choosing the current core does nothing. Otherwise the id is
		/// saved and the work loop ends, so the next run picks that core.
		/// </summary>
		public void SetSelectedCore(string id) {
			var core = Cores.FirstOrDefault(c => c.UniqueId == id);
			if(core != null) {
				if(this.SelectedCore != null && this.SelectedCore.UniqueId == core.UniqueId) {
					return;
				}
				api.SaveConfig<string>("selected_core_id", id);
				restart = true;
			}
		}

		/// <summary>
		/// Runs one connection session: it loads saved choices, discovers cores, picks one, starts
		/// the receiver, then ticks every second until cancelled or asked to restart. On the way
		/// out it closes the API, cancels automation and stops the server.
		/// </summary>
		private async Task work(CancellationToken cancellationToken) {
			logger.LogInformation("work...");

			disableRadioParadise = api.LoadConfig<bool>("disable_radio_paradise");
			string selected_core_id = api.LoadConfig<string>("selected_core_id");
			string core_ip = api.LoadConfig<string>("core_ip");
			string core_name = api.LoadConfig<string>("core_name");

			using (Discovery discovery = new Discovery(3000, loggerFactory.CreateLogger("Discovery"))) {
				List<Discovery.Result> cores = await discovery.QueryServiceId();

				// With no core found, automation is cancelled, the server is stopped and the
				// session ends without raising RunningChanged.
				if (cores.Count == 0) {
					logger.LogInformation("No core found :(");
					await Automation.Cancel();
					await stopServer();
					logger.LogInformation("work... done");
					return;
				}

				// All discovered cores stay listed for SetSelectedCore, even after the filters
				// below narrow the choice.
				this.Cores = new List<Discovery.Result>();
				this.Cores.AddRange(cores);

				// Each filter narrows the list only if it keeps at least one core, so a stale
				// saved value is ignored. Example: with three cores, a saved name matching two and
				// a saved address matching none, those two remain, and any loopback core is then
				// dropped.
				if (!String.IsNullOrEmpty(selected_core_id)) {
					var cores_selected_core_id = cores.Where(c => c.UniqueId == selected_core_id);
					if (cores_selected_core_id.Any()) {
						cores = cores_selected_core_id.ToList();
					}
				}
				if (!String.IsNullOrEmpty(core_name)) {
					var cores_core_name = cores.Where(c => c.CoreName == core_name);
					if (cores_core_name.Any()) {
						cores = cores_core_name.ToList();
					}
				}
				if (!String.IsNullOrEmpty(core_ip)) {
					var cores_core_ip = cores.Where(c => c.CoreIPAddress == core_ip);
					if (cores_core_ip.Any()) {
						cores = cores_core_ip.ToList();
					}
				}
				if (cores.Count > 1) {
					cores = cores.Where(c => c.CoreIPAddress != "127.0.0.1").ToList();
				}
				foreach (Discovery.Result core in cores) {
					logger.LogInformation(core.CoreName + ": " + core.CoreIPAddress);
				}

				// When the filters leave several cores, the first one left wins.
				SelectedCore = cores.First();

				IsRunning = true;
				RunningChanged?.Invoke(true);

				api.StartReceiver(this.SelectedCore.CoreIPAddress, this.SelectedCore.HttpPort, roonRegister);

				// Counts ticks. Supporter and port checks start on the eleventh tick, about ten
				// seconds in, and then run on every tick, relying on their own throttles.
				long counter = 0;

				try {
					while (!cancellationToken.IsCancellationRequested && !restart) {
						// Cancellation during the delay throws OperationCanceledException, which
						// ends the loop quietly.
						await Task.Delay(1000, cancellationToken);

						if(counter >= 10) {
							checkSupporter();

							checkAppServerRestart();
						}

						checkTimers();
						checkRadioParadise();

						Automation.CheckTrigger();

						counter++;
					}
				} catch (OperationCanceledException) {
				} catch (Exception e) {
					logger.LogError(e, "");
				} finally {
					// The API is closed whether the loop ended by cancellation, restart or error.
					api.Close();
				}

				RunningChanged?.Invoke(false);
				IsRunning = false;

				await Automation.Cancel();
				await stopServer();

				logger.LogInformation("work... done");
			}
		}

		/// <summary>
		/// A new pairing stops the server and clears old state before the zone subscription, whose
		/// first notification starts the server again. The core id is saved as the selected core
		/// and kept for the supporter key.
		/// </summary>
		private async Task onPaired(string coreId) {
			logger.LogInformation("onPaired: coreId = " + coreId);

			await stopServer();
			init();

			this.coreId = coreId;
			api.SaveConfig("selected_core_id", coreId);

			await apiTransport.SubscribeZones(0, onChangedZones);
		}

		/// <summary>
		/// After unpairing, the server stays down until a later pairing delivers zones.
		/// </summary>
		private async Task onUnPaired(string coreId) {
			logger.LogInformation("onUnPaired: coreId = " + coreId);

			await stopServer();
			init();
		}

		/// <summary>
		/// Handles one zone notification: new zones may auto play and get a queue subscription,
		/// removed zones leave zoneIds, and seek-only updates are sent only when they matter.
		/// Snapshots are refreshed afterwards, so the tests here see the previous state. The server
		/// is started at the end if it is not up yet.
		/// </summary>
		private async Task onChangedZones(RoonApiTransport.ChangedZones zones) {
			bool send = false;

			if (zones.ZonesAdded != null) {
				logger.LogInformation("onChangedZones: ZonesAdded");

				send = true;

				foreach (Zone zone in zones.ZonesAdded) {
					if (zoneIds.Add(zone.ZoneId)) {
						// Auto play needs a zone not seen since pairing, arriving more than 15
						// seconds after pairing, with a single output that was in no zone before
						// this notification. A grouped zone, or a zone rebuilt from a known
						// output, does not qualify.
						if (DateTime.UtcNow > timePaired.AddSeconds(15) && zone.Outputs != null && zone.Outputs.Length == 1) {
							string output_id = zone.Outputs[0].OutputId;
							if (!outputIds.Contains(output_id)) {
								Automation.AutoPlay(output_id);
							}
						}
					}
					if (!queueZoneIds.Contains(zone.ZoneId)) {
						queueZoneIds.Add(zone.ZoneId);
						await apiTransport.SubscribeQueue(0, zone.ZoneId, max_queue_items, onChangedQueue);
					}
				}
			}
			if (zones.ZonesRemoved != null) {
				logger.LogInformation("onChangedZones: ZonesRemoved");

				send = true;

				foreach (string zoneId in zones.ZonesRemoved) {
					zoneIds.Remove(zoneId);
				}
			}
			// Seek changes are examined only when no zone changed in the same notification, since
			// a zone change already sends everything.
			if (zones.ZonesChanged != null) {
				send = true;
			} else if (zones.ZonesSeekChanged != null) {
				foreach (ZonesSeekChanged zoneSeekChanged in zones.ZonesSeekChanged) {
					foreach (ZonesSeek z in zonesSeek) {
						if (zoneSeekChanged.ZoneId == z.ZoneId) {
							// Sends when the position jumped by more than one, for example from 40
							// to 45 after a seek, or when the last snapshot is over 1.5 seconds
							// old. A normal step from 40 to 41 within that time is skipped.
							if ((zoneSeekChanged.SeekPosition.HasValue && z.SeekPosition.HasValue && Math.Abs(zoneSeekChanged.SeekPosition.Value - z.SeekPosition.Value) > 1)
								|| (DateTime.UtcNow - z.Timestamp).TotalMilliseconds > 1500) {
								logger.LogInformation("zone_id:  " + z.ZoneId);
								logger.LogInformation($"seek_pos: {z.SeekPosition} -> {zoneSeekChanged.SeekPosition}");
								send = true;
							}
						}
					}
				}
			}

			// Must run after the checks above, which compare against the state from the previous
			// notification.
			updateZonesSeek();
			calcOutputIds();

			if (send) {
				// Each broadcast carries every zone plus the ids removed in this notification.
				MsgOut msgOut = new MsgOut { command = "zones_changed", zones = apiTransport.Zones.Select(z => z.Value).ToArray(), zones_removed = zones.ZonesRemoved };
				this.applyAdditionalData(msgOut);
				lock (wsclients) {
					foreach (wsClient c in wsclients) {
						c.Send(msgOut);
					}
				}
			}
			// Harmless when the server is already running, since startServer returns at once.
			await startServer();
		}

		/// <summary>
		/// Broadcasts a queue_changed message with the zone id and the queue limit to every client.
		/// </summary>
		private Task onChangedQueue(string zoneId, RoonApiTransport.Queue queue) {
			logger.LogInformation("onChangedQueue: zoneId = " + zoneId);
			MsgOut msgOut = new MsgOut {
				command = "queue_changed",
				queue_zone_id = zoneId,
				max_queue_items = RoonExtension.max_queue_items
			};
			this.applyAdditionalData(msgOut);
			lock (wsclients) {
				foreach (wsClient c in wsclients) {
					c.Send(msgOut);
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Rebuilds the snapshot from scratch, so every tracked zone gets the current time. Zones
		/// with nothing playing are left out and never pass the seek test.
		/// </summary>
		private void updateZonesSeek() {
			zonesSeek = new List<ZonesSeek>();
			foreach (string zoneId in zoneIds) {
				if (apiTransport.Zones.TryGetValue(zoneId, out Zone zone) && zone.NowPlaying != null) {
					zonesSeek.Add(new ZonesSeek { Timestamp = DateTime.UtcNow, ZoneId = zoneId, SeekPosition = zone.NowPlaying.SeekPosition, QueueTimeRemaining = zone.QueueTimeRemaining });
				}
			}
		}

		/// <summary>
		/// Collects every output id across the current zones; onChangedZones reads the set before
		/// it is rebuilt, to tell brand new outputs from known ones.
		/// </summary>
		private void calcOutputIds() {
			outputIds = new HashSet<string>();
			foreach (var zone in apiTransport.Zones) {
				if (zone.Value.Outputs != null) {
					foreach (Output output in zone.Value.Outputs) {
						outputIds.Add(output.OutputId);
					}
				}
			}
		}

		/// <summary>
		/// Runs each tick. The map is copied under the lock so that sleep and client messages can
		/// take the lock while timers are handled.
		/// </summary>
		private void checkTimers() {
			if (this.sleepTimers == null)
				return;

			Dictionary<string, SleepTimer> sleepTimers = new Dictionary<string, SleepTimer>();
			lock (this.sleepTimers) {
				foreach (var kvp in this.sleepTimers) {
					sleepTimers.Add(kvp.Key, kvp.Value);
				}
			}

			long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			foreach (var kvp in sleepTimers) {
				// Time is a Unix time in milliseconds, and a timer fires on the first tick within
				// five seconds after it. Negating Time marks it fired so later ticks skip it,
				// while sleep, which stops only on 0, still runs. With no zone, the timer is
				// cleared to 0.
				if (kvp.Value.Time > 0 && timestamp > kvp.Value.Time && timestamp - kvp.Value.Time < 5000) {   // 5 sec
					logger.LogInformation(">>> sleeptimer: output_id = " + kvp.Key);
					logger.LogInformation($">>> sleeptimer: standby   = {kvp.Value.Standby}");
					logger.LogInformation($">>> sleeptimer: fadeout   = {kvp.Value.Fadeout}");
					Zone zone = apiTransport.ZoneByOutputId(kvp.Key);
					if (zone != null) {
						kvp.Value.Time = -kvp.Value.Time;
						sleep(kvp.Key, kvp.Value.Standby, kvp.Value.Fadeout, 0).IgnoreResult();
					} else {
						kvp.Value.Time = 0;
					}
				}
			}
		}

		/// <summary>
		/// Carries out one fired timer, first checking that the timer still exists with a non-zero
		/// Time, so a reset from a client aborts it. With fadeout, call 0 only waits and calls 1 to
		/// 74 each lower every output in the zone by one step, 400 ms apart, about 30 seconds in
		/// all. Then the zone is paused and, if asked, every output is put in standby.
		/// </summary>
		private async Task sleep(string output_id, bool standby, bool fadeout, int counter) {
			lock (sleepTimers) {
				if (!sleepTimers.TryGetValue(output_id, out SleepTimer sleepTimer) || sleepTimer.Time == 0) {
					return;
				}
			}

			Zone zone = apiTransport.ZoneByOutputId(output_id);
			if (zone == null) {
				return;
			}

			if (fadeout && counter < 75) {
				if (counter > 0) {
					if (zone.Outputs != null) {
						foreach (Output output in zone.Outputs) {
							apiTransport.ChangeVolume(output.OutputId, RoonApiTransport.EVolumeMode.relative, -1).IgnoreResult();
						}
					}
				}
				// Each step is a new call, so the timer and zone are read again before every
				// volume change.
				await Task.Delay(400);
				await sleep(output_id, standby, fadeout, counter + 1);
				return;
			}

			logger.LogInformation(">>> sleep: pause...");
			// Short delays space out the pause and standby requests.
			await Task.Delay(100);
			await apiTransport.Control(zone.ZoneId, RoonApiTransport.EControl.pause);

			await Task.Delay(100);

			if (standby) {
				if (zone.Outputs != null) {
					logger.LogInformation(">>> sleep: standby...");
					foreach (Output output in zone.Outputs) {
						await apiTransport.Standby(new RoonApiTransport.RoonStandby { OutputId = output.OutputId });
					}
				}
			}
		}

		/// <summary>
		/// Polls every channel each tick. When a channel reports new data, only the zones playing
		/// it are pushed to clients, from the continuation's thread.
		/// </summary>
		private void checkRadioParadise() {
			if (!DoRadioParadise) return;
			foreach(RadioParadise rp in radioParadise) {
				rp.Check().ContinueWith(t => {
					if (t.Result) {
						logger.LogInformation(">>> updating " + rp.Title);
						var zones = apiTransport.Zones.Select(z => z.Value).Where(z => rp.IsPlaying(z));
						MsgOut msgOut = new MsgOut(); msgOut.command = "zones_changed"; msgOut.zones = zones.ToArray();
						this.applyAdditionalData(msgOut);
						lock (wsclients) {
							foreach (wsClient c in wsclients) {
								c.Send(msgOut);
							}
						}
					}
				});
			}
		}

		/// <summary>
		/// Asks each channel in turn for a local image; the first that returns bytes supplies its
		/// key and those bytes as a Buffer body.
		/// </summary>
		private (string, MsgOut.Body) getImageRadio(MsgIn msgIn) {
			if (DoRadioParadise) {
				foreach(RadioParadise rp in radioParadise) {
					var imageUnscaledAndBody = rp.GetImage(msgIn);
					if(imageUnscaledAndBody.Item2 != null) {
						return (imageUnscaledAndBody.Item1, new MsgOut.Body { type = "Buffer", data = imageUnscaledAndBody.Item2.Select(b => (int)b).ToArray() });
					}
				}
			}
			return (null, null);
		}

		/// <summary>
		/// A saved port outside 1024 to 49151 falls back to 8090; for example, a saved 80 yields
		/// 8090.
		/// </summary>
		public string GetAppPort() {
			int port = api.LoadConfig<int>("app_port");
			if(port < 1024 || port >= 49152) {
				port = 8090;
			}
			return $"{port}";
		}

		/// <summary>
		/// Empty, unparsable or out of range input saves 8090. A change made while the server runs
		/// is applied by checkAppServerRestart at least three seconds later.
		/// </summary>
		public void SetAppPort(string port) {
			int _port = 8090;
			try {
				if(!String.IsNullOrEmpty(port)) {
					_port = int.Parse(port);
					if (_port < 1024 || _port >= 49152) {
						_port = 8090;
					}
				}
			} catch(Exception) { }
			api.SaveConfig<int>("app_port", _port);
			if(IsConnected) {
				lastAppPortChange = DateTime.UtcNow;
			}
		}

		private DateTime? lastAppPortChange;
		/// <summary>
		/// Called from the tick loop. It waits until three seconds have passed since the last port
		/// change and clears the mark so the restart happens once. The restart runs off the loop
		/// thread so the tick is not held up.
		/// </summary>
		private void checkAppServerRestart() {
			if(!lastAppPortChange.HasValue || lastAppPortChange.Value.AddSeconds(3) > DateTime.UtcNow) {
				return;
			}
			lastAppPortChange = null;
			if(!IsConnected) {
				return;
			}
			logger.LogInformation("Restarting app server...");
			Task.Run(async () => {
				await stopServer();
				await startServer();
			});
		}

		/// <summary>
		/// Saves the email and forces a fresh check. Backdating the last check by 176 seconds lets
		/// checkSupporter, which waits three minutes between checks, run again about four seconds
		/// later. A non-empty email marks a pending change, so BmcState shows -1 until a result
		/// arrives.
		/// </summary>
		public void SetPayerEmail(string email) {
			if(email == null) email = string.Empty;
			lock (lockSupportCheck) {
				api.SaveConfig<string>("bmc_email", email);
				lastSupporterCheck = DateTime.UtcNow.AddSeconds(-176);
				lastSupporterEmailChange = !String.IsNullOrEmpty(email) ? (DateTime?)DateTime.UtcNow : null;
				IsSupporterVerified = false;
			}
			BmcStateChanged?.Invoke(BmcState);
		}

		public string GetPayerEmail() {
			lock (lockSupportCheck) {
				string email = api.LoadConfig<string>( "bmc_email");
				if(email == null) email = string.Empty;
				return email;
			}
		}
		 
		/// <summary>
		/// Static, so it is shared by all instances.
		/// </summary>
		static DateTime? lastSupporterEmailChange = null; 
		private DateTime? lastSupporterCheck = null;
		private Task checkSupporterTask = null;
		private string coreId = null;
		/// <summary>
		/// Throttled supporter check, run from the tick loop while the server is up. It clears a
		/// pending email change after 75 minutes and skips if the last check was under three
		/// minutes ago or a check is still running. With no email it marks the state unverified and
		/// waits about 18 minutes. Otherwise the work runs on the thread pool with the email
		/// lowercased and trimmed.
		/// </summary>
		private void checkSupporter() {
			if(!IsConnected) {
				return;
			}
			string email;
			lock (lockSupportCheck) {
				if(lastSupporterEmailChange.HasValue) {
					if(lastSupporterEmailChange.Value.AddMinutes(75) < DateTime.UtcNow) {
						lastSupporterEmailChange = null;
					}
				}
				if(lastSupporterCheck.HasValue) {
					if(lastSupporterCheck.Value.AddMinutes(3) > DateTime.UtcNow) {
						return;
					}
				}
				lastSupporterCheck = DateTime.UtcNow;
				if (checkSupporterTask != null) {
					return;
				}
				email = this.GetPayerEmail();
				if(String.IsNullOrEmpty(email)) {
					IsSupporterVerified = false;
					lastSupporterCheck = DateTime.UtcNow.AddMinutes(15);
					lastSupporterEmailChange = null;
					BmcStateChanged?.Invoke(BmcState);
					return;
				}
				checkSupporterTask = Task.Run(async () => {
					await this.checkSupporterWork(email.ToLower().Trim(), coreId);
				});
			}
		}
		/// <summary>
		/// First reads the encrypted ext_state, keyed by email and core id. Under a day old, it
		/// settles the state and defers the next check until a day after its timestamp. One to
		/// three days old counts as verified but still fetches the list; older, or with another
		/// email, it is cleared. Then the supporter list is downloaded and a SHA-256 hash of the
		/// email and list timestamp is looked up: a hit saves fresh ext_state, a miss clears it.
		/// </summary>
		private async Task checkSupporterWork(string email, string coreId) {
			// Without a paired core there is no key, so nothing is checked and the state stays as
			// it was.
			if (coreId == null) {
				checkSupporterTask = null;
				return;
			}
			bool _isSupporterVerified = false;
			string _key = $"{email}.macro.on.{coreId}";
			try {
				string ext_state = null;
				lock (lockSupportCheck) {
					ext_state = api.LoadConfig<string>("ext_state");
				}
				if (!String.IsNullOrEmpty(ext_state)) {
					string decrypt = Aes256CbcEncrypter.Decrypt(ext_state, _key);
					SupporterVerified supporterVerified = System.Text.Json.JsonSerializer.Deserialize<SupporterVerified>(decrypt);
					if(supporterVerified == null || supporterVerified.timestamp == null || supporterVerified.bmc_email == null) {
						throw new InvalidOperationException("invalid verified data");
					}
					// A timestamp written here 30 hours ago, for example, fails the one-day test
					// but passes the three-day one, so the download below still runs with the
					// result already true.
					DateTime _timestamp = DateTime.Parse(supporterVerified.timestamp, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
					if(email != supporterVerified.bmc_email) {
						throw new InvalidOperationException("invalid verified email");
					}
					if(_timestamp.AddDays(1) > DateTime.UtcNow) {
						lock (lockSupportCheck) {
							IsSupporterVerified = true;
							lastSupporterCheck = _timestamp.AddDays(1);
							lastSupporterEmailChange = null;
						}
						BmcStateChanged?.Invoke(BmcState);
						checkSupporterTask = null;
						return;
					}
					if (_timestamp.AddDays(3) < DateTime.UtcNow) {
						throw new InvalidOperationException("verified expired");
					}
					_isSupporterVerified = true;
				}
			} catch (Exception ex) {
				logger.LogInformation($"checkSupporter: e = {ex}");
				lock (lockSupportCheck) {
					api.SaveConfig<string>("ext_state", "");
				}
			}
			try {
				using (var client = new HttpClient()) {
					client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
					using (Task<Stream> streamTask = client.GetStreamAsync("https://developer.example/downloads/macroon/supporters/bmc.json")) {
						using (Stream stream = await streamTask) {
							if (stream != null) {
								using (MemoryStream memoryStream = new MemoryStream()) {
									stream.CopyTo(memoryStream);
									string bmcJson = Encoding.UTF8.GetString(memoryStream.ToArray());
									TYFYS tyfys = System.Text.Json.JsonSerializer.Deserialize<TYFYS>(bmcJson);
									if (tyfys != null && tyfys.timestamp != null && tyfys.tyfys != null) {
										using (var sha256 = System.Security.Cryptography.SHA256.Create()) {
											string tmp = $"macro.{email}.on.{tyfys.timestamp}";
											byte[] dataIn = Encoding.UTF8.GetBytes(tmp);
											byte[] dataOut = sha256.ComputeHash(dataIn);
											// The hash is uppercase hex with no separators, as
											// BitConverter produces it.
											string hash = BitConverter.ToString(dataOut).Replace("-", "");
											bool contains = tyfys.tyfys.Contains(hash);
											if (contains) {
												SupporterVerified supporterVerified = new SupporterVerified { timestamp = DateTime.UtcNow.ToString("o"), bmc_email = email };
												string _json = System.Text.Json.JsonSerializer.Serialize(supporterVerified);
												try {
													string encrypt = Aes256CbcEncrypter.Encrypt(_json, _key);
													lock (lockSupportCheck) {
														api.SaveConfig<string>("ext_state", encrypt);
														_isSupporterVerified = true;
													}
												} catch (Exception) {
													// If the state cannot be saved, the hit counts as a
													// miss and the cache is cleared.
													contains = false;
												}
											}
											if (!contains) {
												lock (lockSupportCheck) {
													api.SaveConfig<string>("ext_state", "");
												}
											}
										}
									}
								}
							}
						}
					}
				}
			} catch (Exception ex) {
				// Download or parse errors leave whatever result the cached state produced.
				logger.LogInformation($"checkSupporter: e = {ex}");
			}

			// The final result overwrites IsSupporterVerified, and listeners then get the new
			// BmcState.
			lock (lockSupportCheck) {
				IsSupporterVerified = _isSupporterVerified;
				if(_isSupporterVerified) {
					lastSupporterEmailChange = null;
				}
			}
			BmcStateChanged?.Invoke(BmcState);

			// Cleared last so that checkSupporter can start another check.
			checkSupporterTask = null;
		}
	}
}
