// Stand-in for the phone that HydroPal runs on. These machines have no phone and no MAUI platform, so
// this plays the platform's part: it starts the real app through MauiProgram.CreateMauiApp(), gives
// it a window, preferences, files, a system theme, a UI thread and dialogs, and lets a person use it.
// It draws no pixels: it prints each screen as text and takes the person's actions as commands.
using System.ComponentModel;
using System.Globalization;
using System.Text;
using HydroPal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Plugin.LocalNotification;
using ApplicationModel = Microsoft.Maui.ApplicationModel;

namespace DeviceStandIn;

public sealed class Phone : IDisposable
{
    public const string Commands =
        "set NAME VALUE | tap TEXT [N] | answer TEXT | tab TITLE | back | theme light|dark | sleep | resume | notifications | quit";

    private readonly UiThread _ui = new();
    private readonly PhoneAppInfo _appInfo = new();
    private readonly List<Dialog> _dialogs = new();
    private Application _app = null!;
    private Window _window = null!;
    private MauiContext _context = null!;

    /// <summary>Switches the phone on with its data in the given folder and starts the app.</summary>
    public Phone(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        Essentials.Install(new FilePreferences(Path.Combine(dataFolder, "preferences.json")), new FolderFileSystem(dataFolder), _appInfo);
        _ui.Invoke(Start);
        Settle();
    }

    private void Start()
    {
#pragma warning disable CS0612, CS0618
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new PhoneFontSizes());
#pragma warning restore CS0612, CS0618
        var services = new PhoneServices(MauiProgram.CreateMauiApp().Services, this);
        _context = new MauiContext(services);
        _app = (Application)services.GetRequiredService<IApplication>();
        // The application and the window get handlers with no platform object behind them, so a
        // mapped property such as the window's title changes nothing that a phone would show.
        _app.Handler = NewHandler(new StandInElementHandler());
        _window = (Window)((IApplication)_app).CreateWindow(null);
        _window.Handler = NewHandler(new StandInElementHandler());
        _window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page) && _window.Page != null) Attach(_window.Page);
        };
        _window.DescendantAdded += (_, e) =>
        {
            if (e.Element is Page page) Watch(page);
        };
        Attach(_window.Page!);
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
    }

    private T NewHandler<T>(T handler) where T : IElementHandler
    {
        handler.SetMauiContext(_context);
        return handler;
    }

    /// <summary>A page gets its handler once it is in the window, as the platform gives it one when shown.</summary>
    private void Watch(Page page)
    {
        if (page.Window != null)
        {
            Attach(page);
            return;
        }
        void OnChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Page.Window) || page.Window == null) return;
            page.PropertyChanged -= OnChanged;
            Attach(page);
        }
        page.PropertyChanged += OnChanged;
    }

    private void Attach(Page page)
    {
        // A page's handler measures to zero and arranges nothing, so no layout pass sizes the page
        // or its controls, unlike the platform view that a phone creates for a page.
        if (page.Handler == null) page.Handler = NewHandler(new StandInViewHandler());
    }

    /// <summary>Waits for the app to be idle, creating the shell's current page when it has none yet.</summary>
    private void Settle()
    {
        _ui.WaitUntilIdle();
        while (_ui.Invoke(CreateShellContent)) _ui.WaitUntilIdle();
    }

    private bool CreateShellContent()
    {
        if (_window.Page is not Shell shell || shell.CurrentPage != null) return false;
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is not IShellContentController content) return false;
        content.GetOrCreateContent();
        return true;
    }

    /// <summary>Runs one command line as the person's action and returns the screen after it.</summary>
    public string Execute(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Screen();
        var rest = words.Length > 1 ? words[1].Trim() : string.Empty;
        string? message;
        try
        {
            message = words[0].ToLowerInvariant() switch
            {
                "set" => _ui.Invoke(() => Set(rest)),
                "tap" => _ui.Invoke(() => Tap(rest)),
                "answer" => Answer(rest),
                "tab" => _ui.Invoke(() => Tab(rest)),
                "back" => _ui.Invoke(Back),
                "theme" => _ui.Invoke(() => Theme(rest)),
                "sleep" => _ui.Invoke(() => { ((IWindow)_window).Deactivated(); ((IWindow)_window).Stopped(); return (string?)null; }),
                "resume" => _ui.Invoke(() => { ((IWindow)_window).Resumed(); ((IWindow)_window).Activated(); return (string?)null; }),
                "notifications" => Notifications(),
                _ => $"Unknown command. Commands: {Commands}",
            };
        }
        catch (Exception ex)
        {
            message = $"Error: {ex.Message}";
        }
        Settle();
        var screen = Screen();
        return message == null ? screen : $"{message}\n{screen}";
    }

    private string? Set(string args)
    {
        var parts = args.Split(' ', 2);
        if (parts.Length < 2) return "Usage: set NAME VALUE";
        var (name, value) = (parts[0], parts[1]);
        var control = Controls().FirstOrDefault(c => c.StyleId == name);
        if (control == null) return $"No control named {name} on this screen";
        if (!control.IsEnabled) return $"{name} is disabled";
        switch (control)
        {
            case Entry entry:
                // Text is set in one step, so the app sees a single TextChanged and no Completed,
                // unlike typing on a phone, where each keystroke changes the text and the return
                // key raises Completed.
                entry.Text = value;
                break;
            case Picker picker:
                var index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, value, StringComparison.OrdinalIgnoreCase)) ?? "");
                if (index < 0 && !int.TryParse(value, out index)) return $"{name} has no item {value}";
                picker.SelectedIndex = index;
                break;
            case DatePicker date:
                date.Date = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                break;
            case TimePicker time:
                time.Time = TimeSpan.ParseExact(value, @"hh\:mm", CultureInfo.InvariantCulture);
                break;
            case Switch toggle:
                toggle.IsToggled = value.Equals("on", StringComparison.OrdinalIgnoreCase);
                break;
            case Slider slider:
                slider.Value = double.Parse(value, CultureInfo.InvariantCulture);
                break;
            default:
                return $"{name} takes no value";
        }
        return null;
    }

    private string? Tap(string args)
    {
        var parts = args.Split(' ');
        if (parts.Length < 2 || !int.TryParse(parts[^1], out var n)) n = 1;
        else args = string.Join(' ', parts[..^1]);
        var button = Controls().OfType<Button>().Where(b => b.Text == args).Skip(n - 1).FirstOrDefault();
        if (button == null) return $"No button {args} on this screen";
        if (!button.IsEnabled) return $"{args} is disabled";
        // Raises Clicked and runs the button's command without Pressed or Released, which a real
        // touch on a MAUI button also raises.
        button.SendClicked();
        return null;
    }

    private string? Answer(string text)
    {
        var dialog = _ui.Invoke(() => _dialogs.LastOrDefault());
        if (dialog == null) return "No dialog is waiting";
        // A prompt takes its typed text and its accept choice in one answer, so text equal to the
        // cancel label cancels it; a real prompt has a separate field and buttons, so it can tell
        // these apart.
        if (!dialog.IsPrompt && text != dialog.Accept && text != dialog.Cancel) return $"The dialog has no button {text}";
        _ui.Invoke(() =>
        {
            _dialogs.Remove(dialog);
            _ui.WaitingDialogs--;
            dialog.Answer(text == dialog.Cancel ? null : text);
        });
        return null;
    }

    private string? Tab(string title)
    {
        if (_window.Page is not Shell shell) return "There are no tabs";
        var section = shell.CurrentItem.Items.FirstOrDefault(s => string.Equals(s.Title, title, StringComparison.OrdinalIgnoreCase));
        if (section == null) return $"No tab {title}";
        shell.CurrentItem.CurrentItem = section;
        return null;
    }

    private string? Back()
    {
        // When no page handles the back press, this only reports it, whereas Android's back button
        // then closes the app's activity.
        return _window.Page!.SendBackButtonPressed() ? null : "Nothing to go back to";
    }

    private string? Theme(string theme)
    {
        _appInfo.RequestedTheme = theme.ToLowerInvariant() switch
        {
            "dark" => ApplicationModel.AppTheme.Dark,
            "light" => ApplicationModel.AppTheme.Light,
            _ => throw new ArgumentException("theme takes light or dark"),
        };
        ((IApplication)_app).ThemeChanged();
        return null;
    }

    private static string Notifications()
    {
        var scheduled = LocalNotificationCenter.Current.Scheduled;
        if (scheduled.Count == 0) return "No notifications scheduled";
        return string.Join("\n", scheduled.Select(n => $"Notification {n.NotificationId} at {n.Schedule.NotifyTime:yyyy-MM-dd HH:mm}: {n.Title} - {n.Description}"));
    }

    // The screen

    /// <summary>The page in front: the top modal page, else the shell's current page.</summary>
    private Page CurrentPage()
    {
        var root = _window.Page!;
        return root.Navigation.ModalStack.LastOrDefault() ?? (root as Shell)?.CurrentPage ?? root;
    }

    /// <summary>The visible controls of the current page, in order, with the rows of its lists.</summary>
    private List<VisualElement> Controls()
    {
        var controls = new List<VisualElement>();
        Walk(CurrentPage(), controls);
        return controls;
    }

    private static void Walk(Element element, List<VisualElement> controls)
    {
        if (element is VisualElement visual)
        {
            if (!visual.IsVisible) return;
            controls.Add(visual);
        }
        if (element is CollectionView list)
        {
            var items = (list.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().ToList() ?? new();
            foreach (var item in items)
            {
                // Every row is built anew from the ItemTemplate on each walk, with no scrolling or
                // virtualization, so all items are listed and any state held by a row view rather
                // than by its item does not last between commands, unlike the rows a phone keeps
                // while they are shown.
                var row = (View)list.ItemTemplate.CreateContent();
                row.BindingContext = item;
                Walk(row, controls);
            }
            if (items.Count == 0 && list.EmptyView is View empty) Walk(empty, controls);
            return;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Walk(child, controls);
    }

    /// <summary>The screen as text: tabs and theme, the page's title and controls, and any dialog waiting.</summary>
    public string Screen() => _ui.Invoke(() =>
    {
        var screen = new StringBuilder();
        var page = CurrentPage();
        var tabs = (_window.Page as Shell)?.CurrentItem;
        var header = tabs != null && tabs.Items.Count > 1
            ? string.Join("  ", tabs.Items.Select(s => s == tabs.CurrentItem ? $"[{s.Title}]" : s.Title)) + "  |  "
            : "";
        screen.AppendLine($"{header}theme: {_app.RequestedTheme}");
        if (page.Navigation.ModalStack.Contains(page)) screen.Append("(over the app) ");
        screen.AppendLine($"=== {page.Title} ===");
        foreach (var control in Controls())
        {
            var text = Describe(control);
            if (text != null) screen.AppendLine(control.IsEnabled ? text : text + " (disabled)");
        }
        foreach (var dialog in _dialogs)
        {
            screen.AppendLine($"+-- {dialog.Title} --");
            screen.AppendLine($"| {dialog.Message.Replace("\n", "\n| ")}");
            if (dialog.IsPrompt) screen.AppendLine($"| [{dialog.Placeholder}]");
            screen.AppendLine("| " + string.Join(" ", new[] { dialog.Accept, dialog.Cancel }.Where(b => b != null).Select(b => $"<{b}>")));
        }
        return screen.ToString().TrimEnd();
    });

    private static string? Describe(VisualElement control) => control switch
    {
        Label label => string.IsNullOrEmpty(label.Text) ? null : label.Text,
        Entry entry => $"[{entry.StyleId}: {(string.IsNullOrEmpty(entry.Text) ? $"({entry.Placeholder})" : entry.Text)}]",
        Button button => $"<{button.Text}>",
        Switch toggle => $"[{toggle.StyleId}: {(toggle.IsToggled ? "on" : "off")}]",
        Picker picker => $"[{picker.StyleId}: {picker.SelectedItem ?? "(none)"}]",
        DatePicker date => $"[{date.StyleId}: {date.Date:yyyy-MM-dd}]",
        TimePicker time => $"[{time.StyleId}: {time.Time:hh\\:mm}]",
        Slider slider => $"[{slider.StyleId}: {slider.Value.ToString("0", CultureInfo.InvariantCulture)}]",
        ProgressBar progress => $"[progress: {(progress.Progress * 100).ToString("0", CultureInfo.InvariantCulture)}%]",
        _ => null,
    };

    // Dialogs

    private sealed record Dialog(string Title, string Message, string? Accept, string? Cancel, bool IsPrompt, string? Placeholder, Action<string?> Answer);

    private Task<T> Show<T>(Func<TaskCompletionSource<T>, Dialog> dialog)
    {
        var result = new TaskCompletionSource<T>();
        _dialogs.Add(dialog(result));
        _ui.WaitingDialogs++;
        return result.Task;
    }

    internal Task<bool> Alert(Page page, AlertArguments args) =>
        Show<bool>(r => new(args.Title, args.Message, args.Accept, args.Cancel, false, null, text => r.SetResult(text != null && text == args.Accept)));

    internal Task<string> Prompt(Page page, PromptArguments args) =>
        Show<string>(r => new(args.Title, args.Message, args.Accept, args.Cancel, true, args.Placeholder, text => r.SetResult(text!)));

    public void Dispose()
    {
        _ui.Invoke(() => ((IWindow)_window).Destroying());
        _ui.Stop();
    }
}

/// <summary>The app's services, with the dialogs that the window's alert manager asks for.</summary>
sealed class PhoneServices(IServiceProvider services, Phone phone) : IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => services.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)phone.Alert,
        "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)phone.Prompt,
        _ => (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
}
