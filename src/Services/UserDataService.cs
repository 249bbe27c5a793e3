/*
 * Stores the user profile and the list of water intake records as two indented JSON files in a
 * UserData folder under the app data directory, and builds daily and seven-day summaries from
 * those records. Every read goes back to disk with no in-memory cache, and each add loads the
 * whole record list, appends one record and rewrites the file. Save methods log and rethrow
 * failures. Load methods log and return null or an empty list unless asked to throw. The backup
 * and restore methods copy both files between the data folder and a given directory and report
 * success as a bool.
 */
using HydroPal.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace HydroPal.Services
{
    /// <summary>
    /// 用户数据服务 - 负责本地文件存储和管理用户数据
    /// </summary>
    public class UserDataService
    {
        private const string USER_DATA_FILENAME = "user_data.json";
        private const string WATER_INTAKE_FILENAME = "water_intake_data.json";
        /// <summary>
        /// Fixed at construction. Every file path in the class is this folder combined with one of
        /// the two file names.
        /// </summary>
        private readonly string _dataFolderPath;

        public UserDataService()
        {
            // 确保本地数据存储目录存在
            _dataFolderPath = Path.Combine(FileSystem.AppDataDirectory, "UserData");

            // Created here so later writes can assume the folder exists.
            if (!Directory.Exists(_dataFolderPath))
            {
                Directory.CreateDirectory(_dataFolderPath);
            }

            Console.WriteLine($"User data storage path: {_dataFolderPath}");
        }

        /// <summary>
        /// 保存用户数据到本地文件
        /// </summary>
        public async Task SaveUserDataAsync(User user)
        {
            // A null user writes nothing and raises no error.
            if (user == null)
                return;

            try
            {
                string filePath = Path.Combine(_dataFolderPath, USER_DATA_FILENAME);
                string json = JsonSerializer.Serialize(user, new JsonSerializerOptions { WriteIndented = true });
                // WriteAllTextAsync replaces the whole file, so the previous profile is gone once
                // this succeeds.
                await File.WriteAllTextAsync(filePath, json);
                Console.WriteLine("User data saved to file");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving user data: {ex.Message}");
                // Rethrown after logging, so callers must handle write failures themselves, unlike
                // with the load methods.
                throw;
            }
        }

        /// <summary>
        /// 从本地文件加载用户数据
        /// </summary>
        public async Task<User> LoadUserDataAsync()
        {
            try
            {
                string filePath = Path.Combine(_dataFolderPath, USER_DATA_FILENAME);

                // A null result means there is no profile. A missing file, an empty file,
                // unreadable JSON and a file holding the JSON literal null all return null.
                if (!File.Exists(filePath))
                {
                    Console.WriteLine("User data file does not exist");
                    return null;
                }

                string json = await File.ReadAllTextAsync(filePath);

                if (string.IsNullOrEmpty(json))
                {
                    Console.WriteLine("User data file is empty");
                    return null;
                }

                var user = JsonSerializer.Deserialize<User>(json);
                Console.WriteLine("User data loaded from file");
                return user;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading user data: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 保存水摄入记录到本地文件
        /// </summary>
        public async Task SaveWaterIntakeDataAsync(List<WaterIntake> intakes)
        {
            if (intakes == null)
                return;

            try
            {
                string filePath = Path.Combine(_dataFolderPath, WATER_INTAKE_FILENAME);
                string json = JsonSerializer.Serialize(intakes, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(filePath, json);
                Console.WriteLine("Water intake records saved to file");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving water intake records: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 从本地文件加载水摄入记录
        /// </summary>
        public async Task<List<WaterIntake>> LoadWaterIntakeDataAsync(bool throwOnError = false)
        {
            try
            {
                string filePath = Path.Combine(_dataFolderPath, WATER_INTAKE_FILENAME);

                if (!File.Exists(filePath))
                {
                    Console.WriteLine("Water intake records file does not exist");
                    // A missing or empty file is not an error: it returns a fresh empty list even
                    // when throwOnError is true.
                    return new List<WaterIntake>();
                }

                string json = await File.ReadAllTextAsync(filePath);

                if (string.IsNullOrEmpty(json))
                {
                    Console.WriteLine("Water intake records file is empty");
                    return new List<WaterIntake>();
                }

                var intakes = JsonSerializer.Deserialize<List<WaterIntake>>(json);
                Console.WriteLine($"Water intake records loaded from file, {intakes?.Count ?? 0} records");
                // A file holding the JSON literal null deserializes to null, which becomes an
                // empty list here.
                return intakes ?? new List<WaterIntake>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading water intake records: {ex.Message}");
                // A corrupt file yields an empty list for reading; an add asks for the error
                // instead, so it never overwrites that file with only the new record.
                if (throwOnError) throw;
                return new List<WaterIntake>();
            }
        }

        /// <summary>
        /// 添加新的水摄入记录
        /// </summary>
        public async Task AddWaterIntakeAsync(double amount, string note = "", DateTime? timestamp = null)
        {
            try
            {
                // This is a read-modify-write of the full list, so after the save the file holds
                // every earlier record plus this one. If loading throws, the catch below logs and
                // rethrows, and the save is never reached.
                var intakes = await LoadWaterIntakeDataAsync(throwOnError: true);

                var newIntake = new WaterIntake(amount, note);
                // A record copied from elsewhere keeps its own time.
                if (timestamp.HasValue) newIntake.Timestamp = timestamp.Value;
                intakes.Add(newIntake);

                await SaveWaterIntakeDataAsync(intakes);
                Console.WriteLine($"New water intake record added: {amount}ml");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error adding water intake record: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 获取指定日期的水摄入记录
        /// </summary>
        public async Task<List<WaterIntake>> GetIntakesForDateAsync(DateTime date)
        {
            try
            {
                var intakes = await LoadWaterIntakeDataAsync();
                // Matches on the calendar date only, so a record at any time of day on that date
                // counts, and the time part of date is ignored too.
                return intakes.Where(i => i.Timestamp.Date == date.Date).ToList();
            }
            catch (Exception ex)
            {
                // The load call already turns file errors into an empty list, so this catch covers
                // failures while filtering the records.
                Console.WriteLine($"Error getting water intake records for date: {ex.Message}");
                return new List<WaterIntake>();
            }
        }

        /// <summary>
        /// 获取指定日期的水摄入摘要
        /// </summary>
        public async Task<DailyWaterSummary> GetDailySummaryAsync(DateTime date, double goalAmount)
        {
            try
            {
                // The summary starts with the goal and no intakes. A day without records, or any
                // error, returns an empty summary rather than null.
                var summary = new DailyWaterSummary(date, goalAmount);
                var intakes = await GetIntakesForDateAsync(date);

                foreach (var intake in intakes)
                {
                    summary.AddIntake(intake);
                }

                return summary;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting water intake summary: {ex.Message}");
                return new DailyWaterSummary(date, goalAmount);
            }
        }

        /// <summary>
        /// 获取周水摄入记录摘要
        /// </summary>
        public async Task<List<DailyWaterSummary>> GetWeeklySummaryAsync(double goalAmount)
        {
            try
            {
                var summaries = new List<DailyWaterSummary>();
                var today = DateTime.Today;

                // 获取过去7天的摘要
                for (int i = 0; i < 7; i++)
                {
                    // i = 0 is today and i = 6 is six days back, which gives seven days including
                    // today. Each call rereads the whole file, so one weekly summary reads it
                    // seven times.
                    var date = today.AddDays(-i);
                    var summary = await GetDailySummaryAsync(date, goalAmount);
                    summaries.Add(summary);
                }

                // The loop builds the list newest first, and sorting by Date returns it oldest
                // first, ending with today.
                return summaries.OrderBy(s => s.Date).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting weekly water intake summary: {ex.Message}");
                return new List<DailyWaterSummary>();
            }
        }

        /// <summary>
        /// 备份用户数据到指定路径
        /// </summary>
        public async Task<bool> BackupUserDataAsync(string backupPath)
        {
            try
            {
                // The backup folder is created if needed; CreateDirectory also creates any missing
                // parent folders.
                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }

                // 备份用户数据文件
                string userDataPath = Path.Combine(_dataFolderPath, USER_DATA_FILENAME);
                // Each file is copied only if it exists, and the copy overwrites any file of the
                // same name in the backup folder. The method returns true even when neither file
                // existed and nothing was copied.
                if (File.Exists(userDataPath))
                {
                    string backupUserDataPath = Path.Combine(backupPath, USER_DATA_FILENAME);
                    // File.Copy has no async form, so Task.Run moves the copy off the calling
                    // thread.
                    await Task.Run(() => File.Copy(userDataPath, backupUserDataPath, true));
                }

                // 备份水摄入记录文件
                string waterIntakePath = Path.Combine(_dataFolderPath, WATER_INTAKE_FILENAME);
                if (File.Exists(waterIntakePath))
                {
                    string backupWaterIntakePath = Path.Combine(backupPath, WATER_INTAKE_FILENAME);
                    await Task.Run(() => File.Copy(waterIntakePath, backupWaterIntakePath, true));
                }

                Console.WriteLine($"User data backed up to: {backupPath}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error backing up user data: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 从备份恢复用户数据
        /// </summary>
        public async Task<bool> RestoreUserDataAsync(string restorePath)
        {
            try
            {
                // Unlike backup, a missing folder is reported as a failure instead of being
                // created.
                if (!Directory.Exists(restorePath))
                {
                    Console.WriteLine("Restore path does not exist");
                    return false;
                }

                // 恢复用户数据文件
                string backupUserDataPath = Path.Combine(restorePath, USER_DATA_FILENAME);
                // Restored files replace the local ones. A file absent from the backup leaves the
                // local file as it was, so a restore can mix backed-up data with current data.
                if (File.Exists(backupUserDataPath))
                {
                    string userDataPath = Path.Combine(_dataFolderPath, USER_DATA_FILENAME);
                    await Task.Run(() => File.Copy(backupUserDataPath, userDataPath, true));
                }

                // 恢复水摄入记录文件
                string backupWaterIntakePath = Path.Combine(restorePath, WATER_INTAKE_FILENAME);
                if (File.Exists(backupWaterIntakePath))
                {
                    string waterIntakePath = Path.Combine(_dataFolderPath, WATER_INTAKE_FILENAME);
                    await Task.Run(() => File.Copy(backupWaterIntakePath, waterIntakePath, true));
                }

                Console.WriteLine($"User data restored from {restorePath}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error restoring user data: {ex.Message}");
                return false;
            }
        }
    }
}
