using System;
using HydroPal.Services;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;

namespace HydroPal
{
    public partial class App : Application
    {
        private readonly ReminderService _reminderService;
        private readonly UserService _userService;
        private readonly DataMigrationService _dataMigrationService;
        private readonly ThemeService _themeService;
        private readonly FrameRateService _frameRateService;

        /// <summary>
        /// Resolved by the DI container with singletons registered in MauiProgram, so every page
        /// shares these same service instances.
        /// </summary>
        public App(UserService userService, ReminderService reminderService, ThemeService themeService, DataMigrationService dataMigrationService, FrameRateService frameRateService)
        {
            // Any failure falls back to the onboarding shell instead of leaving MainPage unset,
            // which would leave the app with no page to show.
            try
            {
                Console.WriteLine("Initializing the application...");
                InitializeComponent();
                
                // Store services for later use
                _userService = userService;
                _reminderService = reminderService;
                _themeService = themeService;
                _dataMigrationService = dataMigrationService;
                _frameRateService = frameRateService;
                
                // Initialize frame rate service for smooth animations
                Console.WriteLine("Initializing frame rate service...");
                // EnableHighFrameRate is only attempted when the device reports support for it.
                if (_frameRateService.DeviceSupportsHighFrameRate)
                {
                    _frameRateService.EnableHighFrameRate();
                    Console.WriteLine($"High frame rate enabled: {_frameRateService.IsHighFrameRateEnabled}");
                }
                
                // Initialize theme settings
                Console.WriteLine("Loading theme settings...");
                // Theme settings load before a shell is built, so the first page already renders
                // with the stored theme.
                _themeService.LoadThemeSettings();
                
                // Determine which shell to show based on onboarding status
                Console.WriteLine("Checking user profile for completeness...");
                
                // A complete profile decides the shell: AppShell for returning users,
                // OnboardingShell for everyone else.
                if (_userService.IsUserProfileComplete())
                {
                    Console.WriteLine("The user profile has been completed and the homepage is being set to AppShell...");
                    MainPage = new AppShell();
                }
                else
                {
                    Console.WriteLine("The user profile has not been completed and the home page is being set to OnboardingShell...");
                    MainPage = new OnboardingShell();
                }
                
                // Start data migration if needed
                Console.WriteLine("Initializing services...");
                // The migration inside is not awaited, so the constructor returns while it may
                // still be running.
                InitializeServices();
                
                Console.WriteLine("Application initialization complete");
            }
            catch (Exception ex)
            {
                // Log the error for debugging
                Console.WriteLine($"Application initialization failure: {ex.GetType().Name}");
                Console.WriteLine($"error message: {ex.Message}");
                Console.WriteLine($"stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"internal exception: {ex.InnerException.Message}");
                }
                
                // As a fallback, try to initialize the basic component
                try
                {
                    // If InitializeComponent itself threw, retrying it here may fail again; the
                    // inner catch only logs, and MainPage can stay unset.
                    InitializeComponent();
                    MainPage = new OnboardingShell();
                }
                catch (Exception fallbackEx)
                {
                    Console.WriteLine($"The backup initialization also failed: {fallbackEx.Message}");
                }
            }
        }

        /// <summary>
        /// async void because OnStart is a void override; exceptions after the first await are only
        /// caught by the try below.
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();
            
            // Migrate data, then initialize services;
            // errors do not block app startup
            if (_dataMigrationService != null)
            {
                // This migration runs unconditionally and can overlap the one started from the
                // constructor.
                try
                {
                    await _dataMigrationService.MigrateAllDataAsync();

                    // Initialize services
                    _themeService?.Initialize();
                    _reminderService?.ScheduleReminders();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error during app startup: {ex.Message}");
                }
            }
        }
        
        protected override void OnSleep()
        {
            base.OnSleep();
        }
        
        protected override void OnResume()
        {
            base.OnResume();
            
            // Reload settings and schedule reminders
            _themeService?.LoadThemeSettings();
            // Rescheduled on every resume, so ScheduleReminders has to tolerate being called
            // repeatedly.
            _reminderService?.ScheduleReminders();
        }

        /// <summary>
        /// Called when onboarding finishes; it replaces OnboardingShell with AppShell without
        /// restarting the app.
        /// </summary>
        public async Task CompleteOnboarding()
        {
            try
            {
                // Initialize services first before switching shells
                _themeService?.LoadThemeSettings();
                _reminderService?.ScheduleReminders();
                
                // Create and set the new shell
                MainPage = new AppShell();
                Console.WriteLine("Successfully switched to main app shell");
            }
            catch (Exception ex)
            {
                // AppShell is still set even if loading settings or scheduling fails, so the user
                // never stays stuck on onboarding.
                Console.WriteLine($"Error in CompleteOnboarding: {ex.Message}");
                // Fallback: try to switch anyway
                MainPage = new AppShell();
            }
        }
        
        /// <summary>
        /// Checks the data and migrates it if needed
        /// </summary>
        private async void MigrateDataIfNeeded()
        {
            if (_dataMigrationService != null)
            {
                try
                {
                    // Check if data migration is required
                    bool isMigrationNeeded = _dataMigrationService.IsMigrationNeeded();
                    // Skips the migration when IsMigrationNeeded reports nothing to upgrade.
                    if (isMigrationNeeded)
                    {
                        // Perform data migration to ensure all data is in correct format
                        var (success, message) = await _dataMigrationService.MigrateAllDataAsync();
                        Console.WriteLine(message);
                    }
                }
                catch (Exception ex)
                {
                    // Log the error but do not block app startup
                    Console.WriteLine($"Error during data migration: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Setting services and checking data.
        /// Can be called from the constructor; the migration runs without being awaited.
        /// </summary>
        private void InitializeServices()
        {
            MigrateDataIfNeeded();
        }
    }
}
