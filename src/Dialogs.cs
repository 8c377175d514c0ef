/*
 * Holds the small modal forms and data types used for sign-in, team management, maintenance
 * access, updates and on-screen notices. Each dialog reports its outcome through DialogResult, and
 * the caller reads the entered values or chosen action from its properties after ShowDialog
 * returns. TeamMembersDialog opens InputDialog for its add and create actions.
 * MaintenanceCredential objects appear directly as list entries in MaintenanceGrantsDialog.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Garlavex {
    /// <summary>
    /// Serves plain text entry, login, registration and pairing-code entry depending on the
    /// constructor flags; a field is added to the layout only when its flag is set.
    /// </summary>
    sealed class InputDialog:Form{
        internal bool RememberDevice{get{return remember.Checked;}}
        /// <summary>
        /// True only while the password box shows the remembered placeholder, so Password then
        /// holds that placeholder rather than a typed password.
        /// </summary>
        internal bool UsesRememberedLogin{get{return password.ReadOnly&&remember.Checked;}}
        /// <summary>
        /// The constructor clears and disables the automatic box whenever remember is unchecked,
        /// and this property repeats that rule.
        /// </summary>
        internal bool AutoSignIn{get{return remember.Checked&&automatic.Checked;}}
        internal string Value{get{return value.Text;}}
        internal string Password{get {return password.Text;}}
        internal string DisplayName{get{return displayName.Text;}}
        private readonly TextBox value=new TextBox{Dock=DockStyle.Top};
        /// <summary>
        /// MaxLength limits characters, not bytes; for new passwords the 128 UTF-8 byte limit is
        /// checked separately by ValidNewPassword.
        /// </summary>
        private readonly TextBox password=new TextBox{Dock=DockStyle.Top,UseSystemPasswordChar=true,MaxLength=128};
        private readonly TextBox displayName=new TextBox{Dock=DockStyle.Top,MaxLength=80};
        private readonly CheckBox remember=new CheckBox{Text="Bu bilgisayarda 30 gün hatırla",AutoSize=true};
        private readonly CheckBox automatic=new CheckBox{Text="Açılışta otomatik giriş yap",AutoSize=true};
        internal InputDialog(string title,string name,string initial,bool secret,int limit,bool asksForPassword=false,bool registering=false,string submitText=null,bool offerRemember=false,bool hasRememberedLogin=false,bool autoSignIn=false,bool groupPairing=false){Text=title;FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;MinimizeBox=MaximizeBox=false;AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",9F);ClientSize=new Size(345,registering?230:offerRemember?245:asksForPassword?170:125);TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,AutoSize=true,Padding=new Padding(12)};value.MaxLength=limit;value.Text=initial??"";value.UseSystemPasswordChar=secret;if(groupPairing){value.TextChanged+=SupportForm.GroupPairingInput;value.KeyDown+=SupportForm.SkipPairingSeparator;}layout.Controls.Add(new Label{Text=name,AutoSize=true});layout.Controls.Add(value);if(registering){layout.Controls.Add(new Label{Text="İsim",AutoSize=true});layout.Controls.Add(displayName);}if(asksForPassword){layout.Controls.Add(new Label{Text=registering?"Parola (en az 6 karakter)":"Parola",AutoSize=true});layout.Controls.Add(password);}if(offerRemember){remember.Checked=hasRememberedLogin;automatic.Checked=autoSignIn;automatic.Enabled=remember.Checked;Action showRemembered=delegate{bool saved=hasRememberedLogin&&remember.Checked&&string.Equals(value.Text.Trim(),initial,StringComparison.OrdinalIgnoreCase);if(saved)password.Text="********";else if(password.ReadOnly)password.Clear();password.ReadOnly=saved;automatic.Enabled=remember.Checked;if(!remember.Checked)automatic.Checked=false;};remember.CheckedChanged+=delegate{showRemembered();};value.TextChanged+=delegate{showRemembered();};showRemembered();layout.Controls.Add(remember);layout.Controls.Add(automatic);if(hasRememberedLogin)layout.Controls.Add(new Label{Text="Bu bilgisayar hatırlanıyor.",AutoSize=true});}else{remember.Dispose();automatic.Dispose();}FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Top,FlowDirection=FlowDirection.RightToLeft};Button accept=new Button{Text=submitText??(registering?"Kayıt ol":asksForPassword?"Giriş yap":"Tamam"),DialogResult=DialogResult.OK,AutoSize=true};if(registering){Label feedback=new Label{AutoSize=true,ForeColor=Color.DarkRed};layout.Controls.Add(feedback);accept.Click+=delegate{if(Value.Trim().IndexOf('@')<=0)feedback.Text="E-posta adresini kontrol edin.";else if(DisplayName.Trim().Length==0)feedback.Text="İsim girin.";else if(!ValidNewPassword(Password))feedback.Text="En az 6 karakter, 1 büyük harf, 1 küçük harf ve 1 rakam.\nÜst sınır 128 UTF-8 bayt.";else return;DialogResult=DialogResult.None;};}Button cancel=new Button{Text="Vazgeç",DialogResult=DialogResult.Cancel,AutoSize=true};actions.Controls.AddRange(new Control[]{accept,cancel});layout.Controls.Add(actions);Controls.Add(layout);AcceptButton=accept;CancelButton=cancel;ActiveControl=value;}
        /// <summary>
        /// Counts code points rather than UTF-16 units: it skips the second half of each surrogate
        /// pair and rejects a lone surrogate. It then needs a count of at least six plus an
        /// uppercase letter, a lowercase letter and a digit. Example: "Abcde1" passes with count 6,
        /// and "abcde1" fails for lack of an uppercase letter. Any value over 128 UTF-8 bytes fails
        /// before the loop runs.
        /// </summary>
        private static bool ValidNewPassword(string value){if(Encoding.UTF8.GetByteCount(value)>128)return false;bool u=false,l=false,d=false;int count=0;for(int i=0;i<value.Length;i++){u|=char.IsUpper(value,i);l|=char.IsLower(value,i);d|=char.IsDigit(value,i);if(char.IsSurrogatePair(value,i))i++;else if(char.IsSurrogate(value,i))return false;count++;}return count>=6&&u&&l&&d;}
    }
    sealed class FilePacket { public string ID{get;set;} public string Name{get;set;} public string State{get;set;} public string Data{get;set;} public long Size{get;set;} public long Offset{get;set;} public bool Outgoing{get;set;} }
    /// <summary>
    /// The returned text is what the team ListBox shows for each entry, so pending invitations look
    /// different from accepted members.
    /// </summary>
    sealed class TeamMember { public string Username{get;set;} public bool Accepted{get;set;} public override string ToString(){return Username+(Accepted?" · Üye":" · Davet bekliyor");}}
    /// <summary>
    /// Members may be null, and TeamMembersDialog treats that as an empty team. The dialog compares
    /// the member count with Capacity to decide whether adding is offered.
    /// </summary>
    sealed class TeamInfo { public string Owner{get;set;} public string Plan{get;set;} public bool Accepted{get;set;} public int Capacity{get;set;} public TeamMember[] Members{get;set;}}
    /// <summary>
    /// Changes nothing itself. Each button records an Action code ("teamAddExisting", "teamCreate"
    /// or "teamRemove") with the fields it needs and closes with OK, so the caller must read Action
    /// after OK. Add and create are enabled only while the member count is below Capacity; for
    /// example, 3 of 3 disables both. Remove asks for confirmation with No as the default. entries
    /// is added first so the filled list takes the space the docked bars leave.
    /// </summary>
    sealed class TeamMembersDialog:Form{internal string Action{get;private set;}internal string Username{get;private set;}internal string DisplayName{get;private set;}internal string Password{get;private set;}private readonly ListBox entries=new ListBox{Dock=DockStyle.Fill,IntegralHeight=false};internal TeamMembersDialog(TeamInfo team){Text="BT ekibi";StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;ShowInTaskbar=false;MaximizeBox=MinimizeBox=false;AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(535,250);TeamMember[] members=team.Members??new TeamMember[0];foreach(TeamMember member in members)entries.Items.Add(member);Label header=new Label{Text="Alt kullanıcılar · "+members.Length+" / "+team.Capacity,Dock=DockStyle.Top,Height=28,Padding=new Padding(8,5,0,0)};FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=42,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(5)};Button close=new Button{Text="Kapat",AutoSize=true,DialogResult=DialogResult.Cancel},remove=new Button{Text="Kaldır",AutoSize=true,Enabled=false},create=new Button{Text="Yeni kullanıcı oluştur",AutoSize=true,Enabled=members.Length<team.Capacity},addExisting=new Button{Text="Mevcut kullanıcıyı ekle",AutoSize=true,Enabled=create.Enabled};addExisting.Click+=delegate{using(InputDialog dialog=new InputDialog("Mevcut kullanıcıyı ekle","Hesabın e-posta adresi","",false,254,false,false,"Ekle")){if(dialog.ShowDialog(this)!=DialogResult.OK)return;Action="teamAddExisting";Username=dialog.Value.Trim();DialogResult=DialogResult.OK;}};entries.SelectedIndexChanged+=delegate{remove.Enabled=entries.SelectedItem is TeamMember;};create.Click+=delegate{using(InputDialog dialog=new InputDialog("Alt kullanıcı oluştur","E-posta","",false,254,true,true,"Oluştur")){if(dialog.ShowDialog(this)!=DialogResult.OK)return;Action="teamCreate";Username=dialog.Value.Trim();DisplayName=dialog.DisplayName.Trim();Password=dialog.Password;DialogResult=DialogResult.OK;}};remove.Click+=delegate{TeamMember selected=entries.SelectedItem as TeamMember;if(selected==null||MessageBox.Show(this,selected.Username+" ekipten kaldırılsın mı?","BT ekibi",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;Action="teamRemove";Username=selected.Username;DialogResult=DialogResult.OK;};actions.Controls.AddRange(new Control[]{close,remove,create,addExisting});Controls.Add(entries);Controls.Add(header);Controls.Add(actions);CancelButton=close;}}
    /// <summary>
    /// Stores a random 16-byte salt and a 32-byte PBKDF2-SHA256 hash made with 600000 iterations,
    /// both as Base64. Matches rejects stored values that decode to any other length, re-derives
    /// the hash with the same salt and iteration count, and ORs the XOR of every byte pair. The
    /// loop therefore always covers all 32 bytes instead of stopping at the first mismatch.
    /// </summary>
    sealed class MaintenanceCredential{ public long AccountId{get;set;} public string Username{get;set;} public string Salt{get;set;} public string Hash{get;set;} const int Iterations=600000; internal static MaintenanceCredential Create(long accountId,string name,string password){byte[] salt=new byte[16];using(
 RandomNumberGenerator rng=RandomNumberGenerator.Create())rng.GetBytes(salt);using(Rfc2898DeriveBytes bytes=new Rfc2898DeriveBytes(password,salt,Iterations,HashAlgorithmName.SHA256))return new MaintenanceCredential{AccountId=accountId,Username=name,Salt=Convert.ToBase64String(salt),Hash=Convert.ToBase64String(bytes.GetBytes(32))};}internal bool Matches(string password){byte[] salt=Convert.FromBase64String(Salt),hash=Convert.FromBase64String(Hash);if(salt.Length!=16||hash.Length!=32)return false;using(Rfc2898DeriveBytes bytes=new Rfc2898DeriveBytes(password,salt,Iterations,HashAlgorithmName.SHA256)){byte[] actual=bytes.GetBytes(hash.Length);int differences=0;for(int i=0;i<hash.Length;i++)differences|=hash[i]^actual[i];return differences==0;}}public override string ToString(){return Username;}}
    /// <summary>
    /// Used both to set a maintenance password and to enter one when requesting access; the setting
    /// flag switches the explanatory text, the button caption and the validation.
    /// </summary>
    sealed class MaintenancePasswordDialog:Form{internal string Password{get{return password.Text;}}
/// <summary>
/// Send has no DialogResult, so the form closes with OK only when its click handler passes
/// validation. Both modes cap the password at 128 UTF-8 bytes. Setting needs at least six text
/// elements as StringInfo counts them, so a base letter plus a combining mark counts once. A
/// request only needs a non-empty value; for example, "abcde" is rejected when setting but accepted
/// for a request.
/// </summary>
private readonly TextBox password=new TextBox{UseSystemPasswordChar=true,MaxLength=128,Dock=DockStyle.Fill};internal MaintenancePasswordDialog(string caption,string account,bool setting){Text=caption;StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;ShowInTaskbar=false;MinimizeBox=MaximizeBox=false;ClientSize=new Size(490,200);TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,Padding=new Padding(15)};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,25));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,29));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,25));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.Controls.Add(new Label{AutoSize=true,Text=account,AutoEllipsis=true},0,0);layout.Controls.Add(password,0,1);layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text=setting?"Yalnızca bu hesap bakım isteği gönderebilir. Her oturum için onay gerekir. İzni Bakım izinleri listesinden kaldırabilirsiniz.":"Bakım parolası doğru olsa bile bağlantı, cihaz sahibinin oturum onayından sonra açılır."},0,2);Label feedback=new Label{AutoSize=true,ForeColor=Color.DarkRed};layout.Controls.Add(feedback,0,3);FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};Button cancel=new Button{Text="Vazgeç",AutoSize=true,DialogResult=DialogResult.Cancel};Button send=new Button{Text=setting?"Kaydet":"İstek gönder",AutoSize=true};send.Click+=delegate{int bytes=Encoding.UTF8.GetByteCount(Password);if(bytes>128||(setting?new System.Globalization.StringInfo(Password).LengthInTextElements<6:bytes==0)){feedback.Text=bytes>128?"Parola en fazla 128 UTF-8 bayt olabilir.":(setting?"En az 6 karakter girin. Karakter türü serbesttir.":"Geçerli bakım parolasını girin.");return;}DialogResult=DialogResult.OK;};actions.Controls.AddRange(new Control[]{cancel,send});layout.Controls.Add(actions,0,4);Controls.Add(layout);CancelButton=cancel;AcceptButton=send;ActiveControl=password;}}
    /// <summary>
    /// When canRevoke is true and rows is non-empty, adds a revoke button that is enabled once an
    /// item is selected and closes with OK; the caller then reads Selected. With no rows, the list
    /// is hidden behind a centered message.
    /// </summary>
    sealed class MaintenanceGrantsDialog:Form{internal MaintenanceCredential Selected{get{return list.SelectedItem as MaintenanceCredential;}}private readonly ListBox list=new ListBox{Dock=DockStyle.Fill};internal MaintenanceGrantsDialog(MaintenanceCredential[] rows,bool canRevoke){Text="Bakım parolası izinleri";StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;ShowInTaskbar=false;ClientSize=new Size(400,200);list.Items.AddRange(rows);FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=40,FlowDirection=FlowDirection.RightToLeft};Button close=new Button{Text="Kapat",DialogResult=DialogResult.Cancel,AutoSize=true};actions.Controls.Add(close);if(canRevoke&&rows.Length>0){Button revoke=new Button{Text="İzni kaldır",Enabled=false,DialogResult=DialogResult.OK,AutoSize=true};list.SelectedIndexChanged+=delegate{revoke.Enabled=Selected!=null;};actions.Controls.Add(revoke);}Controls.Add(list);if(rows.Length==0){list.Visible=false;Controls.Add(new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Text="Kayıtlı bakım izni yok."});}Controls.Add(actions);CancelButton=close;}}
    sealed class UpdateManifest{public string Version{get;set;} public string Sha256{get;set;} public long Size{get;set;} internal string FileName{get{return "BuyaDesk "+Version+".exe";}}internal bool IsNewerThan(System.Version installed){System.Version value;return System.Version.TryParse(Version,out value)&&value.Revision==-1&&value.Build>=0&&Version==value.ToString(3)&&value>new System.Version(installed.Major,installed.Minor,installed.Build)&&Size>0&&Size<=52428800&&Sha256!=null&&System.Text.RegularExpressions.Regex.IsMatch(Sha256,@"\A[0-9a-fA-F]{64}\z");}}
    sealed class RememberedLogin{public string Username{get;set;} public string Key{get;set;} public long Expires{get;set;} public bool Automatic{get;set;}}
    /// <summary>
    /// Draws a 24-pixel icon in the work area's bottom-right corner without taking focus or mouse
    /// input. The extended styles make it layered, click-through, non-activating and a tool window,
    /// and its near-black background is the TransparencyKey. AlignToCorner keeps the window from
    /// starting left of or above the work area, and it runs again on Shown using the size at that
    /// point.
    /// </summary>
    sealed class SessionIndicator:Form{private const int IconSize=24,Layered=0x00080000,TransparentForInput=0x20,NoActivate=0x08000000,ToolWindow=0x80;private readonly Icon sessionIcon;internal SessionIndicator(Icon icon,Rectangle workArea){sessionIcon=icon;FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;AutoScaleMode=AutoScaleMode.None;ClientSize=new Size(IconSize,IconSize);BackColor=Color.FromArgb(1,0,1);TransparencyKey=BackColor;AlignToCorner(workArea);Shown+=delegate{AlignToCorner(workArea);};}protected override bool ShowWithoutActivation{get{return true;}}protected override CreateParams CreateParams{get{CreateParams value=base.CreateParams;value.ExStyle|=Layered|TransparentForInput|NoActivate|ToolWindow;return value;}}protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.DrawIcon(sessionIcon,new Rectangle(ClientSize.Width-IconSize,ClientSize.Height-IconSize,IconSize,IconSize));}private void AlignToCorner(Rectangle area){Location=new Point(Math.Max(area.Left,area.Right-Width),Math.Max(area.Top,area.Bottom-Height));}}
    /// <summary>
    /// Shows a topmost, non-activating message 12 pixels in from the work area's bottom-right
    /// corner. It closes on the first tick of a 1000 ms timer that starts when the form is shown,
    /// and the timer is disposed when the form closes.
    /// </summary>
    sealed class TrayNotice:Form{internal TrayNotice(string message,Rectangle workArea){Text="BuyaDesk";FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;StartPosition=FormStartPosition.Manual;AutoScaleMode=AutoScaleMode.Dpi;BackColor=Color.FromArgb(241,245,249);ClientSize=new Size(360,62);Location=new Point(workArea.Right-Width-12,workArea.Bottom-Height-12);Controls.Add(new Label{Dock=DockStyle.Fill,Padding=new Padding(12,6,12,6),TextAlign=ContentAlignment.MiddleLeft,Text=message});Timer timeout=new Timer{Interval=1000};timeout.Tick+=delegate{Close();};Shown+=delegate{timeout.Start();};FormClosed+=delegate{timeout.Dispose();};}protected override bool ShowWithoutActivation{get{return true;}}protected override CreateParams CreateParams{get{const int noActivate=0x08000000,toolWindow=0x00000080;CreateParams value=base.CreateParams;value.ExStyle|=noActivate|toolWindow;return value;}}}
}
