/*
 * Keeps the support window's local state and behaviour: a remembered sign-in stored as JSON
 * encrypted for the current Windows user, limits on extra connection windows by plan, remote
 * clicks on this form acting on its own buttons and frame, a small companion indicator while
 * minimized, tray notices, and the input and lifecycle event handlers. Most actions only set the
 * shared pending command and render a status, then await Poll, which the timer tick also calls.
 * Extra windows defer to primaryWindow for account and plan state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Garlavex {
sealed partial class SupportForm : Form {
    /// <summary>
    /// Per-user folder under local application data; it is created only when a login is saved.
    /// </summary>
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garlavex", "UzaktanDestek");
    string RememberedLoginPath { get { return Path.Combine(DataPath, "remembered-login.dat"); } }

    /// <summary>
    /// Returns null in local mode, on a missing or unreadable file, or on bad stored data. Expires
    /// is compared in Unix seconds. Only the exception kinds RememberedLoginFileError accepts are
    /// swallowed; any other is rethrown.
    /// </summary>
    RememberedLogin ReadRememberedLogin() {
        if (api.IsLocal) return null;
        try {
            // CurrentUser scope means only the same Windows account can decrypt. A file copied
            // from another account fails with CryptographicException and is treated as no login.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(RememberedLoginPath), null, DataProtectionScope.CurrentUser);
            var login = new JavaScriptSerializer().Deserialize<RememberedLogin>(Encoding.UTF8.GetString(bytes));
            if (login != null && !string.IsNullOrEmpty(login.Username) && !string.IsNullOrEmpty(login.Key)
                && login.Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return login;
            // Reached only for an empty, incomplete or expired entry, so it is deleted rather than
            // read again on every start.
            ForgetRememberedLogin();
        } catch (Exception ex) { if (!RememberedLoginFileError(ex)) throw; }
        return null;
    }

    /// <summary>
    /// True only when the file was written; false in local mode or after a swallowed file error.
    /// </summary>
    bool SaveRememberedLogin(RememberedLogin login) {
        if (api.IsLocal) return false;
        try {
            Directory.CreateDirectory(DataPath);
            var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(login));
            WriteLocal(RememberedLoginPath, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            return true;
        } catch (Exception ex) { if (!RememberedLoginFileError(ex)) throw; }
        return false;
    }

    /// <summary>
    /// Deleting a file that is already gone does not throw. A missing folder raises an IOException
    /// subtype, which is swallowed.
    /// </summary>
    void ForgetRememberedLogin() {
        if (api.IsLocal) return;
        try { File.Delete(RememberedLoginPath); }
        catch (Exception ex) { if (!RememberedLoginFileError(ex)) throw; }
    }

    /// <summary>
    /// Besides file and decryption failures, this also accepts the argument and invalid-operation
    /// errors that malformed stored JSON can raise.
    /// </summary>
    static bool RememberedLoginFileError(Exception ex) {
        return ex is IOException || ex is UnauthorizedAccessException
            || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException;
    }

    /// <summary>
    /// Only queues the command and does not await Poll, so it is sent on a later poll. AutoSignIn
    /// tells whether it came from startup rather than a user choice.
    /// </summary>
    void QueueRememberedLogin(RememberedLogin login, bool automatic) {
        pending = new Command { Action = "rememberedLogin", DesktopTrust = login.Key,
            TrustExpires = login.Expires, AutoSignIn = automatic };
        SetAccountNotice("Hatırlanan giriş doğrulanıyor…", false);
        Render("Hesaba giriş yapılıyor…");
    }
    void QueueAutomaticSignIn() {
        var remembered = ReadRememberedLogin();
        if (remembered != null && remembered.Automatic) QueueRememberedLogin(remembered, true);
    }
    /// <summary>
    /// A non-empty team plan wins over the current one. pro3 gives 4, pro2 gives 2, and anything
    /// else, including null, gives 1.
    /// </summary>
    int ConnectionWindowLimit() {
        var plan = team != null && !string.IsNullOrEmpty(team.Plan) ? team.Plan : (current == null ? null : current.Plan);
        if (plan == "pro3") return 4;
        if (plan == "pro2") return 2;
        return 1;
    }

    /// <summary>
    /// Reads the primary window's state so every window agrees. Example: a pro2 limit of 2 with one
    /// extra window open gives 1 + 1 &lt; 2, so the button stays visible but disabled.
    /// </summary>
    void UpdateNewConnection() {
        var primary = primaryWindow ?? this;
        bool canOpen = InCall && !current.IsHost && current.State != "request"
            && !string.IsNullOrEmpty(primary.accountDisplay) && primary.ConnectionWindowLimit() > 1;
        newConnection.Visible = canOpen;
        newConnection.Enabled = canOpen && !primary.openingConnection
            && primary.additionalWindows.Count + 1 < primary.ConnectionWindowLimit();
    }

    /// <summary>
    /// Call this after the window count or plan changes so each extra window updates as well.
    /// </summary>
    void RefreshConnectionButtons() {
        UpdateNewConnection();
        foreach (var window in additionalWindows) window.UpdateNewConnection();
    }

    /// <summary>
    /// While the remote side controls this desktop, drag, click and double-click input that lands
    /// on this form is handled here instead of being injected. It returns true when the input was
    /// consumed.
    /// </summary>
    bool TryApplyHostWindowInput(InputEvent input) {
        if (!SharingDesktop || current.State != "control" || !inputAllowed || pauseRemoteInput ||
            !Visible || WindowState == FormWindowState.Minimized || !IsHandleCreated ||
            (input.Kind != "drag" && input.Kind != "left" && input.Kind != "double")) return false;
        Point point;
        if (!Desktop.TryMapPoint(input.X, input.Y, out point)) return false;
        IntPtr target = WindowFromPoint(point);
        // The point is over a child control or another window. Only left clicks on the enabled
        // buttons listed below are acted on.
        if (target != Handle) {
            var button = Control.FromHandle(target) as Button;
            if (input.Kind != "left" || button == null || !button.Enabled) return false;
            if (button == stop || button == control) {
                QueueAction(button == stop ? "close" : "revoke");
                return true;
            }
            if (button == maintenanceButton || button == pasteFile || button == saveFile) {
                // BeginInvoke runs these dialog-opening actions after input handling returns. The
                // captured call id skips them if the call ended or changed in the meantime.
                string expectedCall = current.CallID;
                BeginInvoke((Action)delegate {
                    if (current == null || current.CallID != expectedCall) return;
                    if (button == maintenanceButton) OnEditMaintenance();
                    else if (button == pasteFile) ShareClipboardFile();
                    else ConfirmDownload();
                });
                return true;
            }
            return false;
        }
        // Packs x into the low 16 bits and y into the high 16. For example (300, 40) gives 300 +
        // 40·65536 = 2621740.
        int lParam = (ushort)point.X | ((ushort)point.Y << 16);
        int hit = SendMessage(Handle, 0x84, IntPtr.Zero, new IntPtr(lParam)).ToInt32();
        // Dragging works only on hit 2 while the window is in the normal state. The window moves
        // by the distance from the start point to the end point.
        if (input.Kind == "drag") {
            if (hit != 2 || WindowState != FormWindowState.Normal ||
                !Desktop.TryMapPoint(input.EndX, input.EndY, out Point end)) return false;
            var display = Screen.FromPoint(end).WorkingArea;
            // Keeps at least 80 px of the window on the working area. With an area from 0 to 1920,
            // Left 100 and a +2000 drag, 2100 is clamped to 1840.
            int left = Math.Min(display.Right - 80, Math.Max(display.Left + 80 - Width, Left + end.X - point.X));
            // Top stays between the area's top and 30 px above its bottom, so the frame remains
            // reachable.
            int top = Math.Min(display.Bottom - 30, Math.Max(display.Top, Top + end.Y - point.Y));
            Location = new Point(left, top);
            return true;
        }
        // Hit 8 with a left click minimizes. Hit 9 with a left click, or hit 2 with a double
        // click, toggles maximize. Hit 20 with a left click closes. Any other pair is not
        // consumed.
        if (hit == 8 && input.Kind == "left") WindowState = FormWindowState.Minimized;
        else if ((hit == 9 && input.Kind == "left") || (hit == 2 && input.Kind == "double"))
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        else if (hit == 20 && input.Kind == "left") Close();
        else return false;
        return true;
    }

    /// <summary>
    /// The companion shows only for the primary window in an active, unlocked, unpaused host
    /// session while the form is hidden or minimized, and only if the user has not dismissed it for
    /// this call.
    /// </summary>
    bool CanShowDesktopCompanion() {
        return !closing && !locked && !pauseRemoteInput && slot == null && CanOperateHostUi
            && (!Visible || WindowState == FormWindowState.Minimized || (IsHandleCreated && IsIconic(Handle)))
            && current.CallID != dismissedCompanionCall;
    }

    void UpdateDesktopCompanion() {
        if (CanShowDesktopCompanion()) {
            if (desktopCompanion == null) ShowDesktopCompanion();
        } else CloseDesktopCompanion();
    }

    void ShowDesktopCompanion() {
        var monitor = Screen.PrimaryScreen;
        // Rechecked here because this method can also be called directly, and a second indicator
        // must not be created.
        if (!CanShowDesktopCompanion() || desktopCompanion != null || monitor == null) return;
        string call = current.CallID;
        var window = new SessionIndicator(Icon ?? SystemIcons.Application, monitor.WorkingArea);
        // The identity check stops a replaced indicator from clearing its successor. A close
        // recorded here hides the companion for the rest of the call, until a restore clears
        // dismissedCompanionCall.
        window.FormClosed += delegate {
            if (desktopCompanion != window) return;
            desktopCompanion = null;
            dismissedCompanionCall = call;
        };
        desktopCompanion = window;
        window.Show();
    }

    void CloseDesktopCompanion() {
        var window = desktopCompanion;
        // The field is cleared before Close, so the FormClosed handler sees a different window and
        // does not mark the call as dismissed.
        desktopCompanion = null;
        if (window != null) window.Close();
    }

    void CloseConnectionWindows() {
        // Iterates a copy, so the loop is not affected if exiting windows change the list.
        foreach (var window in additionalWindows.ToArray()) window.ExitApplication();
    }

	void ShowTrayNotice(string message) {
		// Only one tray notice is kept. The old one is closed first, and its handler resets the
		// field before the new notice is assigned.
		if (trayNotice!=null) trayNotice.Close();
        trayNotice = new TrayNotice(message, Screen.FromControl(this).WorkingArea);
		trayNotice.FormClosed += delegate {
			trayNotice=null;
		};
		trayNotice.Show();
	}

    async void Invite() {
        // Ignored when there is no token, during a call, or while another command is pending.
        if (token==null || InCall || pending != null) return;
        string id=NormalizePairing(remoteID.Text), remoteCode=NormalizePairing(password.Text);
        if (!ValidPairing(id) || !ValidPairing(remoteCode)) { Render("Karşı ID ve parola sekiz harf veya rakam olmalı."); return; }
        pending = new Command { Action="invite", ID=id, Password=remoteCode };
        Render("Bağlantı isteği gönderiliyor…");
        await Poll();
    }

    async void QueueAction(string action) {
        // Needs a current state. Every action except signout needs a call. While a command is
        // pending, only a close may replace it, and only if that pending command is not itself a
        // close.
        if (current == null || ((!InCall && action!="signout") || (pending != null && (action != "close" || pending.Action == "close")))) return;
        // Local input stops and queued events are dropped right away, before the server confirms.
        if (action == "close" || action == "revoke") { inputAllowed=false; controlInputResult=InputResult.Accepted; events.Clear(); }
        if (action == "close") { captureAllowed=false; CloseDirect(); ReplaceImage(null); }
        pending = new Command { Action=action, CallID=current.CallID };
        Render(action == "close" ? "Bağlantı kapatılıyor…" : "Onay sunucuya iletiliyor…");
        await Poll();
    }

    void DisposeCredentialFont(object s, EventArgs e) { credentialFont.Dispose(); }
    void InviteClicked(object s, EventArgs e) { Invite(); }
    void AcceptViewClicked(object s, EventArgs e) { QueueAction("acceptView"); }
    void AcceptFullClicked(object s, EventArgs e) { QueueAction("acceptFull"); }
    void ControlClicked(object s, EventArgs e) { QueueAction(current.State == "control" ? "revoke" : "grant"); }
    void StopClicked(object s, EventArgs e) { QueueAction("close"); }
    void ActualPixelsClicked(object s, EventArgs e) {
        actualPixels = !actualPixels;
        LayoutViewerImage(); Render(null); screen.Focus();
    }
    async void NewConnectionClicked(object s, EventArgs e) {
        // The primary window owns the account and plan state.
        await (primaryWindow ?? this).OpenConnectionAsync();
    }
	/// <summary>
	/// A left press is recorded only when input is allowed and the press is inside the image.
	/// Capture makes sure the release arrives even outside the control. Right clicks are sent at
	/// once.
	/// </summary>
	void ScreenMouseDown(object s, MouseEventArgs e) { screen.Focus(); pendingPointer = null; if (e.Button==MouseButtons.Left && CanSendInput() && screen.ImageArea.Contains(e.Location)) { leftPress=e.Location; screen.Capture=true; } if (e.Button==MouseButtons.Right) QueueMouse(e, "right"); }
	/// <summary>
	/// Start and end points are passed together, so QueueLeftGesture decides between a click and a
	/// drag.
	/// </summary>
	void ScreenMouseUp(object s, MouseEventArgs e) { if (e.Button!=MouseButtons.Left || !leftPress.HasValue) return; Point start=leftPress.Value; leftPress=null; screen.Capture=false; QueueLeftGesture(start, e.Location); }
    void ScreenMouseMove(object s, MouseEventArgs e) { QueuePointer(e); }
    void ClearPendingPointer(object s, EventArgs e) { pendingPointer = null; }
    void PointerTimerTick(object s, EventArgs e) { SendDirectPointer(); }
    void ScreenCaptureChanged(object s, EventArgs e) { if (!screen.Capture) leftPress=null; }
	void ScreenMouseWheel(object s, MouseEventArgs e) { QueueMouse(e, "wheel"); }
	/// <summary>
	/// Marks keys such as arrows and Tab as input keys, so they reach KeyDown instead of moving
	/// focus.
	/// </summary>
	void ScreenPreviewKeyDown(object s, PreviewKeyDownEventArgs e) { if (CanSendInput()) e.IsInputKey = true; }
    void ScreenKeyDown(object s, KeyEventArgs e) {
        if (!CanSendInput()) return;
        // Modifier keys alone are not sent; their state travels as flags on each key. Suppressing
        // the key stops it from also acting locally.
        if (e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.ShiftKey && e.KeyCode != Keys.Menu)
            Enqueue(new InputEvent { Kind = "key", Key = e.KeyValue, Ctrl = e.Control, Alt = e.Alt, Shift = e.Shift });
        e.Handled = true; e.SuppressKeyPress = true;
    }
	async void TimerTick(object s, EventArgs e) {
        // An external exit request is honoured only when the window is idle, with no call, pending
        // command, update, pause or close in progress.
        if (instance != null && instance.HasExitRequest() && !InCall && pending == null && !updating && !pauseRemoteInput && !closing) {
            ExitApplication();
            return;
        }
        if (Incoming && pending == null) { flash = !flash; full.BackColor = flash ? Color.Gold : SystemColors.Control; }
        // The steps are awaited in order. Update checks run only in the primary window.
        UpdateDesktopCompanion(); await Poll(); await PollContacts(); if (slot == null) await CheckForUpdatesAsync();
    }
    async void StartPolling(object s, EventArgs e) {
        timer.Start();
        await Poll();
    }
    void SupportFormClosing(object s, FormClosingEventArgs e) {
        // The user closing the primary window does not exit. During a call it closes the call and
        // remembers the call id; otherwise it hides the window to the tray.
        if (slot == null && e.CloseReason == CloseReason.UserClosing && !exitRequested) {
            e.Cancel = true;
            if (InCall) { closeToTrayCall = current.CallID; QueueAction("close"); }
            else HideToTray();
            return;
        }
        // Only the primary window detaches the session-switch handler.
        closing = true; timer.Stop(); if (slot == null) SystemEvents.SessionSwitch -= SessionSwitched;
        if (trayNotice != null) trayNotice.Close();
        CloseDesktopCompanion();
        ClearIdentity("Uygulama kapatılıyor.");
    }
    void WindowStateChanged(object s, EventArgs e) {
        if (closing || restoringFromTray || !Visible) return;
        if (WindowState == FormWindowState.Minimized) {
            // Deferred, then rechecked, so a minimize that was undone straight away neither hides
            // the window to the tray nor shows the companion.
            BeginInvoke((Action)delegate {
                if (closing || WindowState != FormWindowState.Minimized) return;
                if (ActiveSupportSession) UpdateDesktopCompanion();
                else HideToTray();
            });
            return;
        }
        // Remembers the last non-minimized state for a later restore. Clearing the dismissal lets
        // the companion show again on the next minimize.
        windowStateBeforeTray = WindowState;
        dismissedCompanionCall = null;
        CloseDesktopCompanion();
    }
    void SupportFormClosed(object s, FormClosedEventArgs e) {
        if (trayIcon != null) trayIcon.Dispose();
        if (trayMenu != null) trayMenu.Dispose();
        if (maintenanceRSA != null) maintenanceRSA.Dispose(); timer.Dispose(); pointerTimer.Dispose(); tooltip.Dispose();
    }
    static int TileDataLength(ScreenTile tile) { return tile.Data.Length; }
}
}
