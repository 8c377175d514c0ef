/*
 * Builds a fixed-size modal allow/deny prompt whose answer comes back through DialogResult: the
 * allow button returns Yes and the deny button returns No.
 */
using System; using System.Drawing; using System.Windows.Forms;
namespace Garlavex {
/// <summary>
/// Deny is both the cancel button and the initially focused control, so Escape or an immediate
/// Enter answers No; no AcceptButton is set.
/// </summary>
sealed class ConsentDialog:Form{internal ConsentDialog(string title,string message){Text=title;StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;ShowInTaskbar=false;MinimizeBox=MaximizeBox=false;AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",9F);ClientSize=new Size(460,150);Label text=new Label{Dock=DockStyle.Fill,Padding=new Padding(16),Text=message};FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=43,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(6)};Button deny=new Button{Text="Vazgeç",DialogResult=DialogResult.No,AutoSize=true};Button accept=new Button{Text="İzin ver",DialogResult=DialogResult.Yes,AutoSize=true};actions.Controls.AddRange(new Control[]{deny,accept});Controls.Add(text);Controls.Add(actions);CancelButton=deny;ActiveControl=deny;}}
}
