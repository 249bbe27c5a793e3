/*
 * Keeps water intake records in an in-memory list that is loaded once from a Preferences key at
 * construction. All queries are answered from that list, and the whole list is rewritten as JSON
 * after each add or delete. Records are stored under this service's own key, separately from the
 * JSON files used by UserDataService.
 */
using HydroPal.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace HydroPal.Services
{
    public class WaterIntakeService
    {
        private const string WATER_INTAKE_PREFERENCES_KEY = "water_intake_data";
        /// <summary>
        /// Not null after construction, because every branch of LoadWaterIntakes assigns a list.
        /// </summary>
        private List<WaterIntake> _waterIntakes = new List<WaterIntake>();

        public WaterIntakeService()
        {
            LoadWaterIntakes();
        }

        // 添加新的水摄入记录
        public void AddWaterIntake(double amount, string note = "")
        {
            var intake = new WaterIntake(amount, note);
            _waterIntakes.Add(intake);
            SaveWaterIntakes();
        }

        // 删除水摄入记录
        public bool DeleteWaterIntake(Guid id)
        {
            // Only the first record with a matching Id is removed. False means nothing matched and
            // nothing was saved.
            var intake = _waterIntakes.FirstOrDefault(i => i.Id == id);
            if (intake != null)
            {
                _waterIntakes.Remove(intake);
                SaveWaterIntakes();
                return true;
            }
            return false;
        }

        // 根据ID获取水摄入记录
        public WaterIntake GetWaterIntakeById(Guid id)
        {
            // Returns null when no record has this Id.
            return _waterIntakes.FirstOrDefault(i => i.Id == id);
        }

        // 获取指定日期的水摄入记录
        public List<WaterIntake> GetIntakesForDate(DateTime date)
        {
            // Compares calendar dates only, so every record from midnight to midnight of that day
            // matches.
            return _waterIntakes.Where(i => i.Timestamp.Date == date.Date).ToList();
        }

        // 获取某一天的水摄入摘要
        public DailyWaterSummary GetDailySummary(DateTime date, double goalAmount)
        {
            var summary = new DailyWaterSummary(date, goalAmount);
            var intakes = GetIntakesForDate(date);

            foreach (var intake in intakes)
            {
                summary.AddIntake(intake);
            }

            return summary;
        }

        // 获取一周的水摄入摘要
        public List<DailyWaterSummary> GetWeeklySummary(double goalAmount)
        {
            var summaries = new List<DailyWaterSummary>();
            var today = DateTime.Today;

            // Covers seven days, from today back to six days ago, and the sort returns them oldest
            // first.
            for (int i = 0; i < 7; i++)
            {
                var date = today.AddDays(-i);
                summaries.Add(GetDailySummary(date, goalAmount));
            }

            return summaries.OrderBy(s => s.Date).ToList();
        }

        // 保存水摄入数据
        private void SaveWaterIntakes()
        {
            // The full list is serialized each time, so the stored string grows with every record
            // added.
            string waterData = JsonSerializer.Serialize(_waterIntakes);
            Preferences.Set(WATER_INTAKE_PREFERENCES_KEY, waterData);
        }

        // 加载水摄入数据
        private void LoadWaterIntakes()
        {
            string waterData = Preferences.Get(WATER_INTAKE_PREFERENCES_KEY, string.Empty);
            // A missing value, the JSON literal null and unreadable data all make the service
            // start with an empty list. The stored string itself stays as it is until the next
            // save overwrites it.
            if (!string.IsNullOrEmpty(waterData))
            {
                try
                {
                    var intakes = JsonSerializer.Deserialize<List<WaterIntake>>(waterData);
                    if (intakes != null)
                    {
                        _waterIntakes = intakes;
                    }
                    else
                    {
                        _waterIntakes = new List<WaterIntake>();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error loading water intake data: {ex.Message}");
                    _waterIntakes = new List<WaterIntake>();
                }
            }
            else
            {
                _waterIntakes = new List<WaterIntake>();
            }
        }
    }
}
