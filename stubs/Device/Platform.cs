// Part of the stand-in for the phone (see Phone.cs): what a phone's MAUI platform provides to the app,
// written for plain net10.0 where MAUI has no platform. Preferences in a JSON file, app files in a
// folder, the system theme, one UI thread with timers, and handlers that create no platform views.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using ApplicationModel = Microsoft.Maui.ApplicationModel;

namespace DeviceStandIn;

/// <summary>The phone's preferences store, kept in one JSON file.</summary>
sealed class FilePreferences : IPreferences
{
    private readonly string _file;
    private readonly Dictionary<string, JsonElement> _values;

    public FilePreferences(string file)
    {
        _file = file;
        _values = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file))!
            : new();
    }

    private static string Key(string key, string? sharedName) => sharedName == null ? key : $"{sharedName}/{key}";

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_values) return _values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_values) { _values.Remove(Key(key, sharedName)); Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_values)
        {
            foreach (var key in _values.Keys.Where(k => sharedName == null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
                _values.Remove(key);
            Save();
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_values)
        {
            if (value == null) _values.Remove(Key(key, sharedName));
            else _values[Key(key, sharedName)] = JsonSerializer.SerializeToElement(value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
        {
            if (!_values.TryGetValue(Key(key, sharedName), out var element)) return defaultValue;
            try { return element.Deserialize<T>() ?? defaultValue; }
            catch (JsonException) { return defaultValue; }
        }
    }

    private void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_values));
}

/// <summary>The app's private folders under the phone's data folder.</summary>
sealed class FolderFileSystem(string root) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "files")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>What the phone tells the app about itself, with the system theme the person sets.</summary>
sealed class PhoneAppInfo : IAppInfo
{
    public string PackageName => "com.companyname.hydropal";
    public string Name => "HydroPal";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public string BuildString => "1";
    public ApplicationModel.AppTheme RequestedTheme { get; set; } = ApplicationModel.AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() { }
}

static class Essentials
{
    /// <summary>Gives MAUI's Essentials their implementation through its internal setters.</summary>
    public static void Install(IPreferences preferences, IFileSystem fileSystem, IAppInfo appInfo)
    {
        static void Set(Type type, string method, object value) =>
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [value]);
        Set(typeof(Preferences), "SetDefault", preferences);
        Set(typeof(FileSystem), "SetCurrent", fileSystem);
        Set(typeof(AppInfo), "SetCurrent", appInfo);
    }
}

/// <summary>
/// The phone's UI thread: one thread that runs every posted action in order, as the dispatcher and
/// synchronization context of the app. It counts the app's running async void methods (its event
/// handlers) and its queued work, so that the phone can tell when the app is idle.
/// </summary>
sealed class UiThread : SynchronizationContext, IDispatcher
{
    private readonly BlockingCollection<(Action Action, bool IsTick)> _queue = new();
    private readonly Thread _thread;
    private int _work;
    private int _operations;
    private long _lastWork = Environment.TickCount64;

    /// <summary>The UI thread of the phone that runs now: MAUI's dispatcher for every thread.</summary>
    public static UiThread? Running { get; private set; }

    static UiThread() => DispatcherProvider.SetCurrent(new CurrentUiThread());

    public UiThread()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
        Running = this;
    }

    private sealed class CurrentUiThread : IDispatcherProvider
    {
        public IDispatcher? GetForCurrentThread() => Running;
    }

    public void Stop() => _queue.CompleteAdding();

    /// <summary>Dialogs waiting for the person: the handlers behind them are waiting too, not working.</summary>
    public int WaitingDialogs { get; set; }

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (action, isTick) in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Console.WriteLine($"Unhandled exception on the UI thread: {ex}"); }
            finally
            {
                if (!isTick)
                {
                    Interlocked.Decrement(ref _work);
                    _lastWork = Environment.TickCount64;
                }
            }
        }
    }

    public void Enqueue(Action action, bool isTick = false)
    {
        if (_queue.IsAddingCompleted) return;
        if (!isTick) Interlocked.Increment(ref _work);
        try { _queue.Add((action, isTick)); }
        catch (InvalidOperationException) { } // the phone was switched off
    }

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));
    public override void OperationStarted() => Interlocked.Increment(ref _operations);
    public override void OperationCompleted()
    {
        Interlocked.Decrement(ref _operations);
        _lastWork = Environment.TickCount64;
    }
    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Interlocked.Increment(ref _work);
        Task.Delay(delay).ContinueWith(_ =>
        {
            Enqueue(action);
            Interlocked.Decrement(ref _work);
        });
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    /// <summary>Runs a function on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> function)
    {
        if (!IsDispatchRequired) return function();
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            try { result.SetResult(function()); }
            catch (Exception ex) { result.SetException(ex); }
        });
        // A UI thread that does not answer is what a phone reports as "app not responding".
        if (!result.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The app is not responding");
        return result.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    /// <summary>
    /// Waits until no work is queued, no handler is running but those waiting for a dialog, and
    /// nothing has happened for a short while; timer ticks (animations) are not work.
    /// </summary>
    public void WaitUntilIdle(int quietMs = 150, int maxMs = 30000)
    {
        var end = Environment.TickCount64 + maxMs;
        while (Environment.TickCount64 < end)
        {
            if (Volatile.Read(ref _work) == 0 && Volatile.Read(ref _operations) <= WaitingDialogs
                && Environment.TickCount64 - Volatile.Read(ref _lastWork) >= quietMs)
                return;
            Thread.Sleep(10);
        }
    }
}

/// <summary>A dispatcher timer whose ticks run on the UI thread.</summary>
sealed class UiTimer(UiThread ui) : IDispatcherTimer
{
    private Timer? _timer;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler? Tick;

    public void Start()
    {
        if (IsRunning) return;
        var period = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
        _timer = new Timer(_ => ui.Enqueue(OnTick, isTick: true), null, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void OnTick()
    {
        if (!IsRunning) return;
        if (!IsRepeating) Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Handler for the application and the window: there is no platform element behind them.</summary>
sealed class StandInElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, StandInElementHandler>())
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>Handler for a page: no platform view, nothing measured or drawn.</summary>
sealed class StandInViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, StandInViewHandler>())
{
    protected override object CreatePlatformView() => new();
    public override Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public override void PlatformArrange(Rect frame) { }
}

/// <summary>The phone's named font sizes (FontSize="Large" in XAML), in points.</summary>
#pragma warning disable CS0612, CS0618 // the named sizes are obsolete in MAUI but the app's XAML uses them
sealed class PhoneFontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small or NamedSize.Header => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Title => 24,
        NamedSize.Caption => 12,
        _ => 16,
    };
}
#pragma warning restore CS0612, CS0618
