/*
 * The window drives a background worker through JSON commands and mirrors the job queue the worker
 * reports. The constructor loads the language and appearance settings and subscribes to the
 * worker's events, and WindowLoaded starts the worker. Receive applies snapshot, settings, job,
 * notice and fatal messages to Jobs and byId, then RefreshSummary recomputes the counts and button
 * states. Button handlers turn clicks into commands through Send, which drops them until a
 * snapshot has set ready. Guard flags stop handlers from echoing changes the code makes itself,
 * and closing waits for the worker to stop before the window really closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Microsoft.Win32;

namespace RiperLab;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set true only by a snapshot message and false on a worker failure or fatal message; it gates
    /// Send and most buttons.
    /// </summary>
    private bool ready;
    /// <summary>
    /// True while code writes ConcurrencyBox, so ConcurrencyChanged does not send the value back to
    /// the worker as a settings command.
    /// </summary>
    private bool updating;
    /// <summary>
    /// closing marks that shutdown has begun; closed marks that the worker has stopped and the next
    /// Close may go through.
    /// </summary>
    private bool closing;
    private bool closed;
    /// <summary>
    /// When non-null this raw message overrides statusKey in RefreshStatus; SetStatus clears it.
    /// </summary>
    private string statusMessage;
    private AppearanceManager appearance;
    private bool changingAppearance;
    private bool changingLanguage;
    /// <summary>
    /// While a thumb drag is in progress, ThemeChanged applies values without saving;
    /// ThemeDragCompleted saves once at the end.
    /// </summary>
    private bool draggingTheme;
    /// <summary>
    /// Indexed by the slider value rounded to 0, 1 or 2.
    /// </summary>
    private static readonly string[] ThemeLabels = { "themeDark", "themeGray", "themeLight" };

    public ObservableCollection<JobViewModel> Jobs { get; } = new();
    /// <summary>
    /// Id lookup kept in step with Jobs: entries are added in UpdateJob and removed together in the
    /// snapshot handling.
    /// </summary>
    private readonly Dictionary<string, JobViewModel> byId = new();
    private readonly WorkerClient worker = new();

    private JobViewModel Selected => JobList.SelectedItem as JobViewModel;
    /// <summary>
    /// Starts paused, so Start is the action offered until the worker reports its own state.
    /// </summary>
    private bool paused = true;
    private string destination = "";
    private string statusKey = "starting";

    public MainWindow()
    {
        // The language file lives in the worker's data directory and is loaded before the XAML
        // components are created.
        Localization.EnsureInitialized(Path.Combine(worker.DataDirectory, "language.json"));
        InitializeComponent();
        DataContext = this;
        appearance = new AppearanceManager(Path.Combine(worker.DataDirectory, "appearance.json"));
        // Guard so that restoring the saved value does not make ThemeChanged apply and save it
        // again.
        changingAppearance = true;
        ThemeSlider.Value = appearance.Current;
        changingAppearance = false;
        // Passing true for handledEventsToo lets the window see thumb drag events even when the
        // slider has already marked them handled.
        ThemeSlider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(ThemeDragStarted), true);
        ThemeSlider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(ThemeDragCompleted), true);
        changingLanguage = true;
        LanguageBox.ItemsSource = Localization.Languages;
        LanguageBox.SelectedValue = Localization.Current;
        changingLanguage = false;
        ApplyLocale();
        // Worker callbacks are marshalled onto the UI thread with Dispatcher.InvokeAsync so the
        // handlers can touch controls.
        worker.Message += value => Dispatcher.InvokeAsync(() => Receive(value));
        worker.Failure += message => Dispatcher.InvokeAsync(() =>
        {
            // A failure disables every command button until a later snapshot sets ready again.
            ready = false;
            SetStatusMessage(message);
            AddButton.IsEnabled = ImportButton.IsEnabled = ImportLinksButton.IsEnabled = StartButton.IsEnabled = PauseButton.IsEnabled = false;
            RefreshSummary();
        });
    }

    private void ApplyLocale()
    {
        // Arabic is the only language switched to right-to-left layout.
        FlowDirection = Localization.Current == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Language = XmlLanguage.GetLanguage(Localization.Culture.Name);
        RefreshThemeName();
        // Rebuilding the items clears the selection, so the old index is kept; with nothing
        // selected it defaults to 3, which is the fourth entry, "4 models".
        var selected = ConcurrencyBox.SelectedIndex < 0 ? 3 : ConcurrencyBox.SelectedIndex;
        updating = true;
        ConcurrencyBox.Items.Clear();
        // Entry i holds value i+1, so index = concurrency - 1 throughout the class.
        for (var value = 1; value <= 10; value++) ConcurrencyBox.Items.Add(Localization.T("models", value));
        ConcurrencyBox.SelectedIndex = selected;
        updating = false;
        foreach (var item in Jobs) item.Relocalize();
        RefreshQueueState(); RefreshSummary(); RefreshStatus();
    }

    private void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (changingLanguage || LanguageBox.SelectedValue is not string code) return;
        // The new language is applied even when saving it fails; only the status reports the
        // failure.
        var saved = Localization.Change(code, true);
        ApplyLocale();
        if (!saved) SetStatus("saveLanguageError");
    }

    private void SetStatus(string key)
    {
        statusKey = key;
        statusMessage = null;
        RefreshStatus();
    }

    private void SetStatusMessage(string message)
    {
        statusMessage = message;
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        // A raw message goes through Localization.Message with unknownError as the fallback key.
        StatusText.Text = statusMessage == null ? Localization.T(statusKey) : Localization.Message(statusMessage, "unknownError");
    }

    private void ThemeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns while appearance is still unassigned, and while the constructor restores the
        // saved value.
        if (appearance == null || changingAppearance) return;
        // The second argument saves only when no drag is in progress, so a drag does not write the
        // file on every move.
        if (!appearance.Apply(e.NewValue, !draggingTheme)) SetStatus("saveThemeError");
        RefreshThemeName();
    }

    private void RefreshThemeName()
    {
        // Rounds away from zero, so 0.5 shows the gray label and 1.5 the light label.
        ThemeName.Text = Localization.T(ThemeLabels[(int)Math.Round(ThemeSlider.Value, MidpointRounding.AwayFromZero)]);
    }

    private void ThemeDragStarted(object sender, DragStartedEventArgs e) => draggingTheme = true;

    private void ThemeDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (!draggingTheme) return;
        var value = ThemeSlider.Value;
        var snapped = Math.Round(value);
        // Math.Round here rounds halves to even; a value nearest 1 goes to SnapToSlate, otherwise
        // it snaps to 0 or 2 only within 0.1. For example, 1.93 becomes 2 and 1.8 stays 1.8.
        // Setting Value raises ThemeChanged while draggingTheme is still true, so it applies
        // without saving.
        if (!e.Canceled) ThemeSlider.Value = snapped == 1 ? ThemeSlider.SnapToSlate(value) : Math.Abs(value - snapped) <= 0.1 ? snapped : value;
        // Cleared before Save so later programmatic changes save immediately again.
        draggingTheme = false;
        if (appearance != null && !appearance.Save()) SetStatus("saveThemeError");
    }

    /// <summary>
    /// These set the slider outside a drag, so ThemeChanged applies and saves at once.
    /// </summary>
    private void DarkThemeClick(object sender, RoutedEventArgs e) => ThemeSlider.Value = 0;
    private void GrayThemeClick(object sender, RoutedEventArgs e) => ThemeSlider.Value = 1;
    private void LightThemeClick(object sender, RoutedEventArgs e) => ThemeSlider.Value = 2;

    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
        // If Start throws, ready stays false and Send drops every command.
        try { worker.Start(); }
        catch (Exception error)
        {
            SetStatusMessage(error.Message);
            MessageBox.Show(this, StatusText.Text, Localization.T("startup"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Receive(JsonElement message)
    {
        // Messages that arrive during shutdown are ignored.
        if (closing) return;
        try
        {
            var type = message.GetProperty("type").GetString();
            if (type == "snapshot")
            {
                // A snapshot updates or adds each listed job, then removes jobs it did not list
                // from both Jobs and byId; ToArray avoids changing Jobs while enumerating it.
                var seen = new HashSet<string>();
                foreach (var record in message.GetProperty("jobs").EnumerateArray()) { UpdateJob(record); seen.Add(record.GetProperty("id").GetString()); }
                foreach (var removed in Jobs.Where(job => !seen.Contains(job.Id)).ToArray()) { Jobs.Remove(removed); byId.Remove(removed.Id); }
                ready = true; AddButton.IsEnabled = ImportButton.IsEnabled = ImportLinksButton.IsEnabled = true; SetStatus("ready");
            }
            // A snapshot carries settings too, so both types share this block; for example,
            // concurrency 4 selects index 3.
            if (type is "snapshot" or "settings")
            {
                var settings = message.GetProperty("settings"); updating = true;
                ConcurrencyBox.SelectedIndex = settings.GetProperty("concurrency").GetInt32() - 1;
                destination = settings.GetProperty("destination").GetString() ?? "";
                DestinationText.Text = destination; updating = false;
                // paused is read from the message itself, not from its settings object.
                paused = message.GetProperty("paused").GetBoolean();
                RefreshQueueState();
            }
            // When a job update changes nothing visible, RefreshSummary is skipped.
            if (type == "job" && !UpdateJob(message.GetProperty("job"))) return;
            if (type is "notice" or "fatal")
            {
                SetStatusMessage(message.GetProperty("message").GetString() ?? "unknownError");
                if (type == "fatal") { ready = false; AddButton.IsEnabled = ImportButton.IsEnabled = ImportLinksButton.IsEnabled = StartButton.IsEnabled = PauseButton.IsEnabled = false; }
            }
            RefreshSummary();
        }
        catch (Exception) { SetStatus("invalidEvent"); }
    }

    private void RefreshQueueState()
    {
        StartButton.Content = Localization.T(paused ? "start" : "working");
        // Start and Pause are never enabled together, and neither is enabled before the worker is
        // ready.
        StartButton.IsEnabled = ready && paused;
        PauseButton.IsEnabled = ready && !paused;
        QueueHint.Text = Localization.T(paused ? "hintPaused" : "hintRunning");
    }

    /// <summary>
    /// Returns true for a new job, or for an existing one whose state changed or, if it is
    /// selected, whose output changed; Receive uses this to skip RefreshSummary.
    /// </summary>
    private bool UpdateJob(JsonElement record)
    {
        var identifier = record.GetProperty("id").GetString();
        if (!byId.TryGetValue(identifier, out var item))
        {
            item = new JobViewModel();
            item.Update(record, worker.DataDirectory);
            byId[identifier] = item; Jobs.Add(item);
            return true;
        }
        var state = item.State;
        var output = item.Output;
        item.Update(record, worker.DataDirectory);
        return item.State != state || (item == Selected && item.Output != output);
    }

    private void RefreshSummary()
    {
        // Running counts cancelling jobs; remaining counts queued, interrupted and source jobs;
        // failed and cancelled jobs appear only in the total.
        var running = Jobs.Count(j => j.State == "running" || j.State == "cancelling");
        var remaining = Jobs.Count(j => j.State == "queued" || j.State == "interrupted" || j.State == "source");
        var succeeded = Jobs.Count(j => j.State == "succeeded");
        SummaryText.Text = Jobs.Count == 0
            ? Localization.T("emptySummary")
            : Localization.T("summary", running, remaining, succeeded, Jobs.Count);
        EmptyState.Visibility = Jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearButton.IsEnabled = ready && Jobs.Count > 0;
        ClearCompletedButton.IsEnabled = ready && succeeded > 0;
        RetryFailedButton.IsEnabled = ready && Jobs.Any(job => job.State == "failed");
        OpenButton.IsEnabled = !string.IsNullOrEmpty(Selected?.Output) && Selected?.State == "succeeded";
        // Only jobs in the source state offer opening the source page and attaching a local file.
        OpenSourceButton.Visibility = AttachButton.Visibility = Selected?.State == "source" ? Visibility.Visible : Visibility.Collapsed;
        AttachButton.IsEnabled = ready;
        RetryButton.IsEnabled = Selected?.State is "failed" or "cancelled" or "interrupted";
        CancelButton.IsEnabled = Selected?.State is "queued" or "running" or "interrupted";
    }

    private async Task Send(object command)
    {
        // Commands are dropped without a status while the worker is not ready; send errors are
        // shown as raw status messages.
        if (!ready) return;
        try { await worker.SendAsync(command); }
        catch (Exception error) { SetStatusMessage(error.Message); }
    }

    private async void AddClick(object sender, RoutedEventArgs e)
    {
        if (await AddLinks(LinksBox.Text)) LinksBox.Clear(); else LinksBox.Focus();
    }

    private async Task<bool> AddLinks(string text, bool ignoreComments = false)
    {
        // Splits on CR and LF, trims each line and drops empty ones, so CRLF files give no blank
        // entries.
        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Lines starting with '#' are skipped only for imported files; pasted text keeps them.
        var candidates = ignoreComments ? lines.Where(line => !line.StartsWith('#')).ToArray() : lines;
        if (candidates.Length == 0) { SetStatus("needLinks"); return false; }
        // More than 1000 lines sends nothing at all.
        if (candidates.Length > 1000) { SetStatus("tooMany"); return false; }
        await Send(new { command = "add", links = candidates, format = SelectedFormat });
        return true;
    }

    private async void ImportLinksClick(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        var dialog = new OpenFileDialog { Title = Localization.T("importLinks"), Filter = "TXT (*.txt)|*.txt" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            using var stream = File.OpenRead(dialog.FileName);
            // The size limit of 128 KiB is checked before anything is read.
            if (stream.Length > 128 * 1024) { SetStatus("linksFileError"); return; }
            // The strict UTF-8 decoder throws on invalid bytes, which the catch below reports as
            // linksFileError.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
            await AddLinks(await reader.ReadToEndAsync(), true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            SetStatus("linksFileError");
        }
    }

    /// <summary>
    /// Falls back to gltf when nothing is selected in the format box.
    /// </summary>
    private string SelectedFormat => FormatBox.SelectedValue as string ?? "gltf";

    private async void ImportClick(object sender, RoutedEventArgs e) => await ImportModelFile(null);

    /// <summary>
    /// Attach sends the selected job's id; Import sends null, which asks for a new job.
    /// </summary>
    private async void AttachClick(object sender, RoutedEventArgs e) => await ImportModelFile(Selected?.Id);

    private async Task ImportModelFile(string identifier)
    {
        if (!ready) return;
        var dialog = new OpenFileDialog { Title = Localization.T("importFile"), Filter = Localization.T("modelFiles") + "|*.zip;*.gltf;*.glb;*.fbx;*.dae;*.obj;*.stl;*.ply;*.3mf;*.mview" };
        if (dialog.ShowDialog(this) == true) await Send(new { command = "import_file", id = identifier, file = dialog.FileName, format = SelectedFormat });
    }

    private void OpenSourceClick(object sender, RoutedEventArgs e)
    {
        var item = Selected;
        // Only an absolute https URL without user info is passed to the shell.
        if (item?.State != "source" || !Uri.TryCreate(item.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { SetStatus("sourceOpenFailed"); }
    }
    private async void StartClick(object sender, RoutedEventArgs e) => await Send(new { command = "start" });
    private async void PauseClick(object sender, RoutedEventArgs e) => await Send(new { command = "pause" });
    private async void ClearClick(object sender, RoutedEventArgs e) { ClearButton.IsEnabled = false; await Send(new { command = "clear" }); }
    private async void ClearCompletedClick(object sender, RoutedEventArgs e) { ClearCompletedButton.IsEnabled = false; await Send(new { command = "clear_completed" }); }
    private async void RetryClick(object sender, RoutedEventArgs e) { if (Selected != null) await Send(new { command = "retry", id = Selected.Id }); }
    private async void RetryFailedClick(object sender, RoutedEventArgs e) => await Send(new { command = "retry_failed" });
    private async void CancelClick(object sender, RoutedEventArgs e) { if (Selected != null) await Send(new { command = "cancel", id = Selected.Id }); }
    private void JobSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshSummary();

    private async void ConcurrencyChanged(object sender, SelectionChangedEventArgs e)
    {
        // Resends the current destination along with the new concurrency, since the command
        // carries both settings.
        if (ready && !updating) await Send(new { command = "settings", concurrency = ConcurrencyBox.SelectedIndex + 1, destination });
    }

    private async void ChooseFolderClick(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        // Starts in the current destination if it exists, otherwise in the worker's base
        // directory.
        var dialog = new OpenFolderDialog { Title = Localization.T("destination"), InitialDirectory = Directory.Exists(destination) ? destination : worker.BaseDirectory };
        // The chosen folder is not stored locally; destination and DestinationText change only
        // when the worker echoes settings back.
        if (dialog.ShowDialog(this) == true) await Send(new { command = "settings", concurrency = ConcurrencyBox.SelectedIndex + 1, destination = dialog.FolderName });
    }

    private void OpenClick(object sender, RoutedEventArgs e)
    {
        var output = Selected?.Output;
        // The output must be a fully qualified path to an existing directory before Explorer is
        // started.
        if (string.IsNullOrEmpty(output) || !Path.IsPathFullyQualified(output) || !Directory.Exists(output)) { SetStatus("missingOutput"); return; }
        try
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Explorer is started from the Windows folder without the shell, with the path passed
            // as a single argument.
            Process.Start(new ProcessStartInfo(Path.Combine(windows, "explorer.exe")) { UseShellExecute = false, ArgumentList = { output } });
        }
        catch (Exception error) { SetStatusMessage(error.Message); }
    }

    /// <summary>
    /// The first close is cancelled while the worker stops, and later close attempts are cancelled
    /// and ignored; once StopAsync ends, closed is set and the second Close passes through.
    /// </summary>
    private async void WindowClosing(object sender, CancelEventArgs e)
    {
        if (closed) return;
        e.Cancel = true;
        if (closing) return;
        closing = true; IsEnabled = false; SetStatus("closing");
        try { await worker.StopAsync(); }
        finally { closed = true; Close(); }
    }
}
