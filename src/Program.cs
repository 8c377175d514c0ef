using System;
using System.Windows.Forms;

namespace Garlavex
{
    internal static class Program
    {
        /// <summary>
        /// The update helper (--apply-update) only swaps the EXE and ends. The new copy
        /// (--finish-update) signals the helper and then starts as usual, with no arguments.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == PortableUpdate.ApplyMode) { PortableUpdate.Apply(args); return; }
            if (args.Length > 0 && args[0] == PortableUpdate.FinishMode) { PortableUpdate.Finish(args); args = new string[0]; }
            // Before any type that touches WebView2 is loaded.
            DirectRuntime.Register();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            RelayApi api;
            try { api = new RelayApi(args); }
            catch (ArgumentException error) { MessageBox.Show(error.Message, "BuyaDesk", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Application.Run(new SupportForm(api));
        }
    }
}
