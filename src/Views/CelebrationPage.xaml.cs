/*
 * Shows a confetti animation and closes the page when the user continues. The constructor builds a
 * 50-piece drawable, attaches it to the canvas and passes a per-tick callback to a frame-rate
 * service, resolved from the app's services or newly created. Each tick advances and redraws the
 * confetti while the running flag is set. Leaving the page or pressing continue clears that flag
 * and the drawable's active flag. If closing the modal fails, the main page is replaced with a new
 * shell.
 */
using HydroPal.Services;

namespace HydroPal.Views;

public partial class CelebrationPage : ContentPage
{
    private readonly ConfettiDrawable _confettiDrawable;
    private bool _isAnimationRunning;
    private readonly FrameRateService _frameRateService;
    private IDispatcherTimer? _animationTimer;

    public CelebrationPage()
    {
        _isAnimationRunning = true;
        InitializeComponent();

        // Initialize frame rate service
        _frameRateService = Application.Current?.Handler?.MauiContext?.Services.GetService<FrameRateService>()
            ?? new FrameRateService();

        // Create and set up the confetti animation
        _confettiDrawable = new ConfettiDrawable(50);
        ConfettiCanvas.Drawable = _confettiDrawable;

        // Start the confetti animation
        StartConfettiAnimation();
    }

    private void StartConfettiAnimation()
    {
        if (_frameRateService != null)
        {
            _animationTimer = _frameRateService.StartAnimationTimer(() =>
            {
                // The callback returns the drawable's IsActive, which turns false once
                // OnDisappearing or the continue handler clears it.
                if (_isAnimationRunning)
                {
                    _confettiDrawable.Animate();
                    ConfettiCanvas.Invalidate();
                }
                return _confettiDrawable.IsActive;
            });
        }
        else
        {
            // Fallback if frame rate service is not available
            _animationTimer = Application.Current!.Dispatcher.CreateTimer();
            _animationTimer.Interval = TimeSpan.FromMilliseconds(16); // 60 FPS
            _animationTimer.Tick += (s, e) =>
            {
                if (_isAnimationRunning)
                {
                    _confettiDrawable.Animate();
                    ConfettiCanvas.Invalidate();
                }

                if (!_confettiDrawable.IsActive)
                {
                    _animationTimer.Stop();
                }
            };
            _animationTimer.Start();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _isAnimationRunning = false;
        _confettiDrawable.IsActive = false;
        // Stopping the timer here, not just clearing the flags, ends the ticks even if the
        // callback keeps running.
        _animationTimer?.Stop();
    }

    private async void OnContinueClicked(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            // Disabling the button keeps a second tap from starting another PopModalAsync while
            // the first is still awaited.
            button.IsEnabled = false;
        }

        _isAnimationRunning = false;
        _confettiDrawable.IsActive = false;

        try
        {
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error closing celebration page: {ex.Message}");
            if (Application.Current != null)
            {
                // Replacing the whole main page with a new AppShell takes the user off the
                // celebration page when popping the modal throws.
                Application.Current.MainPage = new AppShell();
            }
        }
    }
}
