/*
 * Adds two SSMS menu commands: one reformats the active SQL editor text and one opens the settings
 * dialog. InitializeAsync registers both commands on the UI thread and keeps the DTE automation
 * object that the handlers use later. Formatting works on the current stream selection, or on the
 * whole document when nothing is selected. The result is checked against the original full text
 * before the editor is touched, and the edit is then applied as one undo step. Every handler
 * catches its own exceptions and shows them in a warning message box instead of letting them reach
 * SSMS.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using SqlFormatter.Core;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace SqlFormatter.Ssms;

[PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
[ProvideMenuResource("Menus.ctmenu", 2)]
[Guid("0598be85-fab1-4585-8ec5-b7e89c4ef6af")]
public sealed class FormatterPackage : AsyncPackage
{
    private readonly SettingsStore store = new(null);
    private readonly SqlFormattingService formatter = new();
    private DTE? dte;
    protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
    {
        // DTE and the menu command service are used from the UI thread, so initialization switches
        // there before querying them.
        await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
        dte = await GetServiceAsync(typeof(DTE)) as DTE ?? throw new InvalidOperationException("Редактор SSMS недоступен.");
        if (await GetServiceAsync(typeof(IMenuCommandService)) is not OleMenuCommandService commands)
        { throw new InvalidOperationException("Служба команд SSMS недоступна."); }
        Guid commandSet = new("ba6ceade-62a7-4896-9d7d-b327e4f332a4");
        var format = new OleMenuCommand((_, _) => FormatSql(), new CommandID(commandSet, 256));
        // SSMS raises this before showing the command, so Format is enabled only while the active
        // document passes IsSqlDocument.
        format.BeforeQueryStatus += (_, _) => { ThreadHelper.ThrowIfNotOnUIThread(); format.Enabled = IsSqlDocument(); };
        commands.AddCommand(format);
        commands.AddCommand(new OleMenuCommand((_, _) => ShowSettings(), new CommandID(commandSet, 257)));
    }
    private bool IsSqlDocument()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        // Either a .sql extension or a language of SQL is enough. A COMException from querying the
        // active document counts as not SQL.
        try
        {
            Document? document = dte?.ActiveDocument;
            return document is not null && (string.Equals(System.IO.Path.GetExtension(document.Name), ".sql", StringComparison.OrdinalIgnoreCase)
                || string.Equals(document.Language, "SQL", StringComparison.OrdinalIgnoreCase));
        }
        catch (COMException) { return false; }
    }
    private void FormatSql()
    {
        ThreadHelper.ThrowIfNotOnUIThread(); bool opened = false;
        try
        {
            if (!IsSqlDocument()) return;
            if (dte!.ActiveDocument.Object("TextDocument") is not TextDocument doc) return;
            TextSelection selection = doc.Selection;
            // Box selections are rejected by throwing, which the catch below turns into a message
            // box.
            if (selection.Mode == vsSelectionMode.vsSelectionModeBox) throw new InvalidOperationException("Для форматирования используйте обычное выделение вместо прямоугольного.");
            bool hasSelection = !selection.IsEmpty;
            EditPoint front = doc.StartPoint.CreateEditPoint();
            string fullText = front.GetText(doc.EndPoint);
            string text = hasSelection ? selection.Text : fullText;
            if (string.IsNullOrWhiteSpace(text)) return;
            string formatted = formatter.Format(text, store.Load());
            // For a selection, before and after hold the document text around it, so before +
            // formatted + after is the whole document as it would be after the edit.
            string before = hasSelection ? front.GetText(selection.TopPoint) : "";
            string after = hasSelection ? selection.BottomPoint.CreateEditPoint().GetText(doc.EndPoint) : "";
            if (hasSelection)
            {
                // The selection's own leading and trailing whitespace is kept around the trimmed
                // result. For example, "  select 1\n" has 2 leading and 1 trailing characters, so
                // the output becomes "  " + trimmed output + "\n".
                int leadingWhitespace = text.Length - text.TrimStart().Length;
                int trailingWhitespace = text.Length - text.TrimEnd().Length;
                formatted = text.Substring(0, leadingWhitespace) + formatted.Trim() + (trailingWhitespace > 0 ? text.Substring(text.Length - trailingWhitespace) : "");
            }
            // This runs on the complete would-be document before any change. If it throws,
            // ShowError reports it and the editor stays untouched.
            formatter.VerifyEquivalent(fullText, before + formatted + after);
            if (text == formatted) return;
            // An undo context is opened only when none is open, and the finally block closes it
            // only if this method opened it. The replacement then undoes as one step without
            // closing an outer context.
            if (!dte.UndoContext.IsOpen) { dte.UndoContext.Open("Форматирование SQL", false); opened = true; }
            // With no selection, everything is selected so that Insert replaces the whole
            // document.
            if (!hasSelection) selection.SelectAll();
            selection.Insert(formatted, (int)vsInsertFlags.vsInsertFlagsContainNewText);
        }
        catch (Exception ex) { ShowError(ex); }
        finally { if (opened) dte!.UndoContext.Close(); }
    }
    private void ShowSettings()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        try
        {
            // If loading the settings fails, the error is shown and the dialog still opens with
            // default options.
            FormattingOptions options; try { options = store.Load(); } catch (Exception ex) { ShowError(ex); options = new(); }
            SettingsWindow window = new(options, store);
            // Setting the owner to the SSMS main window handle keeps the modal dialog attached to
            // SSMS.
            if (dte is not null) new System.Windows.Interop.WindowInteropHelper(window).Owner = dte.MainWindow.HWnd;
            window.ShowDialog();
        }
        catch (Exception ex) { ShowError(ex); }
    }
    private static void ShowError(Exception ex) => System.Windows.MessageBox.Show(ex.Message, "SQL Formatter", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
}
