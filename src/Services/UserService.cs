/*
 * Holds the current user profile in memory and persists it as JSON under one Preferences key,
 * loading it once when the service is constructed. Every change goes through SaveUser, which
 * replaces CurrentUser and rewrites the stored JSON. A null CurrentUser marks the profile as not
 * yet set up.
 */
using HydroPal.Models;
using System;
using System.Text.Json;

namespace HydroPal.Services
{
    public class UserService
    {
        private const string USER_PREFERENCES_KEY = "user_data";
        private readonly WeatherService _weatherService;

        public User CurrentUser { get; private set; }

        public UserService(WeatherService weatherService)
        {
            _weatherService = weatherService;
            LoadUser();
        }

        // 检查是否已完成用户资料设置
        public bool IsUserProfileComplete()
        {
            return CurrentUser != null;
        }

        // 使用Microsoft.Maui.Storage.Preferences保存用户数据
        public void SaveUser(User user)
        {
            CurrentUser = user;
            string userData = JsonSerializer.Serialize(user);
            Preferences.Set(USER_PREFERENCES_KEY, userData);
        }

        // 从本地存储加载用户数据
        public void LoadUser()
        {
            string userData = Preferences.Get(USER_PREFERENCES_KEY, string.Empty);
            // An empty stored value leaves CurrentUser unchanged, which is null right after
            // construction. Unreadable JSON is logged and sets it to null.
            if (!string.IsNullOrEmpty(userData))
            {
                try
                {
                    CurrentUser = JsonSerializer.Deserialize<User>(userData);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error loading user data: {ex.Message}");
                    CurrentUser = null;
                }
            }
        }

        // 更新用户资料
        public void UpdateUserProfile(DateTime dateOfBirth, double height, double weight, Gender gender, double dailyWaterGoal = 0)
        {
            var user = new User(dateOfBirth, height, weight, gender);

            // 如果提供了自定义的每日目标，使用它，否则让User类自动计算
            if (dailyWaterGoal > 0)
            {
                user.BaseWaterGoal = dailyWaterGoal;
                user.DailyWaterGoal = dailyWaterGoal;
            }

            // The saved city and weather-adjustment choice carry over to the new profile.
            if (CurrentUser != null)
            {
                user.City = CurrentUser.City;
                user.UseWeatherAdjustment = CurrentUser.UseWeatherAdjustment;
            }

            SaveUser(user);
        }

        // 更新用户城市
        public void UpdateUserCity(string city)
        {
            // Without a profile, the city change is dropped with no save and no error.
            if (CurrentUser != null)
            {
                CurrentUser.City = city;
                SaveUser(CurrentUser);
            }
        }

        // 设置是否根据天气调整饮水目标
        public void SetWeatherAdjustment(bool enabled)
        {
            if (CurrentUser != null)
            {
                CurrentUser.UseWeatherAdjustment = enabled;
                SaveUser(CurrentUser);
            }
        }

        // 基于天气更新每日饮水目标
        public async Task UpdateWaterGoalBasedOnWeatherAsync(WeatherData weatherData)
        {
            // The goal is computed from BaseWaterGoal, not from the previous DailyWaterGoal, so
            // repeated weather updates do not compound. If adjustment is off or the weather data
            // is null, nothing changes.
            if (CurrentUser != null && CurrentUser.UseWeatherAdjustment && weatherData != null)
            {
                // 根据天气调整饮水目标
                CurrentUser.DailyWaterGoal = _weatherService.AdjustWaterIntakeBasedOnWeather(
                    CurrentUser.BaseWaterGoal, weatherData);

                // 保存更新后的用户数据
                await Task.Run(() => SaveUser(CurrentUser));
            }
        }
    }
}
