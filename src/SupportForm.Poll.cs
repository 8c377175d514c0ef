/*
 * Runs one round of the form's exchange with the server. A round either registers the device to
 * obtain a token, or sends one request and applies the reply. That request is the queued pending
 * command or a plain "tick", and it carries screen tiles, queued input, a file packet and
 * direct-peer signalling. The busy flag stops rounds from overlapping, and a generation number
 * taken at the start is rechecked after every await so a round begun before a reset or close drops
 * its results. The finally block schedules the next round and can re-enter Poll at once.
 * CaptureWhenFinished and Logout are fire-and-forget helpers around it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garlavex {
    sealed partial class SupportForm : Form {
        async Task Poll() {
            // Because && binds tighter than ||, the nextPoll wait applies only when nothing is
            // pending; a pending command skips the timer but still waits for busy, closing and
            // locked to clear.
            if (busy || closing || locked || pending == null && DateTime.UtcNow < nextPoll) return;
            busy = true;
            // Snapshot compared after each await; if another path bumped generation meanwhile,
            // this round stops without touching state.
            int operationGeneration = generation;
            // The command is captured so pending can be replaced during awaits; pending is later
            // cleared only if it is still this same object.
            Command action = pending;
            string callId = InCall ? current.CallID : "";
            try {
                // Without a token the round only registers; nothing else is sent until the next
                // round.
                if (token == null) {
                    Reply welcome = await api.Call(new {
                        action = "register", verifier = deviceKey,
                        protocol = 3,
                        maintenanceKey = MaintenancePublicKey(),
                        maintenanceApprovals = maintenance.Keys.ToArray()
                    });
                    // A reset happened while registering, so the new session is released on the
                    // server instead of adopted.
                    if (operationGeneration != generation || closing) {
                        Logout(welcome.ID, welcome.Token, null);
                        return;
                    }
                    // Registration is accepted only with state "ready", version 3 or higher and a
                    // non-empty token; otherwise the session is released and the throw lands in
                    // the InvalidOperationException handler, which delays the retry by four
                    // seconds because token is still null.
                    if (welcome.State != "ready" || welcome.Version < 3
                            || string.IsNullOrEmpty(welcome.Token)) {
                        Logout(welcome.ID, welcome.Token, null);
                        throw new InvalidOperationException("Sunucu sürümünü güncelleyin.");
                    }
                    token = welcome.Token;
                    Apply(welcome, false);
                    QueueAutomaticSignIn();
                    return;
                }
                // A dead peer is closed before directActive is read, so the rest of the round uses
                // relay mode.
                if (directPeer != null && !directPeer.Alive) CloseDirect();
                bool direct = directActive;
                TileCapture capture = tileCapture;
                // Frames are taken only on ticks, and not while a direct frame is still
                // outstanding.
                FrameBatch batch = action == null && CanCaptureFrame() && directFrame == null
                    ? TakeReadyFrame(capture) : null;
                if (operationGeneration != generation || closing) return;
                // This reads pending live rather than action, so a close queued during the capture
                // also drops the batch.
                if (!captureAllowed || pauseRemoteInput
                        || (pending != null && pending.Action == "close"))
                    batch = null;
                // Relay mode always counts as writable.
                bool writableDirect = !direct || directPeer.Writable;
                InputEvent[] inputs = action == null && CanSendInput() && writableDirect
                    ? events.ToArray() : new InputEvent[0];
                // Events survive only on a tick whose direct peer cannot write yet; otherwise they
                // are cleared, even when a command is sent or input could not be sent and they
                // never reached inputs.
                if (action != null || writableDirect) events.Clear();
                // Relay-only fallback: the held pointer event goes out alone when nothing else is
                // queued.
                if (!direct && action == null && inputs.Length == 0
                        && pendingPointer != null && CanSendInput()) {
                    inputs = new[] { pendingPointer };
                    pendingPointer = null;
                }
                // In direct mode input goes over the peer and the request's inputs field is null;
                // a failed send drops back to relay.
                if (direct && inputs.Length > 0) {
                    if (!directPeer.Send(new DirectPacket { Inputs = inputs })) CloseDirect();
                }
                bool maintenanceInvite = action != null && action.Action == "maintenanceInvite";
                bool maintenancePublish = action != null && action.Action == "maintenancePublish";
                string maintenanceNonce = null, maintenancePayload = null;
                // An invite first fetches a server key and nonce, and the password is sealed with
                // them. The plain password is wiped even if sealing throws, and it is never placed
                // in the request itself.
                if (maintenanceInvite) {
                    Reply challenge = await api.Call(new { action = "maintenanceChallenge",
                        account = current.ID, slot = slot, token = token, callId = action.ID });
                    if (operationGeneration != generation || closing) return;
                    if (string.IsNullOrEmpty(challenge.MaintenanceKey)
                            || string.IsNullOrEmpty(challenge.MaintenanceNonce))
                        throw new InvalidOperationException(
                            "Bakım parolası için sunucu doğrulaması alınamadı.");
                    maintenanceNonce = challenge.MaintenanceNonce;
                    try {
                        maintenancePayload = SealMaintenance(challenge.MaintenanceKey,
                            maintenanceNonce, action.Password);
                    } finally { action.Password = null; }
                }
                // The direct frame goes out before the server call when approval is already
                // current. If not, it may still be sent after Apply below.
                bool directFrameSent = direct && DirectApprovalCurrent
                    && SharingDesktop && CanCaptureFrame();
                if (directFrameSent) SendDirectScreen(batch);
                int tileCount = batch == null ? 0 : batch.Tiles.Length;
                // Over a direct link tiles never enter the request, so every later image check
                // uses this count rather than tileCount.
                int imageTileCount = direct ? 0 : tileCount;
                // Snapshot of the sequence before sending; a reply sequence above it confirms the
                // tiles were stored.
                long screenSequence = current.Sequence;
                // since asks the server for screen data newer than the last frame painted here.
                // syncInputIndex sends the host's control-input result as its integer value.
                var request = new { action = action == null ? "tick"
                    : action.Action, account = current.ID, token = token, slot = slot,
                    callId = action == null ? callId : action.CallID, id = action == null 
                    ? null : action.ID, password = action == null || maintenanceInvite
                    ? null : action.Password, username = action == null ? null : action.Username,
                    displayName = action == null ? null : action.DisplayName,
                    emailChallenge = action == null ? null : action.EmailChallenge,
                    emailCode = action == null ? null : action.EmailCode,
                    desktopTrust = action == null ? null : action.DesktopTrust,
                    rememberDevice = action != null && action.RememberDevice,
                    width = imageTileCount == 0 ? 0 : batch.Width,
                    height = imageTileCount == 0 ? 0 : batch.Height,
                    tiles = imageTileCount == 0 ? null : batch.Tiles,
                    since = sequence, inputs = direct ? null : inputs,
                    peerLocalSignal = directPeer == null ? null : directPeer.LocalSignal,
                    peerActive = directPeer != null && directPeer.Alive && directPeer.Ready,
                    syncInputs = current.IsHost && controlInputResult != InputResult.Accepted,
                    syncInputIndex = current.IsHost ? (int)controlInputResult : 0,
                    file = action == null ? PrepareFilePacket() : action.File,
                    maintenanceNonce = maintenanceNonce,
                    maintenancePayload = maintenancePayload,
                    maintenanceKey = maintenancePublish ? MaintenancePublicKey() : null,
                    maintenanceApprovals = maintenancePublish ? maintenance.Keys.ToArray() : null };
                // Dispatch time is recorded only for batches of at least 64000 data bytes in
                // total; smaller ones pass 0 to ObserveSince.
                long screenDispatched = imageTileCount > 0
                    && batch.Tiles.Sum(tile => tile.Data.Length) >= 64000
                    ? Stopwatch.GetTimestamp() : 0L;
                // Taken before the call, so the 450 ms approval window below counts from dispatch,
                // not from the reply.
                long directApprovalStarted = Stopwatch.GetTimestamp();
                Reply reply;
                try {
                    reply = await api.Call(request);
                } catch (RequestTooLargeException) {
                    if (imageTileCount == 0) throw;
                    if (operationGeneration == generation && !closing && capture == tileCapture) {
                        capture.RetrySmaller(batch);
                        ShowScreenRetry("Ekran paketi küçültülüyor…");
                    }
                    return;
                }
                if (operationGeneration != generation || closing) return;
                // The host checks the maintenance request locally and reports the result. If the
                // server still answers with a check, the round ends without clearing pending, so
                // the command is resent.
                if (reply.State == "maintenanceCheck" && reply.IsHost) {
                    bool verified = await VerifyMaintenanceAsync(reply);
                    if (operationGeneration != generation || closing) return;
                    reply = await api.Call(new { action = "maintenanceVerify",
                        account = current.ID, token = token, callId = reply.CallID,
                        nonce = reply.MaintenanceNonce, success = verified });
                    if (operationGeneration != generation || closing
                            || reply.State == "maintenanceCheck") return;
                }
                if (action == pending) pending = null;
                // A close for this call was queued during the awaits, so this reply is not
                // applied.
                if (pending != null && pending.Action == "close" && reply.CallID == pending.CallID) return;
                // A slot-bound instance exits; otherwise identity is cleared so the next round
                // registers again.
                if (reply.State == "unregistered") {
                    if (slot != null) ExitApplication();
                    else { ClearIdentity("Sunucuya yeniden bağlanıyor…");
                        if (IsAccountAction(action))
                            SetAccountNotice("Sunucu bağlantısı yenilendi. Hesap işlemini tekrar deneyin.", true); }
                    return;
                }
                bool emailStart = action != null
                    && (action.Action == "emailLoginStart" || action.Action == "emailSignupStart");
                // An emailConfirm reply that carries a new challenge means the code was rejected,
                // so the prompt opens again with a mismatch message. The generation is passed
                // along so the prompt can tell if it has gone stale.
                if (emailStart || action != null && action.Action == "emailConfirm"
                        && !string.IsNullOrEmpty(reply.EmailChallenge)) {
                    if (string.IsNullOrEmpty(reply.EmailChallenge)
                            || emailStart && string.IsNullOrEmpty(reply.EmailAddress))
                        throw new InvalidOperationException(
                            "Sunucu e-posta doğrulaması başlatmadı. Sunucu sürümünü kontrol edin.");
                    string address = emailStart
                        ? reply.EmailAddress : action.EmailAddress;
                    BeginInvoke(new Action(() => PromptEmailCode(reply.EmailChallenge, address, action,
                        operationGeneration, emailStart ? null : "E-posta kodu eşleşmedi.")));
                    return;
                }
                // An expired remembered login is forgotten and the user is sent back to a full
                // sign-in.
                if (action != null && action.Action == "rememberedLogin"
                        && reply.TrustExpired) {
                    ForgetRememberedLogin();
                    SetAccountNotice("Hatırlanan girişin süresi doldu. E-posta ve parolanızla tekrar giriş yapın.", false);
                    Render("Hatırlanan girişin süresi doldu. E-posta ve parolanızla tekrar giriş yapın.");
                    return;
                }
                // Sign-in actions must come back with a username and signout must come back
                // without one; any other mix is treated as refused.
                if (IsAccountAction(action) && string.IsNullOrEmpty(reply.Username) != (action.Action == "signout"))
                    throw new InvalidOperationException("Sunucu hesap işlemini onaylamadı. Tekrar deneyin.");
                if (action != null && action.Action == "invite") password.Clear();
                // Delivery is confirmed only for the same call and capture. For example, a
                // snapshot of 10 and a reply sequence of 11 marks the batch delivered, while 10
                // retries it smaller.
                if (imageTileCount > 0 && reply.IsHost && reply.CallID == callId
                        && capture == tileCapture) {
                    if (reply.Sequence > screenSequence) {
                        capture.Delivered(batch);
                        relayImagePressure.ObserveSince(screenDispatched);
                        if (screenRetry) { screenRetry = false; Render(null); }
                    } else {
                        capture.RetrySmaller(batch);
                        ShowScreenRetry("Ekran paketi alınamadı. Yeniden deneniyor…");
                    }
                }
                // Local permissions follow the server: each grant needs the matching reply state,
                // and "grant" adds input only when capture was already allowed.
                if (action != null && reply.IsHost && reply.CallID == action.CallID) {
                    if (action.Action == "acceptView" && reply.State == "view")
                        captureAllowed = true;
                    if (action.Action == "acceptFull" && reply.State == "control")
                        captureAllowed = inputAllowed = true;
                    if (action.Action == "grant" && captureAllowed && reply.State == "control")
                        inputAllowed = true;
                }
                if (current != null && current.Maintenance && !string.IsNullOrEmpty(reply.Notice))
                    SetAccountNotice(reply.Notice, true);
                Apply(reply, action != null);
                // A Stopwatch deadline 450 ms after dispatch; with a frequency of 10,000,000 that
                // is 4,500,000 ticks. It is 0 when the link is not direct.
                directApprovalUntil = directActive
                    ? directApprovalStarted + Stopwatch.Frequency * 450 / 1000 : 0;
                // Covers a direct frame that was held back before the call and is only allowed
                // once Apply has run.
                if (!directFrameSent && direct && directActive && reply.IsHost
                        && reply.CallID == callId && capture == tileCapture && CanCaptureFrame())
                    SendDirectScreen(batch);
                // On a direct link the host's input comes from the peer rather than from the
                // server reply.
                if (directActive && reply.IsHost)
                    reply.Inputs = ReadDirectInputs(reply.Inputs);
                if (action != null && action.Action == "maintenancePublish"
                        && action.MaintenanceAccount != 0) {
                    SetAccountNotice("Bakım izni kaydedildi. Her oturum için onay gerekir.", false);
                    Render("Bakım izni kaydedildi. Her oturum için onay gerekir.");
                }
                if (IsAccountAction(action)) {
                    if (action.Action != "signout") RememberLogin(reply.Username);
                    string message = action.Action == "signout" ? "Hesaptan çıkıldı."
                        : action.SigningUp ? "E-posta doğrulandı. Hesabınız oluşturuldu."
                        : action.Action == "rememberedLogin" ? "Hatırlanan giriş başarılı."
                        : "E-posta doğrulandı. Giriş başarılı.";
                    if (action.Action == "signout") CloseConnectionWindows();
                    if (action.Action == "signout" || action.Action == "emailConfirm")
                        ForgetRememberedLogin();
                    // The key sent with the action, from a remembered login, wins over one issued
                    // by the server, and the expiry is taken from the same source. A missing key
                    // or a failed save downgrades the message.
                    if (action.RememberDevice || action.Action == "rememberedLogin") {
                        string key = action.DesktopTrust ?? reply.DesktopTrust;
                        long expires = action.DesktopTrust == null
                            ? reply.TrustExpires : action.TrustExpires;
                        if (string.IsNullOrEmpty(key) || !SaveRememberedLogin(new RememberedLogin {
                                Username = reply.Username, Key = key,
                                Expires = expires, Automatic = action.AutoSignIn }))
                            message = "Giriş başarılı. Bu bilgisayar hatırlanamadı.";
                    }
                    SetAccountNotice(message, false);
                }
                if (reply.IsHost) ApplyRemoteInputs(reply.Inputs);
                // Noted before painting so the first received image triggers a full render.
                bool restoreReceivedScreen = screen.Image == null;
                // Viewers take the screen from the direct peer, from relay tiles, or from a whole
                // base64 frame, in that order. Only the relay paths advance sequence.
                if (!reply.IsHost && directActive) ReadDirectScreen();
                else if (!reply.IsHost && reply.Tiles != null && reply.Tiles.Length > 0) {
                    PaintTiles(reply);
                    sequence = reply.Sequence;
                }
                else if (!reply.IsHost && !string.IsNullOrEmpty(reply.Frame)) {
                    using (MemoryStream input = new MemoryStream(
                            Convert.FromBase64String(reply.Frame)))
                    using (Image source = Image.FromStream(input, false, true))
                        ReplaceImage(new Bitmap(source));
                    sequence = reply.Sequence;
                }
                if (restoreReceivedScreen && screen.Image != null) Render(null);
                if (InCall) {
                    // Worked out before UpdateFile so the comparison uses the previous transfer.
                    // It fires only for a newly offered incoming file while the window is hidden
                    // or minimized.
                    bool notifyFile = trayIcon != null && (!Visible
                        || WindowState == FormWindowState.Minimized)
                        && reply.File != null && !reply.File.Outgoing
                        && reply.File.State == "offered"
                        && (transfer == null || transfer.ID != reply.File.ID
                            || transfer.State != "offered");
                    UpdateFile(reply, action);
                    if (notifyFile) trayIcon.ShowBalloonTip(3500, Text,
                        "Bir dosya gönderme isteği var. İncelemek için uygulamayı açın.",
                        ToolTipIcon.Info);
                    RecordPeer(reply);
                }
            } catch (InvalidOperationException error) {
                // These errors mean the server refused or the reply was unusable. The command is
                // dropped rather than retried.
                if (operationGeneration != generation || closing) return;
                if (action == pending) pending = null;
                if (action != null && action.Action == "close" && action.CallID == closeToTrayCall)
                    closeToTrayCall = null;
                // A failed publish restores the previous local approval, or removes it if there
                // was none, and saves that again.
                if (action != null && action.Action == "maintenancePublish"
                        && action.MaintenanceAccount != 0) {
                    if (action.PreviousMaintenance == null)
                        maintenance.Remove(action.MaintenanceAccount);
                    else maintenance[action.MaintenanceAccount] = action.PreviousMaintenance;
                    try { SaveMaintenance(); }
                    catch (Exception saveError) {
                        // Only storage errors are shown here; any other save error leaves Poll
                        // through this handler.
                        if (!MaintenanceStorageError(saveError)) throw;
                        SetAccountNotice("Önceki bakım izni yerel dosyaya yazılamadı.", true);
                        Render("Önceki bakım izni yerel dosyaya yazılamadı.");
                        return;
                    }
                }
                if (token == null) nextPoll = DateTime.UtcNow.AddSeconds(4);
                if (IsAccountAction(action) || action != null && (action.Action == "maintenanceInvite"
                        || action.Action == "maintenancePublish"))
                    SetAccountNotice(error.Message, true);
                Render(error.Message);
            } catch (Exception) {
                // Any other failure, such as a network error, drops the identity, or exits for a
                // slot, and retries after three seconds.
                if (operationGeneration != generation || closing) return;
                if (slot != null) ExitApplication();
                else { ClearIdentity("Bağlantı kesildi. Yeniden deneniyor…");
                    if (IsAccountAction(action))
                        SetAccountNotice("Hesap işlemi sırasında sunucuya ulaşılamadı. Tekrar deneyin.", true); }
                nextPoll = DateTime.UtcNow.AddSeconds(3);
            } finally {
                busy = false;
                // A nextPoll still in the future, such as the 3 or 4 second backoffs, is kept;
                // otherwise the next tick is immediate during a call and 450 ms later outside one.
                if (nextPoll < DateTime.UtcNow) nextPoll = DateTime.UtcNow.AddMilliseconds(InCall ? 0 : 450);
                // Polls again at once, skipping the timer, when a close is pending, when sendable
                // input is queued, or when a finished capture is waiting.
                if (!closing && !locked && ((pending != null && pending.Action == "close")
                        || events.Count > 0 && CanSendInput() && (!directActive || directPeer.Writable)
                        || pendingCapture != null && pendingCapture.IsCompleted && CanCaptureFrame()))
                    BeginInvoke(new Func<Task>(Poll));
            }
        }
        /// <summary>
        /// Capture faults are ignored here; a poll runs only if this task is still the current
        /// pendingCapture, so superseded captures do nothing.
        /// </summary>
        async void CaptureWhenFinished(Task<FrameBatch> capture) {
            try { await capture; } catch (Exception) {}
            if (!closing && !locked && !IsDisposed && capture == pendingCapture
                    && CanCaptureFrame()) await Poll();
        }
        /// <summary>
        /// A no-op without both an id and a token. A null slot sends "logout", otherwise
        /// "closeSlot", and any failure is swallowed.
        /// </summary>
        async void Logout(string id, string previousToken, string closingSlot) {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(previousToken)) return;
            try {
                await api.Call(new { action = closingSlot == null ? "logout" : "closeSlot",
                    account = id, token = previousToken, slot = closingSlot });
            } catch (Exception) {}
        }
    }
}
