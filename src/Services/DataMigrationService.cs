/*
 * Copies a user profile and recent water intake records from the older UserService and
 * WaterIntakeService into their Enhanced counterparts. MigrateAllDataAsync is the entry point: it
 * first asks IsMigrationNeeded, then runs the user step before the intake step. Any exception
 * either step rethrows becomes a (false, message) result instead of escaping. The two step methods
 * log to the console and rethrow, so other callers of them see the original exception. The class
 * holds no state beyond the four services given to the constructor.
 */
using System;
using System.Threading.Tasks;
using HydroPal.Models;

namespace HydroPal.Services
{
    /// <summary>
    /// 数据迁移服务 - 仅用于从旧版应用迁移数据到新版
    /// </summary>
    public class DataMigrationService
    {
        private readonly UserService _oldUserService;
        private readonly WaterIntakeService _oldWaterIntakeService;
        private readonly EnhancedUserService _newUserService;
        private readonly EnhancedWaterIntakeService _newWaterIntakeService;
        
        public DataMigrationService(
            UserService oldUserService, 
            WaterIntakeService oldWaterIntakeService,
            EnhancedUserService newUserService,
            EnhancedWaterIntakeService newWaterIntakeService)
        {
            _oldUserService = oldUserService;
            _oldWaterIntakeService = oldWaterIntakeService;
            _newUserService = newUserService;
            _newWaterIntakeService = newWaterIntakeService;
        }
        
        /// <summary>
        /// 检查是否需要迁移数据
        /// </summary>
        public bool IsMigrationNeeded()
        {
            // 检查新服务是否有数据，如果没有但旧服务有数据，则需要迁移
            bool oldUserExists = _oldUserService.IsUserProfileComplete();
            bool newUserExists = _newUserService.IsUserProfileComplete();
            
            // True only when the old service has a complete profile and the new one does not. The
            // check looks at profile completeness alone, not at intake records, so once the new
            // profile is complete both steps are skipped.
            return oldUserExists && !newUserExists;
        }
        
        /// <summary>
        /// 迁移用户数据从旧服务到新服务
        /// </summary>
        public async Task MigrateUserDataAsync()
        {
            // Hands the old service's CurrentUser object itself to the new service, which stores
            // that same reference as its own CurrentUser and then writes it through
            // UserDataService.
            try
            {
                // 如果旧服务中有用户数据，则迁移
                if (_oldUserService.CurrentUser != null)
                {
                    // 保存用户数据到新服务
                    await _newUserService.SaveUserAsync(_oldUserService.CurrentUser);
                    
                    System.Console.WriteLine("User data migration successful");
                }
                else
                {
                    System.Console.WriteLine("No user data to migrate");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error migrating user data: " + ex.Message);
                throw;
            }
        }
        
        /// <summary>
        /// 迁移水分记录从旧服务到新服务
        /// </summary>
        public async Task MigrateWaterIntakeDataAsync(int daysToMigrate = 30)
        {
            try
            {
                int migratedCount = 0;
                
                // 迁移最近指定天数的记录
                DateTime today = DateTime.Today;
                // Walks back one day at a time from today. With the default of 30, i runs from 0
                // to 29, so today and the 29 days before it are read, newest day first. Zero or a
                // negative count copies nothing.
                for (int i = 0; i < daysToMigrate; i++)
                {
                    DateTime date = today.AddDays(-i);
                    var intakesForDate = _oldWaterIntakeService.GetIntakesForDate(date);
                    
                    // Each record is re-added with its own Timestamp, so it lands on its original
                    // day. The new service reloads its whole cache after every add, and a failure
                    // partway leaves the records already copied in place.
                    foreach (var intake in intakesForDate)
                    {
                        // 使用新服务添加记录
                        await _newWaterIntakeService.AddWaterIntakeAsync(intake.Amount, intake.Note, intake.Timestamp);
                        migratedCount++;
                    }
                }
                
                System.Console.WriteLine($"Water intake records migration successful, migrated {migratedCount} records");
            }
            catch (Exception ex)
            {
                // Rethrown so MigrateAllDataAsync reports failure if the intake copy fails partway.
                System.Console.WriteLine("Error migrating water intake records: " + ex.Message);
                throw;
            }
        }
        
        /// <summary>
        /// 执行完整数据迁移
        /// </summary>
        public async Task<(bool success, string message)> MigrateAllDataAsync()
        {
            try
            {
                // 检查是否需要迁移
                if (!IsMigrationNeeded())
                {
                    // Returns success when there is nothing to do, so a true result does not by
                    // itself mean any data was copied.
                    return (true, "Data has already been migrated or no migration is needed");
                }
                
                // 迁移用户数据
                await MigrateUserDataAsync();
                
                // 迁移水分记录（最近30天）
                await MigrateWaterIntakeDataAsync(30);
                
                return (true, "Data migration successful");
            }
            catch (Exception ex)
            {
                return (false, "Error during data migration: " + ex.Message);
            }
        }
    }
} 
