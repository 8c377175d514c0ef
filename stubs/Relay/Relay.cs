// Stand-in for BuyaDesk's relay server (RelayApi.Production), which cannot be had here. It keeps
// everything in memory and listens on 127.0.0.1 only; the client reaches it with
// --local http://127.0.0.1:PORT. What it answers is read from the client's calls (shared/RELAY.md).
// Its mailer is a stand-in too: each code is printed and kept for GET /stand-in/mail?to=ADDRESS.
// Plans are billing: every account starts with none, and only a test's own
// POST /stand-in/plan?user=ADDRESS&plan=pro1|pro2|pro3 sets one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Garlavex.Relay
{
    public sealed class RelayServer : IDisposable
    {
        sealed class Account
        {
            public long Id; public string Username, DisplayName, Password, Plan, Owner; public bool Accepted;
            public readonly Dictionary<string, Saved> Contacts = new Dictionary<string, Saved>();
            public readonly Dictionary<string, string> AuthorizedNames = new Dictionary<string, string>();
            public readonly HashSet<string> HiddenAuthorized = new HashSet<string>();
        }
        sealed class Saved { public string Alias; public long LastSeen; }
        sealed class Device
        {
            public string Id, Password, Token, MaintenanceKey; public long[] Approvals = new long[0];
            public Account Account; public DateTime Seen;
            public readonly Dictionary<string, Endpoint> Slots = new Dictionary<string, Endpoint>();
        }
        sealed class Endpoint { public Device Device; public string Slot; public Call Call; public string Notice; public bool Maintenance; }
        sealed class Call
        {
            public string Id, State, Nonce, Proof, HostSignal, ViewerSignal; public Endpoint Host, Viewer;
            public bool Maintenance, HostActive, ViewerActive, InputRejected; public int InputIssue;
            public long Sequence; public int Width, Height;
            public readonly Dictionary<long, KeyValuePair<long, object>> Tiles = new Dictionary<long, KeyValuePair<long, object>>();
            public readonly List<object> Inputs = new List<object>();
            public Transfer File;
        }
        sealed class Transfer { public string Id, Name, State, Chunk; public long Size, Received, ChunkOffset; public Endpoint Sender; }
        sealed class Challenge { public string Username, DisplayName, Password, Code; public bool SigningUp; }

        static readonly Dictionary<string, int> Capacity = new Dictionary<string, int> { { "pro1", 1 }, { "pro2", 3 }, { "pro3", 10 } };
        static readonly Dictionary<string, int> SlotLimit = new Dictionary<string, int> { { "pro2", 1 }, { "pro3", 3 } };
        readonly object gate = new object();
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Dictionary<string, Device> byToken = new Dictionary<string, Device>(), byId = new Dictionary<string, Device>();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
        readonly Dictionary<string, Account> trusts = new Dictionary<string, Account>();
        readonly Dictionary<string, string> nonces = new Dictionary<string, string>();
        readonly Dictionary<string, string> mail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly string stun;
        readonly long maxBody;
        long nextAccount = 1000;

        public int Port { get; private set; }

        /// <summary>
        /// Port 0 takes a free one. DirectSTUN is offered only when stun is given; a request body
        /// over maxBody bytes gets HTTP 413.
        /// </summary>
        public RelayServer(int port, string stun = null, long maxBody = 3000000)
        {
            if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
            Port = port; this.stun = stun; this.maxBody = maxBody;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "relay" }.Start();
        }

        public void Dispose() { listener.Close(); }

        static void Main(string[] args)
        {
            int port = 8741; string stunUrl = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--stun") stunUrl = args[i + 1];
            using (var server = new RelayServer(port, stunUrl))
            {
                Console.WriteLine("Relay stand-in on http://127.0.0.1:" + server.Port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath, text;
                if (context.Request.ContentLength64 > maxBody) { response.StatusCode = 413; response.Close(); return; }
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                if (path == "/stand-in/mail") { lock (gate) mail.TryGetValue(context.Request.QueryString["to"] ?? "", out text); }
                else if (path == "/stand-in/plan") text = SetPlan(context.Request.QueryString["user"], context.Request.QueryString["plan"]);
                else if (path == "/v1/oturum" && context.Request.HttpMethod == "POST")
                {
                    Dictionary<string, object> reply;
                    try { var request = (Dictionary<string, object>)json.DeserializeObject(text); lock (gate) reply = Handle(request); }
                    catch (RelayError error) { reply = new Dictionary<string, object> { { "Error", error.Message } }; }
                    text = json.Serialize(reply); response.ContentType = "application/json";
                }
                else { response.StatusCode = 404; text = ""; }
                byte[] body = Encoding.UTF8.GetBytes(text ?? "");
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception error) { Console.Error.WriteLine("relay: " + error.Message); try { response.StatusCode = 500; response.Close(); } catch (Exception) { } }
        }

        sealed class RelayError : Exception { public RelayError(string message) : base(message) { } }

        string SetPlan(string user, string plan)
        {
            lock (gate)
            {
                Account account;
                if (user == null || !accounts.TryGetValue(user, out account)) return "no such account";
                account.Plan = Capacity.ContainsKey(plan ?? "") ? plan : null;
                return "ok";
            }
        }

        static string Text(Dictionary<string, object> request, string key) { object value; return request.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null; }
        static long Number(Dictionary<string, object> request, string key) { string value = Text(request, key); long number; return long.TryParse(value, out number) ? number : 0; }
        static bool Flag(Dictionary<string, object> request, string key) { object value; return request.TryGetValue(key, out value) && value is bool && (bool)value; }
        static Dictionary<string, object> Part(Dictionary<string, object> request, string key) { object value; return request.TryGetValue(key, out value) ? value as Dictionary<string, object> : null; }
        static object[] List(Dictionary<string, object> request, string key) { object value; return request.TryGetValue(key, out value) && value is object[] ? (object[])value : new object[0]; }

        static string Random(string alphabet, int length)
        {
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
        }
        const string Pairing = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        static string Normalize(string id) { return (id ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant(); }
        static bool Online(Device device) { return device != null && DateTime.UtcNow - device.Seen < TimeSpan.FromSeconds(15); }
        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        Dictionary<string, object> Handle(Dictionary<string, object> request)
        {
            string action = Text(request, "action") ?? "tick";
            if (action == "register") return Register(request);
            Device device;
            if (!byToken.TryGetValue(Text(request, "token") ?? "", out device)) return new Dictionary<string, object> { { "State", "unregistered" } };
            device.Seen = DateTime.UtcNow;
            string slot = Text(request, "slot");
            Endpoint self;
            if (!device.Slots.TryGetValue(slot ?? "", out self)) return new Dictionary<string, object> { { "State", "unregistered" } };
            switch (action)
            {
                case "logout":
                    foreach (var endpoint in device.Slots.Values.ToList()) EndCall(endpoint.Call, null);
                    byToken.Remove(device.Token); byId.Remove(device.Id);
                    return new Dictionary<string, object> { { "State", "unregistered" } };
                case "closeSlot":
                    if (slot != null) { EndCall(self.Call, null); device.Slots.Remove(slot); }
                    return new Dictionary<string, object> { { "State", "unregistered" } };
                case "openSlot": return OpenSlot(device);
            }
            Exchange(self, request);
            var reply = Act(self, action, request) ?? new Dictionary<string, object>();
            return State(self, request, reply);
        }

        Dictionary<string, object> Register(Dictionary<string, object> request)
        {
            var device = new Device { Token = Random(Pairing, 32), Password = Random(Pairing, 8), Seen = DateTime.UtcNow };
            do device.Id = Random(Pairing, 8); while (byId.ContainsKey(device.Id));
            device.Slots[""] = new Endpoint { Device = device };
            Publish(device, request);
            byToken[device.Token] = device; byId[device.Id] = device;
            return State(device.Slots[""], request, new Dictionary<string, object>());
        }

        void Publish(Device device, Dictionary<string, object> request)
        {
            device.MaintenanceKey = Text(request, "maintenanceKey");
            device.Approvals = List(request, "maintenanceApprovals").Select(value => Convert.ToInt64(value)).ToArray();
            foreach (var account in accounts.Values.Where(account => device.Approvals.Contains(account.Id))) account.HiddenAuthorized.Remove(device.Id);
        }

        Dictionary<string, object> OpenSlot(Device device)
        {
            Account account = device.Account; int limit;
            string plan = account == null ? null : Plan(account);
            if (plan == null || !SlotLimit.TryGetValue(plan, out limit)) throw new RelayError("Ek bağlantı penceresi bu pakette yok.");
            if (device.Slots.Count - 1 >= limit) throw new RelayError("Ek bağlantı penceresi sınırına ulaşıldı.");
            string slot = Random(Pairing, 12);
            var endpoint = new Endpoint { Device = device, Slot = slot };
            device.Slots[slot] = endpoint;
            var reply = State(endpoint, new Dictionary<string, object>(), new Dictionary<string, object>());
            reply["Slot"] = slot;
            return reply;
        }

        /// <summary>
        /// An accepted team member works under the team owner's plan.
        /// </summary>
        string Plan(Account account) { return account.Owner != null && account.Accepted ? accounts[account.Owner].Plan : account.Plan; }

        /// <summary>
        /// What every request of a call carries: the host's screen, signals and input result, the
        /// viewer's inputs and both sides' file positions.
        /// </summary>
        void Exchange(Endpoint self, Dictionary<string, object> request)
        {
            Call call = self.Call;
            if (call == null) return;
            bool host = call.Host == self;
            if (host)
            {
                object[] tiles = List(request, "tiles");
                if (tiles.Length > 0)
                {
                    int width = (int)Number(request, "width"), height = (int)Number(request, "height");
                    if (width != call.Width || height != call.Height) { call.Tiles.Clear(); call.Width = width; call.Height = height; }
                    call.Sequence++;
                    foreach (Dictionary<string, object> tile in tiles.OfType<Dictionary<string, object>>())
                        call.Tiles[Number(tile, "Y") * 100000 + Number(tile, "X")] = new KeyValuePair<long, object>(call.Sequence, tile);
                }
                call.InputRejected = Flag(request, "syncInputs"); call.InputIssue = (int)Number(request, "syncInputIndex");
                call.HostSignal = Text(request, "peerLocalSignal") ?? call.HostSignal; call.HostActive = Flag(request, "peerActive");
            }
            else
            {
                if (call.State == "control") call.Inputs.AddRange(List(request, "inputs").Take(256 - call.Inputs.Count));
                call.ViewerSignal = Text(request, "peerLocalSignal") ?? call.ViewerSignal; call.ViewerActive = Flag(request, "peerActive");
            }
            var file = Part(request, "file"); Transfer transfer = call.File;
            if (file == null || transfer == null || Text(file, "ID") != transfer.Id || transfer.State != "transfer") return;
            if (transfer.Sender == self)
            {
                long offset = Number(file, "Offset");
                if (offset == transfer.Received) { transfer.ChunkOffset = offset; transfer.Chunk = Text(file, "Data"); }
            }
            else
            {
                transfer.Received = Math.Max(transfer.Received, Number(file, "Offset"));
                if (transfer.Received >= transfer.Size) { transfer.State = "complete"; transfer.Chunk = null; }
            }
        }

        Dictionary<string, object> Act(Endpoint self, string action, Dictionary<string, object> request)
        {
            Call call = self.Call; Account account = self.Device.Account;
            bool host = call != null && call.Host == self;
            switch (action)
            {
                case "tick": return null;
                case "contacts": case "list": return Lists(account);
                case "invite": Invite(self, Text(request, "id"), Text(request, "password"), null); return null;
                case "acceptView": case "acceptFull":
                    if (host && call.State == "request") call.State = action == "acceptView" ? "view" : "control";
                    return null;
                case "grant": if (host && call.State == "view") call.State = "control"; return null;
                case "revoke": if (host && call.State == "control") { call.State = "view"; call.Inputs.Clear(); } return null;
                case "close": if (call != null && Text(request, "callId") == call.Id) EndCall(call, null); return null;
                case "offerFile": case "acceptFile": case "cancelFile": File(self, action, Part(request, "file")); return null;
                case "emailSignupStart": case "emailLoginStart": return StartEmail(action == "emailSignupStart", request);
                case "emailConfirm": return Confirm(self.Device, request);
                case "rememberedLogin":
                    Account trusted;
                    if (!trusts.TryGetValue(Text(request, "desktopTrust") ?? "", out trusted)) return new Dictionary<string, object> { { "TrustExpired", true } };
                    self.Device.Account = trusted; return null;
                case "signout": self.Device.Account = null; return null;
                case "maintenancePublish": Publish(self.Device, request); return null;
                case "maintenanceChallenge": return MaintenanceChallenge(self, Normalize(Text(request, "callId")));
                case "maintenanceInvite": Invite(self, Text(request, "id"), null, request); return null;
                case "maintenanceVerify":
                    if (host && call.State == "maintenanceCheck" && call.Nonce == Text(request, "nonce"))
                    {
                        if (Flag(request, "success")) call.State = "request";
                        else EndCall(call, "Bakım parolası doğrulanamadı. Bağlantı açılmadı.");
                    }
                    return null;
            }
            if (account == null) throw new RelayError("Bu işlem için hesaba giriş yapın.");
            Account owner = account.Owner != null && account.Accepted ? accounts[account.Owner] : account;
            string id = Normalize(Text(request, "id")); string alias = Text(request, "alias"); Saved saved;
            switch (action)
            {
                case "record": case "saveContact":
                    if (!owner.Contacts.TryGetValue(id, out saved)) owner.Contacts[id] = saved = new Saved();
                    saved.LastSeen = Now(); break;
                case "renameContact": if (owner.Contacts.TryGetValue(id, out saved)) saved.Alias = alias; break;
                case "renameAuthorized": owner.AuthorizedNames[id] = alias; break;
                case "deleteContact": owner.Contacts.Remove(id); break;
                case "deleteAuthorized": owner.HiddenAuthorized.Add(id); break;
                case "teamCreate": case "teamAddExisting": case "teamRemove": Team(account, action, request); break;
                case "teamAccept": if (account.Owner != null) account.Accepted = true; break;
                case "teamLeave": account.Owner = null; account.Accepted = false; break;
                default: throw new RelayError("Bilinmeyen istek: " + action);
            }
            return Lists(account);
        }

        void Invite(Endpoint self, string id, string password, Dictionary<string, object> maintenance)
        {
            Device target;
            if (self.Call != null) throw new RelayError("Önce mevcut bağlantıyı kapatın.");
            if (!byId.TryGetValue(Normalize(id), out target) || target == self.Device || (maintenance == null && target.Password != Normalize(password)))
                throw new RelayError("Karşı ID veya parola hatalı.");
            Endpoint host = target.Slots[""];
            if (host.Call != null) throw new RelayError("Karşı taraf başka bir bağlantıda.");
            var call = new Call { Id = Random(Pairing, 16), State = "request", Host = host, Viewer = self };
            if (maintenance != null)
            {
                string nonce = Text(maintenance, "maintenanceNonce"), issued;
                if (self.Device.Account == null || !nonces.TryGetValue(self.Device.Account.Id + "/" + target.Id, out issued) || issued != nonce)
                    throw new RelayError("Bakım isteğinin doğrulaması geçersiz.");
                nonces.Remove(self.Device.Account.Id + "/" + target.Id);
                call.State = "maintenanceCheck"; call.Maintenance = true; call.Nonce = nonce; call.Proof = Text(maintenance, "maintenancePayload");
            }
            host.Call = self.Call = call; host.Notice = self.Notice = null;
        }

        void EndCall(Call call, string notice)
        {
            if (call == null) return;
            call.Host.Call = call.Viewer.Call = null;
            call.Viewer.Notice = notice; call.Viewer.Maintenance = call.Maintenance;
        }

        void File(Endpoint self, string action, Dictionary<string, object> file)
        {
            Call call = self.Call; Transfer transfer = call == null ? null : call.File;
            if (call == null || file == null || call.State == "request" || call.State == "maintenanceCheck") return;
            if (action == "offerFile")
            {
                if (transfer != null && (transfer.State == "offered" || transfer.State == "transfer")) throw new RelayError("Bir dosya aktarımı sürüyor.");
                call.File = new Transfer { Id = Random(Pairing, 16), Name = Text(file, "Name"), Size = Number(file, "Size"), State = "offered", Sender = self };
            }
            else if (transfer != null && Text(file, "ID") == transfer.Id)
            {
                if (action == "acceptFile" && transfer.State == "offered" && transfer.Sender != self) transfer.State = "transfer";
                if (action == "cancelFile" && (transfer.State == "offered" || transfer.State == "transfer")) { transfer.State = "cancelled"; transfer.Chunk = null; }
            }
        }

        Dictionary<string, object> StartEmail(bool signingUp, Dictionary<string, object> request)
        {
            string username = (Text(request, "username") ?? "").Trim(), password = Text(request, "password") ?? "";
            Account account;
            if (signingUp)
            {
                if (username.IndexOf('@') <= 0) throw new RelayError("E-posta adresini kontrol edin.");
                if (accounts.ContainsKey(username)) throw new RelayError("Bu e-posta ile bir hesap zaten var.");
            }
            else if (!accounts.TryGetValue(username, out account) || account.Password != password) throw new RelayError("E-posta veya parola hatalı.");
            else username = account.Username;
            string code = Random("0123456789", 6), id = Random(Pairing, 24);
            challenges[id] = new Challenge { Username = username, DisplayName = Text(request, "displayName"), Password = password, Code = code, SigningUp = signingUp };
            mail[username] = code;
            Console.WriteLine("mail to " + username + ": BuyaDesk kodu " + code);
            return new Dictionary<string, object> { { "EmailChallenge", id }, { "EmailAddress", username } };
        }

        Dictionary<string, object> Confirm(Device device, Dictionary<string, object> request)
        {
            Challenge challenge; string id = Text(request, "emailChallenge") ?? "";
            if (!challenges.TryGetValue(id, out challenge)) throw new RelayError("Doğrulama kodunun süresi doldu. Tekrar deneyin.");
            if (challenge.Code != (Text(request, "emailCode") ?? "").Trim()) return new Dictionary<string, object> { { "EmailChallenge", id } };
            challenges.Remove(id);
            Account account;
            if (!accounts.TryGetValue(challenge.Username, out account))
                accounts[challenge.Username] = account = new Account { Id = ++nextAccount, Username = challenge.Username, DisplayName = challenge.DisplayName, Password = challenge.Password };
            device.Account = account;
            var reply = new Dictionary<string, object>();
            if (Flag(request, "rememberDevice"))
            {
                string trust = Random(Pairing, 32); trusts[trust] = account;
                reply["DesktopTrust"] = trust; reply["TrustExpires"] = Now() + 30 * 24 * 3600;
            }
            return reply;
        }

        Dictionary<string, object> MaintenanceChallenge(Endpoint self, string target)
        {
            Device device; Account account = self.Device.Account;
            if (account == null || !byId.TryGetValue(target, out device) || string.IsNullOrEmpty(device.MaintenanceKey) || !device.Approvals.Contains(account.Id))
                throw new RelayError("Bu cihaz için bakım izniniz yok veya cihaz çevrimdışı.");
            string nonce = Random(Pairing, 32);
            nonces[account.Id + "/" + device.Id] = nonce;
            return new Dictionary<string, object> { { "MaintenanceKey", device.MaintenanceKey }, { "MaintenanceNonce", nonce } };
        }

        void Team(Account account, string action, Dictionary<string, object> request)
        {
            string username = (Text(request, "username") ?? "").Trim(); Account member; int capacity;
            if (account.Owner != null) throw new RelayError("Ekip üyeleri alt kullanıcı ekleyemez.");
            var members = accounts.Values.Where(other => other.Owner == account.Username).ToList();
            if (action == "teamRemove")
            {
                member = members.FirstOrDefault(other => string.Equals(other.Username, username, StringComparison.OrdinalIgnoreCase));
                if (member != null) { member.Owner = null; member.Accepted = false; }
                return;
            }
            if (!Capacity.TryGetValue(account.Plan ?? "", out capacity) || members.Count >= capacity) throw new RelayError("Ekip kapasitesi dolu.");
            if (action == "teamCreate")
            {
                if (username.IndexOf('@') <= 0 || accounts.ContainsKey(username)) throw new RelayError("Bu e-posta kullanılamıyor.");
                accounts[username] = new Account { Id = ++nextAccount, Username = username, DisplayName = Text(request, "displayName"), Password = Text(request, "newPassword"), Owner = account.Username, Accepted = true };
            }
            else if (!accounts.TryGetValue(username, out member) || member == account || member.Owner != null || accounts.Values.Any(other => other.Owner == member.Username))
                throw new RelayError("Bu hesap ekibe eklenemiyor.");
            else member.Owner = account.Username;
        }

        Dictionary<string, object> Lists(Account account)
        {
            if (account == null) return null;
            Account owner = account.Owner != null && account.Accepted ? accounts[account.Owner] : account;
            var contacts = owner.Contacts.Select(entry => Contact(entry.Key, entry.Value.Alias, entry.Value.LastSeen, false)).ToArray();
            var authorized = byId.Values.Where(device => device.Approvals.Contains(owner.Id) && !string.IsNullOrEmpty(device.MaintenanceKey) && !owner.HiddenAuthorized.Contains(device.Id))
                .Select(device => { string name; owner.AuthorizedNames.TryGetValue(device.Id, out name); return Contact(device.Id, name, 0, true); }).ToArray();
            var team = new Dictionary<string, object>();
            if (account.Owner != null) { team["Owner"] = account.Owner; team["Accepted"] = account.Accepted; team["Plan"] = Plan(account); }
            else
            {
                int capacity; Capacity.TryGetValue(account.Plan ?? "", out capacity); team["Capacity"] = capacity;
                team["Members"] = accounts.Values.Where(other => other.Owner == account.Username).Select(other => new Dictionary<string, object> { { "Username", other.Username }, { "Accepted", other.Accepted } }).ToArray();
            }
            return new Dictionary<string, object> { { "Contacts", contacts }, { "Authorized", authorized }, { "Team", team } };
        }

        Dictionary<string, object> Contact(string id, string name, long lastSeen, bool maintenance)
        {
            Device device; byId.TryGetValue(id, out device);
            return new Dictionary<string, object> { { "ID", id }, { "Name", name }, { "LastSeen", lastSeen }, { "Online", Online(device) }, { "Maintenance", maintenance } };
        }

        /// <summary>
        /// The endpoint's state as Reply's keys, added to what the action answered.
        /// </summary>
        Dictionary<string, object> State(Endpoint self, Dictionary<string, object> request, Dictionary<string, object> reply)
        {
            Device device = self.Device; Call call = self.Call; Account account = device.Account;
            reply["ID"] = device.Id; reply["Password"] = device.Password; reply["Token"] = device.Token; reply["Version"] = 3;
            reply["MaintenanceSupported"] = true;
            if (account != null) { reply["Username"] = account.Username; reply["DisplayName"] = account.DisplayName; reply["Plan"] = account.Plan; }
            if (self.Notice != null) { reply["Notice"] = self.Notice; reply["Maintenance"] = self.Maintenance; self.Notice = null; self.Maintenance = false; }
            if (call == null) { reply["State"] = "ready"; return reply; }
            bool host = call.Host == self; Endpoint other = host ? call.Viewer : call.Host;
            reply["CallID"] = call.Id; reply["IsHost"] = host; reply["Peer"] = other.Device.Id; reply["Sequence"] = call.Sequence;
            reply["State"] = host || call.State != "maintenanceCheck" ? call.State : "request";
            reply["Maintenance"] = call.Maintenance;
            if (host)
            {
                Account viewer = call.Viewer.Device.Account;
                if (viewer != null) { reply["PeerAccountID"] = viewer.Id; reply["PeerUser"] = viewer.Username; }
                if (call.State == "maintenanceCheck") { reply["MaintenanceProof"] = call.Proof; reply["MaintenanceNonce"] = call.Nonce; }
                if (call.Inputs.Count > 0) { reply["Inputs"] = call.Inputs.ToArray(); call.Inputs.Clear(); }
            }
            else
            {
                long since = Number(request, "since");
                if (since > call.Sequence) since = 0;
                var tiles = call.Tiles.Values.Where(tile => tile.Key > since).Select(tile => tile.Value).ToArray();
                if (tiles.Length > 0) { reply["Tiles"] = tiles; reply["Width"] = call.Width; reply["Height"] = call.Height; }
                reply["ControlInputRejected"] = call.InputRejected; reply["ControlInputIssue"] = call.InputIssue;
            }
            if (stun != null && (call.State == "view" || call.State == "control"))
            {
                reply["DirectSTUN"] = stun; reply["DirectSignal"] = host ? call.ViewerSignal : call.HostSignal;
                reply["DirectActive"] = call.HostActive && call.ViewerActive;
            }
            Transfer transfer = call.File;
            if (transfer != null)
            {
                bool outgoing = transfer.Sender == self;
                var file = new Dictionary<string, object> { { "ID", transfer.Id }, { "Name", transfer.Name }, { "Size", transfer.Size }, { "State", transfer.State }, { "Outgoing", outgoing } };
                file["Offset"] = outgoing ? transfer.Received : transfer.ChunkOffset;
                if (!outgoing && transfer.Chunk != null && transfer.ChunkOffset == transfer.Received) file["Data"] = transfer.Chunk;
                reply["File"] = file;
            }
            return reply;
        }
    }
}
