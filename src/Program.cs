/*
 * Runs Velopack's startup hook, initializes Windows Forms, hooks clipboard-history cleanup to
 * process exit, then runs the application context.
 */
using System.Windows.Forms;

namespace PeldaTec;

internal static class Program
{
  [STAThread]
  static void Main()
  {
    Velopack.VelopackApp.Build().Run();
    ApplicationConfiguration.Initialize();
    AppDomain.CurrentDomain.ProcessExit += static (_, _) => ClipboardHistoryStore.DeleteHistoryFilesIfConfigured();
    Application.Run(new PeldaTecApplicationContext());
  }
}
