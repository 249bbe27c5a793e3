/*
 * Fronts UserDataService for water intake records and holds an in-memory list of them, loaded once
 * in the constructor, which blocks until the load is done. Adding and all the read methods go
 * straight to UserDataService, and adding then reloads the whole list so the cache matches
 * storage. Deleting, updating and clearing edit the cached list first and then write the entire
 * list back through SaveWaterIntakesAsync. Those edits therefore act on the cache as it was last
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HydroPal.Models;

namespace HydroPal.Services
{
    public class EnhancedWaterIntakeService
    {
        private readonly UserDataService _userDataService;
        
        // 添加缓存以提高性能
        private List<WaterIntake> _waterIntakes = new List<WaterIntake>();
        
        public EnhancedWaterIntakeService(UserDataService userDataService)
        {
            _userDataService = userDataService;
            // Task.Run moves the load off the calling thread before .Result blocks, so an await
            // inside the load does not need the blocked thread to resume. An exception from the
            // load surfaces here, wrapped in an AggregateException.
            _waterIntakes = Task.Run(async () => 
                await _userDataService.LoadWaterIntakeDataAsync()
            ).Result;
        }
        
        /// <summary>
        /// 添加活动水分记录
        /// </summary>
        public async Task AddWaterIntakeAsync(double amount, string note = "", DateTime? timestamp = null)
        {
            // The record is written through UserDataService rather than into the cache. The reload
            // after it is what makes the record visible to DeleteWaterIntakeAsync and
            // UpdateWaterIntakeAsync.
            await _userDataService.AddWaterIntakeAsync(amount, note, timestamp);
            
            // 刷新缓存
            _waterIntakes = await _userDataService.LoadWaterIntakeDataAsync();
        }
        
        /// <summary>
        /// 获取指定日期的记录
        /// </summary>
        public async Task<List<WaterIntake>> GetIntakesForDateAsync(DateTime date)
        {
            // Read from storage through UserDataService, not from _waterIntakes.
            return await _userDataService.GetIntakesForDateAsync(date);
        }
        
        /// <summary>
        /// 获取指定日期的摘要
        /// </summary>
        public async Task<DailyWaterSummary> GetDailySummaryAsync(DateTime date, double goalAmount)
        {
            return await _userDataService.GetDailySummaryAsync(date, goalAmount);
        }
        
        /// <summary>
        /// 获取最近7天的摘要
        /// </summary>
        public async Task<List<DailyWaterSummary>> GetWeeklySummaryAsync(double goalAmount)
        {
            return await _userDataService.GetWeeklySummaryAsync(goalAmount);
        }
        
        /// <summary>
        /// 保存水份摄入记录
        /// </summary>
        private async Task SaveWaterIntakesAsync()
        {
            try
            {
                // Writes the whole cached list, not just the changed record.
                await _userDataService.SaveWaterIntakeDataAsync(_waterIntakes);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error saving water intake records: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// 加载水分摄入数据
        /// </summary>
        private async Task LoadWaterIntakesAsync()
        {
            try
            {
                var intakes = await _userDataService.LoadWaterIntakeDataAsync();
                // A null result and any load error both end in an empty list, so this method never
                // leaves the cache null.
                if (intakes != null)
                {
                    _waterIntakes = intakes;
                    System.Console.WriteLine($"Loaded {_waterIntakes.Count} water intake records");
                }
                else
                {
                    _waterIntakes = new List<WaterIntake>();
                    System.Console.WriteLine("No water intake data found, creating new empty list");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error loading water intake records: {ex.Message}");
                _waterIntakes = new List<WaterIntake>();
            }
        }
        
        /// <summary>
        /// 删除指定的水分记录
        /// </summary>
        public async Task DeleteWaterIntakeAsync(Guid intakeId)
        {
            // Finds only the first record with this Id. An unknown Id changes nothing and skips
            // the save.
            var intake = _waterIntakes.FirstOrDefault(i => i.Id == intakeId);
            if (intake != null)
            {
                _waterIntakes.Remove(intake);
                await SaveWaterIntakesAsync();
                System.Console.WriteLine($"Deleted water intake record with ID {intakeId}");
            }
        }
        
        /// <summary>
        /// 更新水分记录
        /// </summary>
        public async Task UpdateWaterIntakeAsync(Guid intakeId, double newAmount, string? newNote = null)
        {
            var intake = _waterIntakes.FirstOrDefault(i => i.Id == intakeId);
            if (intake != null)
            {
                // The cached record is changed in place before saving, so if the save throws the
                // cache keeps the new amount. A null note keeps the old note, while an empty
                // string replaces it.
                intake.Amount = newAmount;
                if (newNote != null)
                {
                    intake.Note = newNote;
                }
                await SaveWaterIntakesAsync();
                System.Console.WriteLine($"Updated water intake record with ID {intakeId}");
            }
        }
        
        /// <summary>
        /// 清除所有水分记录
        /// </summary>
        public async Task ClearAllWaterIntakesAsync()
        {
            _waterIntakes.Clear();
            await SaveWaterIntakesAsync();
            System.Console.WriteLine("Cleared all water intake records");
        }
        
        /// <summary>
        /// 清除指定日期之前的记录
        /// </summary>
        public async Task ClearWaterIntakesBeforeDateAsync(DateTime date)
        {
            int countBefore = _waterIntakes.Count;
            // Compares dates only, so records on the given day are kept whatever their time.
            // Passing a date at 15:00 keeps that day's 09:00 record and drops the previous day's
            // records. countBefore minus countAfter is the number removed.
            _waterIntakes = _waterIntakes.Where(i => i.Timestamp.Date >= date.Date).ToList();
            int countAfter = _waterIntakes.Count;
            
            await SaveWaterIntakesAsync();
            System.Console.WriteLine($"Cleared water intake records before {date.ToShortDateString()}, deleted {countBefore - countAfter} records");
        }
    }
} 
