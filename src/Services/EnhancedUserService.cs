/*
 * Keeps the current user profile in memory, matches it with UserDataService storage, and derives
 * the daily water goal from it. The constructor loads the stored user once. Every later change
 * goes through SaveUserAsync, which replaces CurrentUser first and then writes the user out.
 * UpdateUserProfileAsync builds a fresh User whose goal comes from CalculateRecommendedWaterIntake
 * unless a custom goal is given. UpdateWaterGoalBasedOnWeatherAsync asks WeatherService to adjust
 * DailyWaterGoal from BaseWaterGoal. Restoring a backup reloads CurrentUser from storage.
 */
using System;
using System.Threading.Tasks;
using HydroPal.Models;

namespace HydroPal.Services
{
    public class EnhancedUserService
    {
        private readonly UserDataService _userDataService;
        private readonly WeatherService _weatherService;
        
        public User CurrentUser { get; private set; }
        
        public EnhancedUserService(UserDataService userDataService, WeatherService weatherService)
        {
            _userDataService = userDataService;
            _weatherService = weatherService;
            // Blocks the constructor until loading finishes, so CurrentUser is set, or null,
            // before any other member is used. Task.Run moves the load off the calling thread, as
            // in EnhancedWaterIntakeService, so that an await inside cannot need the blocked UI
            // thread to resume. Load errors are caught inside LoadUserAsync and never reach this call.
            Task.Run(LoadUserAsync).Wait();
        }
        
        /// <summary>
        /// 检查用户资料是否完整
        /// </summary>
        public bool IsUserProfileComplete()
        {
            if (CurrentUser == null)
                return false;
                
            // A profile counts as complete only when the birth date differs from DateTime's
            // default and both height and weight are positive. Gender and city are not checked.
            return CurrentUser.DateOfBirth != default &&
                   CurrentUser.Height > 0 &&
                   CurrentUser.Weight > 0;
        }
        
        /// <summary>
        /// 保存用户数据
        /// </summary>
        public async Task SaveUserAsync(User user)
        {
            // 更新当前用户
            CurrentUser = user;
            
            // 保存到文件
            await _userDataService.SaveUserDataAsync(user);
        }
        
        /// <summary>
        /// 加载用户数据
        /// </summary>
        private async Task LoadUserAsync()
        {
            try
            {
                // If loading throws, the catch below leaves CurrentUser null, the same state as
                // when nothing is stored, so callers cannot tell the two apart from CurrentUser
                // alone.
                CurrentUser = await _userDataService.LoadUserDataAsync();
                
                // 检查是否有用户资料
                System.Console.WriteLine($"User data load status: {(CurrentUser != null ? "Success" : "No user data found")}");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error loading user data: {ex.Message}");
                // 出错时设置为 null，确保应用继续运行
                CurrentUser = null;
            }
        }
        
        /// <summary>
        /// 更新用户资料
        /// </summary>
        public async Task UpdateUserProfileAsync(DateTime dateOfBirth, double height, double weight, Gender gender, double dailyWaterGoal = 0)
        {
            if (CurrentUser == null)
            {
                // Needed so the City check below can read the previous user without a null check.
                // This placeholder is replaced by updatedUser when it is saved.
                CurrentUser = new User();
            }
            
            // 计算推荐的饮水量（如果用户没有自定义）
            double recommendedWaterIntake = CalculateRecommendedWaterIntake(weight, height, dateOfBirth, gender);
            
            // 创建新用户对象，确保包含天气调整相关的信息
            User updatedUser = new User(dateOfBirth, height, weight, gender);
            
            // 设置每日饮水量目标
            if (dailyWaterGoal > 0)
            {
                // 用户自定义的目标
                updatedUser.BaseWaterGoal = dailyWaterGoal;
                // BaseWaterGoal keeps the unadjusted goal that weather adjustment starts from,
                // while DailyWaterGoal is the value in use. Both begin equal here.
                updatedUser.DailyWaterGoal = dailyWaterGoal;
            }
            else
            {
                // 使用推荐的目标
                updatedUser.BaseWaterGoal = recommendedWaterIntake;
                updatedUser.DailyWaterGoal = recommendedWaterIntake;
            }
            
            // 保留天气调整相关设置
            if (CurrentUser.City != null)
            {
                // Only City and UseWeatherAdjustment carry over from the previous user, and only
                // when City is set. No other value on the previous user is copied into
                // updatedUser.
                updatedUser.City = CurrentUser.City;
                updatedUser.UseWeatherAdjustment = CurrentUser.UseWeatherAdjustment;
            }
            
            await SaveUserAsync(updatedUser);
        }
        
        /// <summary>
        /// 计算推荐的每日饮水量
        /// </summary>
        private double CalculateRecommendedWaterIntake(double weight, double height, DateTime dateOfBirth, Gender gender)
        {
            // 计算年龄
            int age = DateTime.Today.Year - dateOfBirth.Year;
            // Subtracts a year while this year's birthday is still ahead, giving full years lived.
            // The result is weight times 30 ml, times 1.1 under 30 or 0.9 over 55, times 1.1 for
            // Male or 0.9 for Female. It is then rounded to 100 ml with Math.Round's default
            // round-half-to-even. A 70 kg man aged 25 gives 2100 × 1.1 × 1.1 = 2541, and 25.41
            // rounds to 25, so 2500. Ages 30 to 55 and other genders are left unscaled.
            if (dateOfBirth.Date > DateTime.Today.AddYears(-age)) age--;
            
            // 基础饮水量计算（根据体重）
            // 一般建议每公斤体重30-35毫升
            double baseIntake = weight * 30;
            
            // 根据年龄调整
            if (age < 30)
                baseIntake *= 1.1;
            else if (age > 55)
                baseIntake *= 0.9;
            
            // 根据性别微调
            if (gender == Gender.Male)
                baseIntake *= 1.1;
            else if (gender == Gender.Female)
                baseIntake *= 0.9;
            
            // 四舍五入到最接近的100ml
            return Math.Round(baseIntake / 100) * 100;
        }
        
        /// <summary>
        /// 更新用户城市设置
        /// </summary>
        public async Task UpdateUserCityAsync(string city)
        {
            // With no loaded user the city is dropped, without creating a user or saving.
            // SetWeatherAdjustmentAsync below behaves the same way.
            if (CurrentUser != null)
            {
                CurrentUser.City = city;
                await SaveUserAsync(CurrentUser);
            }
        }
        
        /// <summary>
        /// 设置天气调整开关
        /// </summary>
        public async Task SetWeatherAdjustmentAsync(bool enabled)
        {
            if (CurrentUser != null)
            {
                CurrentUser.UseWeatherAdjustment = enabled;
                await SaveUserAsync(CurrentUser);
            }
        }
        
        /// <summary>
        /// 处理天气数据并更新推荐饮水量
        /// </summary>
        public async Task UpdateWaterGoalBasedOnWeatherAsync(WeatherData weatherData)
        {
            if (CurrentUser != null && CurrentUser.UseWeatherAdjustment && weatherData != null)
            {
                // Always scales from BaseWaterGoal, not from the current DailyWaterGoal, so
                // repeated weather updates replace the adjustment rather than stacking on it.
                // Nothing happens when adjustment is off or when the user or the weather data is
                // missing.
                CurrentUser.DailyWaterGoal = _weatherService.AdjustWaterIntakeBasedOnWeather(
                    CurrentUser.BaseWaterGoal, weatherData);
                
                await SaveUserAsync(CurrentUser);
            }
        }
        
        /// <summary>
        /// 备份用户和水分记录数据
        /// </summary>
        public async Task<bool> BackupUserDataAsync(string backupPath)
        {
            return await _userDataService.BackupUserDataAsync(backupPath);
        }
        
        /// <summary>
        /// 从备份文件恢复用户和水分记录数据
        /// </summary>
        public async Task<bool> RestoreUserDataAsync(string restorePath)
        {
            bool success = await _userDataService.RestoreUserDataAsync(restorePath);
            
            // Reloading replaces CurrentUser with the restored profile. A failed restore leaves
            // the in-memory user untouched.
            if (success)
            {
                // 恢复成功后，重新加载用户数据
                await LoadUserAsync();
            }
            
            return success;
        }
    }
} 
