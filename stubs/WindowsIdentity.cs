// Stand-in for System.Security.Principal.WindowsIdentity, built into the app only off Windows:
// Mono's WindowsIdentity.User throws NotImplementedException. SingleInstance only needs a value
// that names the signed-in user, so the user's login name stands in for the SID.
using System;

namespace Garlavex
{
    internal sealed class WindowsIdentity : IDisposable
    {
        internal sealed class Identifier { internal string Value { get; set; } }

        internal Identifier User { get; private set; }

        internal static WindowsIdentity GetCurrent() { return new WindowsIdentity { User = new Identifier { Value = Environment.UserName } }; }

        public void Dispose() { }
    }
}
