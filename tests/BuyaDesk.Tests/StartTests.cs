using System.Windows.Forms;
using Garlavex.Relay;
using NUnit.Framework;

namespace Garlavex.Tests
{
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class StartTests
    {
        [Test]
        public void StartRegistersAndShowsOwnIdAndPassword()
        {
            using (var relay = new RelayServer(0))
            {
                // The form must exit even when an assertion fails, and before the relay is
                // disposed.
                SupportForm form = Harness.Open(relay);
                try
                {
                    var ownID = Harness.Get<TextBox>(form, "ownID");
                    var ownPassword = Harness.Get<TextBox>(form, "ownPassword");
                    Assert.That(Harness.Until(() => ownID.Text.Length > 0), Is.True, "no ID from the relay");
                    // The ID and the password are each two groups of four capital letters or
                    // digits, for example "AB12 CD34".
                    Assert.That(ownID.Text, Does.Match("^[A-Z0-9]{4} [A-Z0-9]{4}$"));
                    Assert.That(ownPassword.Text, Does.Match("^[A-Z0-9]{4} [A-Z0-9]{4}$"));
                    Assert.That(Harness.Get<Label>(form, "status").Text, Does.StartWith("Hazır"));
                }
                finally { Harness.Exit(form); }
            }
        }
    }
}
