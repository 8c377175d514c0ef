using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Garlavex {
sealed partial class SupportForm : Form {
    const int SW_RESTORE = 9;
    const uint FileGenericWrite = 0x40000000, CreateAlways = 2;
    DateTime lastLeftClick;
    Point lastLeftPoint;

    /// <summary>
    /// Shows the state on every part of the window. A message stays in the status line until the
    /// next Render; without one the line shows a file transfer, the viewer's input problem or the
    /// call state, in that order.
    /// </summary>
    void Render(string message = null) {
        if (IsDisposed) return;
        statusText = message;
        string files = RenderFiles();
        RenderHome(); RenderUpdate(); SetButtons(); RefreshConnectionButtons();
        canonicalStatus = StateText();
        string text = message ?? files ?? InputProblem() ?? canonicalStatus;
        status.Text = text; tooltip.SetToolTip(status, text);
        connectionRoute.Visible = ActiveSupportSession;
        tooltip.SetToolTip(connectionRoute, string.IsNullOrEmpty(directFailure) ? directReport : directFailure + Environment.NewLine + directReport);
    }

    string StateText() {
        if (current == null || token == null) return "Sunucuya bağlanıyor…";
        if (!InCall) return "Hazır. Bağlanmak için karşı ID ve parolayı girin.";
        string peer = FormatPairing(current.Peer);
        switch (current.State) {
            case "request": return current.IsHost ? peer + " bağlanmak istiyor." : "Karşı tarafın onayı bekleniyor…";
            case "maintenanceCheck": return "Bakım parolası doğrulanıyor…";
            case "view": return current.IsHost ? "Ekranınız " + peer + " ile paylaşılıyor." : screen.Image == null ? "Ekran bekleniyor…" : peer + " ekranı izleniyor.";
            case "control": return current.IsHost ? peer + " bilgisayarınızı kontrol ediyor." : screen.Image == null ? "Ekran bekleniyor…" : peer + " tam kontrolle bağlı.";
            default: return current.State;
        }
    }

    /// <summary>
    /// What the host's Desktop reported for the viewer's last inputs (InputResult).
    /// </summary>
    string InputProblem() {
        if (!InCall || current.IsHost || !current.ControlInputRejected) return null;
        switch ((InputResult)current.ControlInputIssue) {
            case InputResult.CursorUnavailable: return "Karşı tarafta fare imleci kullanılamıyor.";
            case InputResult.NoActiveWindow: return "Karşı tarafta klavyeyi alan etkin pencere yok.";
            case InputResult.HigherIntegrity: return "Karşı tarafta yönetici yetkili bir pencere girişi engelliyor.";
            case InputResult.Partial: return "Girişin bir kısmı karşı tarafta uygulanamadı.";
            default: return "Karşı taraf girişi reddetti.";
        }
    }

    void SetButtons() {
        bool ready = current != null && token != null && !locked && pending == null;
        bool callScreen = InCall && current.State != "request";
        remoteFields.Visible = !InCall; join.Enabled = ready && !InCall;
        allow.Visible = full.Visible = Incoming; allow.Enabled = full.Enabled = ready;
        if (!Incoming) full.BackColor = SystemColors.Control;
        control.Visible = SharingDesktop && callScreen; control.Enabled = ready;
        control.Text = InCall && current.State == "control" ? "Kontrolü kapat" : "Kontrolü aç";
        stop.Visible = InCall; stop.Enabled = !locked && (pending == null || pending.Action != "close");
        imageScale.Visible = callScreen && !current.IsHost; imageScale.Text = actualPixels ? "Sığdır" : "1:1";
        teamButton.Enabled = ready;
        // The other buttons are enabled by their own parts of Render; a lock holds them all.
        if (locked) foreach (Control button in new Control[] { login, signup, signout, rename, deleteSaved, connectSaved, maintenanceButton, maintenanceManage, pasteFile, saveFile, cancelFile }) button.Enabled = false;
    }

    /// <summary>
    /// Hands the command to Poll, which starts nothing while locked: the lock is lifted only once
    /// no poll runs, and Poll's busy flag then keeps the ticks out. A poll already running leaves
    /// the command pending for the next tick, and false is returned.
    /// </summary>
    async Task<bool> RunOnceAsync(Command command) {
        pending = command;
        if (busy || closing) return false;
        locked = false;
        await Poll();
        return true;
    }

    void ShowError(Exception error) {
        SetAccountNotice(error.Message, true);
        Render(error is InvalidOperationException ? error.Message : "Sunucuya ulaşılamadı. Tekrar deneyin.");
    }

    static bool IsAccountAction(Command action) {
        return action != null && (action.Action == "emailLoginStart" || action.Action == "emailSignupStart"
            || action.Action == "emailConfirm" || action.Action == "rememberedLogin" || action.Action == "signout");
    }

    /// <summary>
    /// Takes the server's state. A changed call ID ends the old call's rights, image, file and
    /// direct screen; an action's answer or a new state replaces any status message.
    /// </summary>
    void Apply(Reply reply, bool acted) {
        Reply previous = current;
        current = reply;
        if (!string.IsNullOrEmpty(reply.ID)) ownID.Text = FormatPairing(reply.ID);
        if (!string.IsNullOrEmpty(reply.Password)) ownPassword.Text = FormatPairing(reply.Password);
        string endedCall = previous == null ? null : previous.CallID;
        bool callChanged = (endedCall ?? "") != (reply.CallID ?? "");
        bool wasActive = previous != null && !callChanged && (previous.State == "view" || previous.State == "control");
        if (callChanged) {
            ForgetCall();
            if (!string.IsNullOrEmpty(endedCall) && endedCall == closeToTrayCall) { closeToTrayCall = null; HideToTray(); }
        }
        if (!InCall || Incoming) captureAllowed = false;
        if (!InCall || reply.State != "control") inputAllowed = false;
        UpdateAccount(reply);
        UpdateDirect(reply);
        if (ActiveSupportSession && !wasActive) {
            if (slot == null && autoMinimize != null && autoMinimize.Checked && Visible) WindowState = FormWindowState.Minimized;
            else if (!reply.IsHost) screen.Focus();
        }
        bool stateChanged = previous == null || callChanged || previous.State != reply.State;
        Render(acted || stateChanged ? null : statusText);
    }

    /// <summary>
    /// Ends this window's server session (best effort) and everything tied to it; the next poll
    /// registers again.
    /// </summary>
    void ClearIdentity(string message) {
        Logout(current == null ? null : current.ID, token, slot);
        token = null; current = null; pending = null; generation++; locked = false;
        CloseDirect(); directCall = null; ForgetCall();
        ownID.Text = ownPassword.Text = "";
        Render(message);
    }

    /// <summary>
    /// What a call leaves behind: the rights, queued input, image, file and screen state.
    /// </summary>
    void ForgetCall() {
        captureAllowed = inputAllowed = false; controlInputResult = InputResult.Accepted;
        events.Clear(); pendingPointer = null; leftPress = null; sequence = 0;
        ReplaceImage(null); ClearFile(); ResetDirectScreen(); ResetCapture();
    }

    /// <summary>
    /// Shown: the primary window first takes the single-instance lock, and a refused start ends.
    /// </summary>
    Task Initialize() {
        if (slot == null) {
            instance = new SingleInstance();
            string refused = instance.Start(installedVersion);
            if (refused != null) {
                instance.Dispose(); instance = null;
                MessageBox.Show(this, refused, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ExitApplication();
                return Task.CompletedTask;
            }
            FormClosed += delegate { instance.Dispose(); };
        }
        pointerTimer.Start();
        StartPolling(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Locking, logging off or disconnecting this Windows session ends a call that shares its
    /// desktop, since nothing of it could be seen or controlled any more.
    /// </summary>
    void SessionSwitched(object sender, SessionSwitchEventArgs e) {
        if (e.Reason != SessionSwitchReason.SessionLock && e.Reason != SessionSwitchReason.SessionLogoff
            && e.Reason != SessionSwitchReason.ConsoleDisconnect && e.Reason != SessionSwitchReason.RemoteDisconnect) return;
        if (IsHandleCreated) BeginInvoke((Action)delegate { if (SharingDesktop) QueueAction("close"); });
    }

    bool CanSendInput() {
        return !closing && !locked && InCall && !current.IsHost && current.State == "control" && screen.Image != null;
    }

    bool CanCaptureFrame() {
        return !closing && !locked && SharingDesktop && (current.State == "view" || current.State == "control");
    }

    /// <summary>
    /// Returns a finished capture with tiles and starts none: the next one starts on a later poll,
    /// after this batch was delivered or shrunk. The level is the pressure of the route in use.
    /// </summary>
    FrameBatch TakeReadyFrame(TileCapture capture) {
        Task<FrameBatch> taken = pendingCapture;
        if (taken == null) {
            pendingCapture = capture.Capture(directActive && directPeer != null ? directPeer.ScreenPressure : relayImagePressure.Level);
            CaptureWhenFinished(pendingCapture);
            return null;
        }
        if (!taken.IsCompleted) return null;
        pendingCapture = null;
        return taken.Status == TaskStatus.RanToCompletion && taken.Result != null && taken.Result.Tiles.Length > 0 ? taken.Result : null;
    }

    void ResetCapture() { pendingCapture = null; tileCapture = new TileCapture(); }

    void ShowScreenRetry(string message) { screenRetry = true; Render(message); }

    /// <summary>
    /// Draws the tiles into the frame the viewer has; a frame of another size starts blank.
    /// </summary>
    void PaintTiles(Reply reply) {
        Bitmap frame = screen.Image as Bitmap;
        bool fresh = frame == null || frame.Width != reply.Width || frame.Height != reply.Height;
        if (fresh) frame = new Bitmap(reply.Width, reply.Height);
        using (Graphics g = Graphics.FromImage(frame))
            foreach (ScreenTile tile in reply.Tiles)
                using (var data = new MemoryStream(Convert.FromBase64String(tile.Data)))
                using (Image image = Image.FromStream(data))
                    g.DrawImage(image, tile.X, tile.Y, image.Width, image.Height);
        if (fresh) ReplaceImage(frame); else screen.Invalidate();
    }

    void ReplaceImage(Image image) {
        Image old = screen.Image;
        screen.Image = image;
        if (old != null && old != image) old.Dispose();
        LayoutViewerImage();
    }

    /// <summary>
    /// 1:1 shows the image at its own size in the scrolling viewport; otherwise it is zoomed to fit.
    /// </summary>
    void LayoutViewerImage() {
        bool actual = actualPixels && screen.Image != null;
        screenViewport.AutoScroll = actual;
        screen.Dock = actual ? DockStyle.None : DockStyle.Fill;
        screen.SizeMode = actual ? PictureBoxSizeMode.Normal : PictureBoxSizeMode.Zoom;
        if (actual) { screen.Location = screenViewport.AutoScrollPosition; screen.Size = screen.Image.Size; }
        screen.Invalidate();
    }

    /// <summary>
    /// Each input goes first to this window's own buttons and caption, then to the desktop. The
    /// last failure is what goes back to the viewer.
    /// </summary>
    void ApplyRemoteInputs(InputEvent[] inputs) {
        if (inputs == null || inputs.Length == 0 || !CanOperateHostUi || pauseRemoteInput) return;
        InputResult result = InputResult.Accepted;
        foreach (InputEvent input in inputs) {
            if (input == null || TryApplyHostWindowInput(input)) continue;
            InputResult applied = Desktop.Apply(input);
            if (applied != InputResult.Accepted) result = applied;
        }
        controlInputResult = result;
    }

    /// <summary>
    /// Maps a point on the viewer's picture to the host's frame; points outside the image are
    /// clamped when clamp is set and refused otherwise.
    /// </summary>
    bool ToFrame(Point point, bool clamp, out Point frame) {
        Rectangle area = screen.ImageArea; frame = Point.Empty;
        if (area.Width <= 0 || area.Height <= 0 || (!clamp && !area.Contains(point))) return false;
        int x = Math.Max(area.Left, Math.Min(area.Right - 1, point.X)), y = Math.Max(area.Top, Math.Min(area.Bottom - 1, point.Y));
        frame = new Point((int)((long)(x - area.Left) * screen.Image.Width / area.Width), (int)((long)(y - area.Top) * screen.Image.Height / area.Height));
        return true;
    }

    void QueueMouse(MouseEventArgs e, string kind) {
        Point point;
        if (CanSendInput() && ToFrame(e.Location, false, out point))
            Enqueue(new InputEvent { Kind = kind, X = point.X, Y = point.Y, Delta = kind == "wheel" ? e.Delta : 0 });
    }

    /// <summary>
    /// A release farther than the system drag size from the press is a drag to the release point
    /// (clamped to the image). Otherwise it is a click; a second click within the double-click time
    /// and size of the last one goes as "double", the click that completes a double-click.
    /// </summary>
    void QueueLeftGesture(Point start, Point end) {
        Point from, to;
        if (!CanSendInput() || !ToFrame(start, false, out from)) return;
        Size drag = SystemInformation.DragSize;
        if (Math.Abs(end.X - start.X) > drag.Width / 2 || Math.Abs(end.Y - start.Y) > drag.Height / 2) {
            ToFrame(end, true, out to);
            Enqueue(new InputEvent { Kind = "drag", X = from.X, Y = from.Y, EndX = to.X, EndY = to.Y });
            lastLeftClick = DateTime.MinValue;
            return;
        }
        Size near = SystemInformation.DoubleClickSize;
        bool second = DateTime.UtcNow - lastLeftClick <= TimeSpan.FromMilliseconds(SystemInformation.DoubleClickTime)
            && Math.Abs(start.X - lastLeftPoint.X) <= near.Width / 2 && Math.Abs(start.Y - lastLeftPoint.Y) <= near.Height / 2;
        Enqueue(new InputEvent { Kind = second ? "double" : "left", X = from.X, Y = from.Y });
        lastLeftClick = second ? DateTime.MinValue : DateTime.UtcNow; lastLeftPoint = start;
    }

    /// <summary>
    /// Only the latest pointer position is held: the relay poll or the 25 ms direct timer sends it.
    /// </summary>
    void QueuePointer(MouseEventArgs e) {
        Point point;
        if (CanSendInput() && ToFrame(e.Location, false, out point)) pendingPointer = new InputEvent { Kind = "move", X = point.X, Y = point.Y };
    }

    void SendDirectPointer() {
        if (pendingPointer == null || !directActive || directPeer == null || !directPeer.Writable || !CanSendInput()) return;
        InputEvent move = pendingPointer; pendingPointer = null;
        if (!directPeer.Send(new DirectPacket { Inputs = new[] { move } })) CloseDirect();
    }

    /// <summary>
    /// A move after a move replaces it. At most 32 inputs wait, the most one direct packet may
    /// carry; more are dropped.
    /// </summary>
    void Enqueue(InputEvent input) {
        pendingPointer = null;
        int last = events.Count - 1;
        if (input.Kind == "move" && last >= 0 && events[last].Kind == "move") events[last] = input;
        else if (events.Count < 32) events.Add(input);
    }

    /// <summary>
    /// IDs and passwords are eight letters or digits; spaces and dashes typed between them do not
    /// count.
    /// </summary>
    static string NormalizePairing(string value) { return Regex.Replace(value ?? "", @"[\s-]", "").ToUpperInvariant(); }
    static bool ValidPairing(string value) { return value != null && Regex.IsMatch(value, @"\A[A-Z0-9]{8}\z"); }
    static string FormatPairing(string value) { string raw = NormalizePairing(value); return ValidPairing(raw) ? raw.Substring(0, 4) + " " + raw.Substring(4) : raw; }

    /// <summary>
    /// Regroups the field as four-character groups while typing, keeping the caret after the same
    /// character.
    /// </summary>
    internal static void GroupPairingInput(object sender, EventArgs e) {
        var box = (TextBox)sender;
        string raw = NormalizePairing(box.Text);
        string grouped = string.Join(" ", Enumerable.Range(0, (raw.Length + 3) / 4).Select(i => raw.Substring(i * 4, Math.Min(4, raw.Length - i * 4))));
        if (grouped == box.Text) return;
        int before = NormalizePairing(box.Text.Substring(0, Math.Min(box.SelectionStart, box.Text.Length))).Length;
        box.Text = grouped;
        box.SelectionStart = before + (before > 0 ? (before - 1) / 4 : 0);
    }

    /// <summary>
    /// Backspace and Delete step over a group separator, so they remove the character beyond it.
    /// </summary>
    internal static void SkipPairingSeparator(object sender, KeyEventArgs e) {
        var box = (TextBox)sender; int at = box.SelectionStart;
        if (box.SelectionLength != 0) return;
        if (e.KeyCode == Keys.Back && at > 0 && box.Text[at - 1] == ' ') box.SelectionStart = at - 1;
        else if (e.KeyCode == Keys.Delete && at < box.Text.Length && box.Text[at] == ' ') box.SelectionStart = at + 1;
    }

    void JoinOnEnter(object sender, KeyEventArgs e) {
        if (e.KeyCode != Keys.Enter) return;
        e.Handled = e.SuppressKeyPress = true;
        Invite();
    }

    static Panel CredentialGroup(string title, Color back, Control id, Control secret) {
        var group = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = back, Margin = new Padding(0, 1, 6, 1), Padding = new Padding(3, 0, 3, 0) };
        group.Controls.Add(new Label { Text = title, AutoSize = true, Margin = new Padding(2, 7, 4, 0) });
        group.Controls.Add(id); group.Controls.Add(secret);
        return group;
    }
}
}
