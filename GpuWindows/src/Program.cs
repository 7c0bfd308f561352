/*
 * Entry point that checks the command line, makes sure only one instance runs, and starts the main
 * window. A buyer link comes only as exactly "--buyer-uri <link>"; any other arguments show a
 * warning and exit before anything else runs. A second instance forwards the parsed link to the
 * running one and exits, and the first instance rejects a browser-return link from an earlier
 * session. The link is applied after the main window is shown, and later links arrive through the
 * instance listener.
 */
using System;
using System.Windows.Forms;

namespace GpuWindows
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            BuyerActivationIntent? activation = null;
            // Only the exact two-argument form counts as a link; an IOException thrown while
            // parsing it shows an invalid-link warning and ends the process.
            var requestedUri = args.Length == 2 && args[0] == "--buyer-uri";
            if (requestedUri)
                try { activation = BuyerActivation.Parse(args[1]); }
                catch (System.IO.IOException) { MessageBox.Show("This GPUVerify opening link is invalid. Open your order on AlraTix and choose Open GPUVerify again. No capture or upload started.", "GPUVerify opening link", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (args.Length > 0 && !requestedUri)
            {
                // Never hand a malformed handoff command to the application.
                // Doing so could start a capture/test/upload from a silent
                // fallthrough even though the helper contract had broken.
                MessageBox.Show(
                    "GPUVerify did not recognize these launch options. No test was started.\n\n" +
                    "Open GPUVerify from the Start menu, or run GpuWindows.exe without any arguments.",
                    "GPUVerify launch options",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            using var instance = new BuyerAppActivation(null);
            if (!instance.OwnsInstance)
            {
                // Forward is waited on synchronously; the message appears only when the running
                // instance did not accept the handoff.
                if (!instance.Forward(activation).GetAwaiter().GetResult())
                    MessageBox.Show("GPUVerify is already open. Select its taskbar window to continue. If it is busy, finish or cancel that step before opening another order. No capture or upload started.",
                        "Continue in GPUVerify", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A return link can only be resumed by the instance that started it, so the first
            // instance refuses it rather than opening a new window.
            if (activation?.IsReturn == true)
            {
                MessageBox.Show("That browser return belongs to an earlier app session. Open the order on AlraTix and choose Open GPUVerify to reconnect. No capture or upload started.",
                    "Reconnect your order", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var main = new MainWindow(false, null);
            _ = main.Handle; // Ensure the invoker exists before the listener starts.
            // Links forwarded by later launches are passed to the main window's dispatcher, which
            // is why its handle is created on the line above.
            instance.Listen(intent => main.DispatchBuyerActivation(intent));
            if (activation is not null)
            {
                // The startup link is applied only once the window is shown, not before the
                // message loop starts.
                main.Shown += delegate { main.AcceptBuyerActivation(activation); };
            }
            Application.Run(main);
        }
    }
}
