namespace PeldaTec;

/// <summary>
/// Runs the program around the hidden clipboard form: it is shown through
/// FormHiddenClipboard.SetVisibleCore, which creates its handle and keeps it hidden, and closing
/// it (tray Exit) ends the program.
/// </summary>
public sealed class PeldaTecApplicationContext : ApplicationContext
{
    public PeldaTecApplicationContext()
    {
        // The form is not made MainForm: Mono's message loop stops running timers while a hidden
        // MainForm is attached, so the form's own close ends the loop instead.
        var form = new FormHiddenClipboard();
        form.FormClosed += (_, _) => ExitThread();
        form.Visible = true;
    }
}
