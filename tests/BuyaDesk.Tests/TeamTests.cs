using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Garlavex.Relay;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// Team sub-users and extra connection windows, both unlocked by a plan that only the test's
    /// own stand-in call sets.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class TeamTests : RelayFixture
    {
        static TeamInfo Team(SupportForm form) { return Harness.Get<TeamInfo>(form, "team"); }
        static Button TeamButton(SupportForm form) { return Harness.Get<Button>(form, "teamButton"); }

        /// <summary>
        /// The outer handler takes only the team dialog, and the inner one excludes it. This way
        /// the dialog that the pressed button opens goes to fill.
        /// </summary>
        static void InTeamDialog(string button, string inner, System.Action<Form> fill)
        {
            Harness.Answer("BT ekibi", dialog =>
            {
                Harness.Answer(inner, fill, form => !(form is TeamMembersDialog));
                // Kaldır acts on the selected member, so the first one is selected before the
                // press.
                if (button == "Kaldır") ((ListBox)Harness.Descendants(dialog).Single(control => control is ListBox)).SelectedIndex = 0;
                Harness.Press(dialog, button);
            }, form => form is TeamMembersDialog);
        }

        [Test]
        public void AnOwnerCreatesAndInvitesTheInviteeAcceptsAndLeavesAndTheOwnerRemoves()
        {
            SupportForm owner = Registered(), invitee = Registered();
            AccountTests.SignUp(relay, owner, "sahip@example.com");
            AccountTests.SignUp(relay, invitee, "uye@example.com");
            // The pro2 plan gives the owner a team with room for three. The invitee, who has no
            // plan, gets no team button.
            Harness.StandIn(relay, "/stand-in/plan?user=sahip@example.com&plan=pro2");
            Assert.That(Harness.Until(() => TeamButton(owner).Visible && Team(owner).Capacity == 3), Is.True, "no team for the plan");
            Assert.That(TeamButton(invitee).Visible, Is.False, "no team without a plan");
            InTeamDialog("Yeni kullanıcı oluştur", "Alt kullanıcı oluştur", dialog =>
            {
                Harness.Get<TextBox>(dialog, "value").Text = "alt@example.com";
                Harness.Get<TextBox>(dialog, "displayName").Text = "Alt";
                Harness.Get<TextBox>(dialog, "password").Text = AccountTests.Password;
                Harness.Press(dialog, "Oluştur");
            });
            TeamButton(owner).PerformClick();
            Assert.That(Harness.Until(() => Harness.Notice(owner) == "Alt kullanıcı oluşturuldu ve ekibe eklendi."), Is.True, Harness.Notice(owner));
            InTeamDialog("Mevcut kullanıcıyı ekle", "Mevcut kullanıcıyı ekle", dialog =>
            {
                Harness.Get<TextBox>(dialog, "value").Text = "uye@example.com";
                Harness.Press(dialog, "Ekle");
            });
            TeamButton(owner).PerformClick();
            Assert.That(Harness.Until(() => Harness.Notice(owner) == "Mevcut kullanıcı ekibe eklendi."), Is.True, Harness.Notice(owner));
            // A created sub-user is a member at once. An existing user stays pending until they
            // accept the invite.
            Assert.That(Team(owner).Members.Select(member => member.ToString()), Is.EquivalentTo(new[] { "alt@example.com · Üye", "uye@example.com · Davet bekliyor" }));
            Assert.That(Harness.Until(() => TeamButton(invitee).Visible && TeamButton(invitee).Text == "Ekip daveti"), Is.True, "the invite did not arrive");
            Harness.Answer("Ekip daveti", dialog => dialog.DialogResult = DialogResult.Yes);
            TeamButton(invitee).PerformClick();
            Assert.That(Harness.Until(() => Team(invitee).Accepted && TeamButton(invitee).Text == "BT ekibim"), Is.True);
            // After accepting, the member reports the team's plan in place of their own.
            Assert.That(Team(invitee).Plan, Is.EqualTo("pro2"), "a member works under the team's plan");
            Harness.Answer("BT ekibinden ayrıl", dialog => dialog.DialogResult = DialogResult.Yes);
            TeamButton(invitee).PerformClick();
            // Leaving clears the member's owner and drops the owner's list to one member.
            Assert.That(Harness.Until(() => string.IsNullOrEmpty(Team(invitee).Owner)), Is.True);
            Assert.That(Harness.Until(() => Team(owner).Members.Length == 1), Is.True);
            // The removal is confirmed in a nested "BT ekibi" dialog, answered Yes.
            InTeamDialog("Kaldır", "BT ekibi", dialog => dialog.DialogResult = DialogResult.Yes);
            TeamButton(owner).PerformClick();
            Assert.That(Harness.Until(() => Team(owner).Members.Length == 0), Is.True);
        }

        [Test]
        public void ExtraWindowsFollowThePlanConnectOnTheirOwnAndCloseAtSignOut()
        {
            SupportForm host = Registered(), other = Registered(), viewer = Registered();
            AccountTests.SignUp(relay, viewer, "cok@example.com");
            CallTests.Connect(viewer, host, "allow");
            var button = Harness.Get<Button>(viewer, "newConnection");
            Assert.That(Harness.Until(() => Harness.Get<Reply>(viewer, "current").State == "view"), Is.True);
            // Without a plan, the limit is one window and the extra-window button stays hidden.
            // pro2 raises the limit to two, and pro3 raises it to four.
            Assert.That(Harness.Call(viewer, "ConnectionWindowLimit"), Is.EqualTo(1));
            Assert.That(button.Visible, Is.False, "no extra window without a plan");
            Harness.StandIn(relay, "/stand-in/plan?user=cok@example.com&plan=pro2");
            Assert.That(Harness.Until(() => button.Visible && button.Enabled), Is.True);
            Assert.That(Harness.Call(viewer, "ConnectionWindowLimit"), Is.EqualTo(2));
            button.PerformClick();
            var windows = Harness.Get<List<SupportForm>>(viewer, "additionalWindows");
            Assert.That(Harness.Until(() => windows.Count == 1), Is.True, "no extra window opened");
            SupportForm extra = windows[0];
            // The primary window plus one extra reaches pro2's limit of two, so the button turns
            // off.
            Assert.That(Harness.Until(() => !button.Enabled), Is.True, "pro2 allows one extra window");
            // The extra window connects to a different host on its own, separately from the
            // primary call.
            CallTests.Connect(extra, other, "allow");
            Assert.That(Harness.Until(() => Harness.Get<RemoteScreen>(extra, "screen").Image != null), Is.True, "the extra window sees no screen");
            Harness.StandIn(relay, "/stand-in/plan?user=cok@example.com&plan=pro3");
            Assert.That(Harness.Until(() => button.Enabled && (int)Harness.Call(viewer, "ConnectionWindowLimit") == 4), Is.True);
            // The call is stopped first, because the sign-out button shows only outside a call.
            Harness.Get<Button>(viewer, "stop").PerformClick();
            Assert.That(Harness.Until(() => Harness.Get<Button>(viewer, "signout").Visible), Is.True);
            Harness.Get<Button>(viewer, "signout").PerformClick();
            // Signing out closes every extra window and ends its call on the far side too.
            Assert.That(Harness.Until(() => windows.Count == 0 && !Harness.Get<bool>(other, "InCall")), Is.True, "sign-out leaves the extra window open");
        }
    }
}
