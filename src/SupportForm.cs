using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Net.Http;
using System.IO.Compression;
using System.Security.Principal;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;
using Microsoft.Win32;
namespace Garlavex {
 internal sealed partial class SupportForm : Form {
 private readonly RelayApi api;
 private readonly SupportForm primaryWindow;
 private readonly string slot;
 private readonly TextBox remoteID=new TextBox{MaxLength=24,CharacterCasing=CharacterCasing.Upper},password=new TextBox{MaxLength=24,CharacterCasing=CharacterCasing.Upper},ownID=new TextBox{ReadOnly=true,TabStop=false},ownPassword=new TextBox{ReadOnly=true,TabStop=false};
 private readonly Font credentialFont=new Font("Consolas",11.0f,FontStyle.Regular);
 private readonly Button join=ButtonFor("Bağlan"),allow=ButtonFor("Kabul et"),full=ButtonFor("Tam yetkiyle kabul et"),control=ButtonFor("Kontrolü aç"),stop=ButtonFor("Kapat"),imageScale=ButtonFor("1:1");
 private readonly Panel screenViewport=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(25,33,43)};
 private readonly Label status=new Label{Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(7,0,3,0)},connectionRoute=new Label{Text="<->",AutoSize=true,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Margin=new Padding(6,0,3,0),Visible=false};
 private readonly ToolTip tooltip=new ToolTip();
 private readonly RemoteScreen screen=new RemoteScreen{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(25,33,43),TabStop=true};
 /// <summary>
 /// The main poll runs every 300 ms and pointer moves are flushed every 25 ms.
 /// </summary>
 private readonly Timer timer=new Timer{Interval=300},pointerTimer=new Timer{Interval=25};
 private readonly List<InputEvent> events=new List<InputEvent>();
 private TileCapture tileCapture=new TileCapture();
 private readonly ImagePressure relayImagePressure=new ImagePressure();
 private readonly List<ScreenTile> pendingScreenTiles=new List<ScreenTile>();
 private readonly List<Contact> recent=new List<Contact>();
 private readonly ListView contacts=ContactList(), authorized=ContactList();
 private readonly Button rename=ButtonFor("İsim ver"),connectSaved=ButtonFor("Bağlan"),deleteSaved=ButtonFor("Sil");
 private readonly Button login=ButtonFor("Giriş yap"),signup=ButtonFor("Kayıt ol"),signout=ButtonFor("Çıkış yap");
 private readonly Label accountName=LabelFor(""),accountState=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},accountNotice=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.TopLeft},packageBadge=LabelFor("");
 private readonly Button teamButton=ButtonFor("Alt kullanıcı ekle");
 private readonly Label homeEmpty=new Label{Dock=DockStyle.Top,AutoSize=true,ForeColor=Color.FromArgb(83,99,116)};
 private string accountDisplay="",navigationTarget,token,statusText,canonicalStatus,directReport="",directFailure="";
 private string defaultControlGateway,defaultControlGatewayKey;
 private Contact pairingContact,savedContact,identityContact;
 private Contact[] accountContacts=new Contact[0],authorizedContacts=new Contact[0];
 private int messageFailures,imageFailures,imageWaitCount;
 private bool actualPixels,messagePolling,imagePolling,windowStateRestored,directDesktopConnected,directPingOpen;
 private bool closing;
 private readonly Button pasteFile=ButtonFor("Panodan dosya"),saveFile=ButtonFor("Dosyayı kaydet"),cancelFile=ButtonFor("Dosyayı iptal et");
 private readonly TableLayoutPanel toolbar;
 private readonly FlowLayoutPanel identityRow;
 private readonly Panel remoteFields;
 private long stagedOffset=-1;
 private int stagedLength,stagedUploadedAttempt,stagedUploadFailures;
 private string stagedSource;
 private string stagedTransferID,stagedUploadToken,stagedUploadOwner;
 private byte stagedFrameOffset,stagedFrameCount;
 private readonly Button maintenanceButton=ButtonFor("Bakım parolası belirle"),maintenanceManage=ButtonFor("Bakım izinleri");
 private readonly Dictionary<long,MaintenanceCredential> maintenance=new Dictionary<long,MaintenanceCredential>();
  private MaintenanceCredential activeMaintenance,hostActiveMaintenance;
  private string maintenanceStatus,maintenanceFailure,promptedMaintenanceCall,oneTimeComputerType;
 private readonly Version installedVersion=Assembly.GetExecutingAssembly().GetName().Version;
  private readonly Button updateButton=ButtonFor("Güncelle"),showUpdateFile=ButtonFor("Dosyayı göster");
  private readonly Label updateStatus=LabelFor("");
 private readonly Button newConnection=ButtonFor("Yeni bağlantı");
 private readonly List<SupportForm> additionalWindows=new List<SupportForm>();
 private InputEvent pendingMove,pendingPointer;
 private Point? leftPress;
 private bool sendingControl,exitRequested,restoringFromTray;
 private FormWindowState windowStateBeforeTray=FormWindowState.Normal;
 private NotifyIcon trayIcon;
 private ContextMenuStrip trayMenu;
 private ToolStripMenuItem autoMinimize;
 internal SupportForm(RelayApi api, SupportForm primary=null, Reply opened=null, string session=null){
  // The session token is taken only by extra windows, which are the only ones given an opened
  // reply with a slot.
  this.api=api;primaryWindow=primary;slot=opened==null?null:opened.Slot;if(slot!=null)token=session;Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  Text=slot==null?"BuyaDesk – Uzaktan Yardım":"BuyaDesk – Ek bağlantı";StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",9.0f);
  // One font is shared by the four credential fields and is disposed once, together with the form.
  foreach(var field in new[]{ownID,ownPassword,remoteID,password}){field.Font=credentialFont;field.Width=94;}Disposed+=(s,e)=>credentialFont.Dispose();
  ClientSize=new Size(530,565);MinimumSize=new Size(480,500);
  toolbar=new TableLayoutPanel{Dock=DockStyle.Top,Height=66,ColumnCount=1,RowCount=2,Padding=new Padding(5,0,4,0),BackColor=Color.FromArgb(241,245,249)};
  toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));toolbar.RowStyles.Add(new RowStyle(SizeType.Percent,50));toolbar.RowStyles.Add(new RowStyle(SizeType.Percent,50));
  identityRow=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=new Padding(0)};
  var actionRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=new Padding(0)};
     actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));actionRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
     var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=new Padding(0)};
    // Own ID and password are shown only in the primary window.
    var credentialGroup=CredentialGroup("Ben",Color.FromArgb(220,237,250),OwnCredentialBorder(ownID),OwnCredentialBorder(ownPassword));credentialGroup.Visible=slot==null;
    remoteFields=CredentialGroup("Karşı",Color.FromArgb(223,242,233),remoteID,password);remoteFields.Controls.Add(join);
    full.UseVisualStyleBackColor=false;
    identityRow.Controls.AddRange(new Control[]{credentialGroup,login,signup,accountName,signout});
    actions.Controls.AddRange(new Control[]{remoteFields,allow,full,control,stop,newConnection,imageScale,maintenanceButton,pasteFile,saveFile,cancelFile});
    actionRow.Controls.Add(actions,0,0);actionRow.Controls.Add(status,1,0);actionRow.Controls.Add(connectionRoute,2,0);
    toolbar.Controls.Add(identityRow,0,0);toolbar.Controls.Add(actionRow,0,1);
    var body=new Panel{Dock=DockStyle.Fill};
    InitializeHome();if(slot==null)InitializeMaintenance();InitializeFiles();
    body.Controls.Add(home);screenViewport.Controls.Add(screen);body.Controls.Add(screenViewport);Controls.Add(body);
    versionBar=CreateVersionBar();Controls.Add(versionBar);Controls.Add(toolbar);
   tooltip.SetToolTip(allow,"Karşı taraf ekranınızı görür.");
  tooltip.SetToolTip(full,"Karşı taraf bu oturumda fareyi, klavyeyi, bakım parolası ekranını ve dosya aktarımını kullanabilir.");
  join.Click+=delegate{Invite();};remoteID.KeyDown+=JoinOnEnter;password.KeyDown+=JoinOnEnter;
  remoteID.TextChanged+=GroupPairingInput;password.TextChanged+=GroupPairingInput;
   allow.Click+=delegate{QueueAction("acceptView");};full.Click+=delegate{QueueAction("acceptFull");};
  control.Click+=delegate{QueueAction(current.State=="control"?"revoke":"grant");};stop.Click+=delegate{QueueAction("close");};
     imageScale.Click+=delegate{actualPixels=!actualPixels;LayoutViewerImage();Render(null);screen.Focus();};
    newConnection.Click+=NewConnectionClicked;
    // A left press counts only inside the drawn image area and only while input may be sent.
    // Capture lets the release arrive outside the control, and the whole gesture is queued on
    // release from the start and end points.
    screen.MouseDown+=delegate(object s,MouseEventArgs e){screen.Focus();pendingPointer=null;if(e.Button==MouseButtons.Left&&CanSendInput()){if(screen.ImageArea.Contains(e.Location)){leftPress=e.Location;screen.Capture=true;}}if(e.Button==MouseButtons.Right)QueueMouse(e,"right");};
    screen.MouseUp+=delegate(object s,MouseEventArgs e){if(e.Button!=MouseButtons.Left||!leftPress.HasValue)return;Point start=leftPress.Value;leftPress=null;screen.Capture=false;QueueLeftGesture(start,e.Location);};
   screen.MouseMove+=delegate(object s,MouseEventArgs e){QueuePointer(e);};
   screen.MouseLeave+=delegate{pendingPointer=null;};pointerTimer.Tick+=delegate{SendDirectPointer();};
    // Losing capture drops the recorded press, so no gesture is sent for it.
    screen.MouseCaptureChanged+=delegate{if(!screen.Capture)leftPress=null;};
    screen.MouseWheel+=delegate(object s,MouseEventArgs e){QueueMouse(e,"wheel");};
    // Marking keys as input keys keeps arrows and Tab from moving focus, so they reach KeyDown.
    screen.PreviewKeyDown+=delegate(object s,PreviewKeyDownEventArgs e){if(CanSendInput())e.IsInputKey=true;};
  // Ctrl, Shift and Alt pressed alone are not sent, because they travel as flags on the next key.
  // While input is allowed every key is also suppressed locally.
  screen.KeyDown+=delegate(object s,KeyEventArgs e){if(!CanSendInput())return;if(e.KeyCode!=Keys.ControlKey&&e.KeyCode!=Keys.ShiftKey&&e.KeyCode!=Keys.Menu)Enqueue(new InputEvent{Kind="key",Key=e.KeyValue,Ctrl=e.Control,Alt=e.Alt,Shift=e.Shift});e.Handled=e.SuppressKeyPress=true;};
  timer.Tick+=TimerTick;
  Shown+=async delegate{await Initialize();};
  if(slot==null)SystemEvents.SessionSwitch+=SessionSwitched;
  // A user close on the primary window never exits the app; it is cancelled unless the tray
  // "Çıkış" item set exitRequested. During a call the call is recorded in closeToTrayCall and
  // ended with a "close" action; otherwise the window only hides to the tray.
  // SystemEvents.SessionSwitch is a static event and would keep this form alive if it were not
  // unsubscribed here.
  FormClosing+=delegate(object s,FormClosingEventArgs e){if(slot==null&&e.CloseReason==CloseReason.UserClosing&&!exitRequested){e.Cancel=true;if(InCall){closeToTrayCall=current.CallID;QueueAction("close");}else{HideToTray();}return;}closing=true;timer.Stop();if(slot==null)SystemEvents.SessionSwitch-=SessionSwitched;if(trayNotice!=null)trayNotice.Close();CloseDesktopCompanion();ClearIdentity("Uygulama kapatılıyor.");};
  // Minimizing is handled after the current message through BeginInvoke, and the state is checked
  // again so that a quick restore cancels it. An active view or control session keeps the window
  // minimized next to the desktop companion; any other state hides to the tray. Any resize that is
  // not a minimize records the state to restore and closes the companion.
  if(slot==null){InitializeTray();Resize+=delegate{if(closing||restoringFromTray||!Visible)return;if(WindowState==FormWindowState.Minimized){BeginInvoke((Action)delegate{if(closing||WindowState!=FormWindowState.Minimized)return;if(ActiveSupportSession)UpdateDesktopCompanion();else HideToTray();});return;}windowStateBeforeTray=WindowState;dismissedCompanionCall=null;CloseDesktopCompanion();};}
  FormClosed+=delegate{if(trayIcon!=null)trayIcon.Dispose();if(trayMenu!=null)trayMenu.Dispose();if(maintenanceRSA!=null)maintenanceRSA.Dispose();timer.Dispose();pointerTimer.Dispose();tooltip.Dispose();};
  if(opened==null)Render("Sunucuya bağlanıyor…");else Apply(opened,false);
 }
 private void InitializeTray(){
  trayMenu=new ContextMenuStrip();
  trayMenu.Items.Add("Aç",null,delegate{OpenFromTray();});
  trayMenu.Items.Add("İzin listesi",null,delegate{OpenFromTray();ManageMaintenance();});
  autoMinimize=new ToolStripMenuItem("Bağlantıda otomatik küçült"){CheckOnClick=true};
  trayMenu.Items.Add(autoMinimize);
  trayMenu.Items.Add("Çıkış",null,delegate{ExitApplication();});
  trayIcon=new NotifyIcon{Icon=Icon,Text=Text,ContextMenuStrip=trayMenu,Visible=true};
  trayIcon.MouseClick+=delegate(object s,MouseEventArgs e){if(e.Button==MouseButtons.Left)OpenFromTray();};
  trayIcon.BalloonTipClicked+=delegate{OpenFromTray();};
 }
 private void HideToTray(){
  if(!Visible||restoringFromTray)return;
  // The minimized state is never stored, so a restore returns to the last normal or maximized
  // state.
  if(WindowState!=FormWindowState.Minimized)windowStateBeforeTray=WindowState;
  // While the desktop is shared the window is only minimized, not hidden, and no tray notice is
  // shown.
  if(SharingDesktop){
   WindowState=FormWindowState.Minimized;
   return;
  }
  Hide();string text=Incoming?"Bağlantı isteği onayınızı bekliyor. Tepsiden Aç’ı seçin.":InCall?"Bağlantı oturumu sürüyor.":"Uygulama sistem tepsisinde çalışıyor.";
  ShowTrayNotice(text);
 }
 private void OpenFromTray(){
  if(closing||restoringFromTray)return;
  // Show and WindowState changes below raise Resize. This flag makes that handler and HideToTray
  // ignore them, and finally always clears it.
  restoringFromTray=true;
  try{
   if(trayNotice!=null)trayNotice.Close();
   dismissedCompanionCall=null;CloseDesktopCompanion();
   if(!Visible)Show();
   // WindowState can miss a window minimized outside the form, so IsIconic is also checked. The
   // native restore runs first, then the saved state, such as Maximized, is applied again.
   if(WindowState==FormWindowState.Minimized||IsIconic(Handle)){
    ShowWindow(Handle,SW_RESTORE);
    WindowState=FormWindowState.Normal;
   }
   WindowState=windowStateBeforeTray;
   if(WindowState==FormWindowState.Normal){
    // The window stays where it is while its top strip (at most 32 px high) touches some working
    // area. Otherwise it is centred on the screen under the cursor, so a 530 px wide window on a
    // 1920 px area gets Left = 695. Math.Max keeps a window larger than the area at its left or
    // top edge.
    Rectangle caption=new Rectangle(Left,Top,Width,Math.Min(32,Height));
    if(!Screen.AllScreens.Any(delegate(Screen s){return s.WorkingArea.IntersectsWith(caption);})){
     Rectangle work=Screen.FromPoint(Cursor.Position).WorkingArea;
     Location=new Point(work.Left+Math.Max(0,(work.Width-Width)/2),work.Top+Math.Max(0,(work.Height-Height)/2));
    }
   }
   BringToFront();Activate();
  }finally{restoringFromTray=false;}
 }
 private void ExitApplication(){exitRequested=true;Close();}
 private bool InCall{get{return current!=null&&!string.IsNullOrEmpty(current.CallID);}}
 /// <summary>
 /// A request counts as incoming only on the host side. SharingDesktop leaves it out, so screen
 /// sharing starts only after the request is accepted.
 /// </summary>
 private bool Incoming{get{return InCall&&current.IsHost&&current.State=="request";}}
 private bool ActiveSupportSession{get{return InCall&&(current.State=="view"||current.State=="control");}}
 private bool SharingDesktop{get{return captureAllowed&&InCall&&current.IsHost&&!Incoming;}}
 private bool CanOperateHostUi{get{return SharingDesktop&&current.State=="control"&&inputAllowed;}}
 private static Button ButtonFor(string value){return new Button{Text=value,AutoSize=true,Margin=new Padding(3,2,3,2)};}
 private static Label LabelFor(string text){return new Label{Text=text,AutoSize=true,Margin=new Padding(4,8,3,0)};}
 private static Panel OwnCredentialBorder(TextBox field){
  // The field's own border is removed, and the 1 px padding of this coloured panel draws the
  // border instead.
  Panel border=new Panel{Size=new Size(field.Width,field.PreferredHeight),Margin=field.Margin,Padding=new Padding(1),BackColor=Color.FromArgb(223,145,150),TabStop=false};
  field.BorderStyle=BorderStyle.None;field.AutoSize=false;field.Dock=DockStyle.Fill;
  border.Controls.Add(field);return border;
 }
 }
}
