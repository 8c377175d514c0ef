/*
 * Hosts a hidden WebView2 page that runs a WebRTC connection and bridges it to .NET through JSON
 * web messages. Initialize builds the shared environment and a controller, locks navigation to the
 * embedded page and loads it. The page answers with "boot", which triggers an "init" carrying the
 * role and STUN setting and then any stored remote signal. Send allows one packet in flight: it
 * clears Writable until the page reports "writable", and incoming "data" messages fill a bounded
 * queue that Receive drains. Failures flip Alive and Ready off instead of throwing, and Startup
 * holds the reason when Fail records one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Garlavex
{
    internal sealed class BrowserPeer : IDisposable
    {
        /// <summary>
        /// Character limit for a serialized packet, checked on outgoing payloads in Send and on
        /// incoming data values in ReceiveMessage.
        /// </summary>
        private const int MaxPacket = 262144;
        /// <summary>
        /// ReceiveMessage drops any message whose source differs from this value, and the
        /// navigation filter admits it.
        /// </summary>
        private const string Document = "about:blank";

        /// <summary>
        /// Shared by every peer in the process and created only once, so the first peer's folder
        /// and profile are used by all later ones. A failed creation is tried again by the next
        /// peer; the loader folder is set only the first time, since it stays set.
        /// </summary>
        private static Task<CoreWebView2Environment> environment;
        private readonly bool offerer;
        private readonly string stun;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 512 * 1024, RecursionLimit = 20 };
        private readonly Queue<DirectPacket> incoming = new Queue<DirectPacket>();
        private readonly ImagePressure imagePressure = new ImagePressure();
        private CoreWebView2Controller controller;
        private CoreWebView2 view;
        /// <summary>
        /// Stopwatch timestamp of the last timed tile send, or 0 when the packet in flight is not
        /// timed.
        /// </summary>
        private long screenSentAt;
        /// <summary>
        /// Set by the first "boot" message; until then AcceptSignal only stores the remote signal.
        /// </summary>
        private bool booted;
        /// <summary>
        /// Holds the first non-empty remote signal; any later value is ignored.
        /// </summary>
        private string remoteSignal;
        internal int ScreenPressure => imagePressure.Level;

        internal bool Alive { get; private set; }
        internal bool Ready { get; private set; }
        internal bool Writable { get; private set; }
        internal event Action WritableAvailable;
        internal event Action DataAvailable;
        internal string LocalSignal { get; private set; }
        internal string Startup { get; private set; }
        internal string Gathering { get; private set; }
        internal string IceState { get; private set; }
        internal string IceError { get; private set; }
        /// <summary>
        /// Alive is set before Initialize so its awaited steps see a live peer. Initialize is async
        /// void, so the constructor returns before WebView2 is ready and reports progress or
        /// failure only through Startup and Alive.
        /// </summary>
        internal BrowserPeer(IntPtr parent, bool offerer, string stun) { this.offerer = offerer; this.stun = stun; Alive = true; Startup = "WebView2 başlatılıyor"; Gathering = IceState = "new"; Initialize(parent); }

        private async void Initialize(IntPtr parent)
        {
            try
            {
                // The shared task is created again when it is missing or has faulted, so one
                // failed start does not block every later peer.
                if (environment == null || environment.IsFaulted)
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvaTra", "WebView");
                    if (environment == null) CoreWebView2Environment.SetLoaderDllFolderPath(DirectRuntime.PrepareLoader(folder));
                    environment = CoreWebView2Environment.CreateAsync(null, Path.Combine(folder, "Profile"), null);
                }
                CoreWebView2Environment loaded = await environment;
                // Dispose may run during either await; the controller created after it is closed
                // so it does not stay attached to the parent window.
                if (!Alive) return;
                CoreWebView2Controller created = await loaded.CreateCoreWebView2ControllerAsync(parent);
                if (!Alive) { created.Close(); return; }
                controller = created;
                controller.IsVisible = false;
                view = controller.CoreWebView2;
                Startup = "WebView2 sayfası yükleniyor";
                view.Settings.AreDevToolsEnabled = false;
                view.Settings.AreHostObjectsAllowed = false;
                view.Settings.AreDefaultScriptDialogsEnabled = false;
                bool firstNavigation = true;
                view.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    // Only the first navigation may proceed, and only to about:blank or a
                    // data:text/html document, which covers the NavigateToString load; every later
                    // navigation is cancelled.
                    e.Cancel = !firstNavigation || (e.Uri != Document && !e.Uri.StartsWith("data:text/html", StringComparison.Ordinal));
                    firstNavigation = false;
                };
                // Popups are swallowed and every permission request is denied.
                view.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                view.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                view.ProcessFailed += delegate { Fail("WebView2 işlemi kapandı"); };
                view.WebMessageReceived += ReceiveMessage;
                using (Stream page = typeof(BrowserPeer).Assembly.GetManifestResourceStream("Garlavex.PeerPage"))
                using (StreamReader reader = new StreamReader(page, Encoding.UTF8))
                    view.NavigateToString(reader.ReadToEnd());
            }
            catch (IOException) { Fail("WebView2 dosyası okunamadı"); }
            catch (UnauthorizedAccessException) { Fail("WebView2 dosyasına erişilemedi"); }
            catch (InvalidOperationException) { Fail("WebView2 başlatılamadı"); }
            catch (BadImageFormatException) { Fail("WebView2 mimarisi uyumsuz"); }
            catch (DllNotFoundException) { Fail("WebView2 yükleyicisi bulunamadı"); }
            catch (COMException ex) { Fail("WebView2 hata kodu " + ex.ErrorCode.ToString("X8")); }
            catch (WebView2RuntimeNotFoundException) { Fail("WebView2 Runtime bulunamadı"); }
        }

        /// <summary>
        /// Records the reason in Startup and clears all three flags, so Send, AcceptSignal and
        /// ReceiveMessage all stop acting.
        /// </summary>
        private void Fail(string reason) { Startup = reason; Writable = Ready = Alive = false; }

        /// <summary>
        /// If the page has already booted the signal is posted now; otherwise the "boot" handler
        /// posts it after "init".
        /// </summary>
        internal void AcceptSignal(string value) { if (remoteSignal != null || string.IsNullOrEmpty(value) || !Alive) return; remoteSignal = value; if (booted) Post(new { kind = "signal", value = remoteSignal }); }

        /// <summary>
        /// Returns false without sending when the peer is not live or writable or the payload
        /// exceeds MaxPacket. On success Writable stays false until the page reports "writable".
        /// </summary>
        internal bool Send(DirectPacket packet)
        {
            if (!Alive || !Writable) return false;
            string payload = json.Serialize(packet);
            if (payload.Length > MaxPacket) return false;
            Writable = false;
            // Only tile packets of at least 64000 characters are timed; the reply to every other
            // packet sees 0.
            screenSentAt = packet.Tiles != null && payload.Length >= 64000 ? Stopwatch.GetTimestamp() : 0;
            return Post(new { kind = "send", value = payload });
        }

        /// <summary>
        /// Dequeues in arrival order and returns false with a null packet when the queue is empty.
        /// </summary>
        internal bool Receive(out DirectPacket packet) { packet = incoming.Count == 0 ? null : incoming.Dequeue(); return packet != null; }
        /// <summary>
        /// Any failure to post marks the peer dead and returns false instead of throwing.
        /// </summary>
        private bool Post(object data) { try { view.PostWebMessageAsJson(json.Serialize(data)); return true; } catch (InvalidOperationException) { Ready = Alive = false; } catch (COMException) { Ready = Alive = false; } return false; }

        private void ReceiveMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages arriving after a failure or from another source are ignored.
            if (!Alive || e.Source != Document) return;
            try
            {
                string payload = e.WebMessageAsJson;
                // An oversized message ends the peer without recording a reason.
                if (payload.Length > 512 * 1024) { Ready = Alive = false; return; }
                BrowserMessage message = json.Deserialize<BrowserMessage>(payload);
                // Kinds not listed below are ignored.
                switch (message.kind)
                {
                    case "boot":
                        if (booted) return;
                        booted = true;
                        Startup = "WebView2 hazır";
                        // The pending remote signal is sent only if "init" was posted, so the page
                        // always receives its role first.
                        if (Post(new { kind = "init", offerer, stun }) && remoteSignal != null) Post(new { kind = "signal", value = remoteSignal });
                        break;
                    case "open": Writable = Ready = true; break;
                    case "writable":
                        // Feeds the time since the timed send to ImagePressure and then clears the
                        // mark.
                        imagePressure.ObserveSince(screenSentAt);
                        screenSentAt = 0;
                        Writable = true;
                        Action writable = WritableAvailable;
                        // Handlers run inside this message callback, so a handler may call Send at
                        // once.
                        if (writable != null) writable();
                        break;
                    case "signal":
                        // Null or oversized local signals are dropped and leave the previous
                        // LocalSignal unchanged.
                        if (message.value == null || message.value.Length > 40000) break;
                        LocalSignal = message.value; break;
                    case "data":
                        // With 16 packets already waiting the peer fails, so consumers must drain
                        // Receive on DataAvailable to keep the connection alive.
                        if (message.value == null || message.value.Length > MaxPacket || incoming.Count >= 16) { Fail("Alınan WebRTC verisinin kuyruk veya boyut sınırı aşıldı"); break; }
                        DirectPacket packet = json.Deserialize<DirectPacket>(message.value);
                        if (packet == null) { Ready = Alive = false; break; }
                        incoming.Enqueue(packet);
                        Action dataAvailable = DataAvailable;
                        if (dataAvailable != null) dataAvailable();
                        break;
                    case "gathering": Gathering = message.value; break;
                    case "ice": IceState = message.value; break;
                    case "iceError": IceError = message.value; break;
                    case "fail": Fail(message.value ?? "WebRTC bağlantısı kapandı"); break;
                }
            }
            catch (ArgumentException) { Ready = Alive = false; }
            catch (InvalidOperationException) { Ready = Alive = false; }
            catch (COMException) { Ready = Alive = false; }
        }

        /// <summary>
        /// Queued packets are dropped and the controller is closed, ignoring COM errors. The shared
        /// environment stays for other peers.
        /// </summary>
        public void Dispose() { Ready = Alive = false; incoming.Clear(); if (view != null) view.WebMessageReceived -= ReceiveMessage; if (controller != null) { try { controller.Close(); } catch (COMException) { } } view = null; controller = null; }
        /// <summary>
        /// Property names are lowercase to match the keys in the page's JSON messages.
        /// </summary>
        private sealed class BrowserMessage { public string kind { get; set; } public string value { get; set; } }
    }
}
