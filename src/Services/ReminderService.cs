/*
 * Stores reminder settings in Preferences and turns them into one day's local notifications
 * through LocalNotificationCenter. Times are kept as whole minutes since midnight, and the
 * constructor writes defaults of 8:00, 22:00 and 60 minutes on first run. ScheduleReminders
 * cancels every pending notification. It then schedules one notification per interval, today only,
 * from the later of the start time and now up to the end time. EnableReminders and
 * UpdateReminderSettings save their values first and schedule only while reminders are enabled.
 */
using Plugin.LocalNotification;
using System;
using Microsoft.Maui.Storage;

namespace HydroPal.Services
{
    public class ReminderService
    {
        private const string REMINDERS_ENABLED_KEY = "reminders_enabled";
        private const string REMINDER_START_TIME_KEY = "reminder_start_time";
        private const string REMINDER_END_TIME_KEY = "reminder_end_time";
        private const string REMINDER_INTERVAL_KEY = "reminder_interval";

        /// <summary>
        /// 获取或设置是否启用提醒
        /// </summary>
        public bool RemindersEnabled
        {
            get => Preferences.Default.Get(REMINDERS_ENABLED_KEY, false);
            set => Preferences.Default.Set(REMINDERS_ENABLED_KEY, value);
        }

        /// <summary>
        /// 获取或设置提醒开始时间
        /// </summary>
        public TimeSpan ReminderStartTime
        {
            get => TimeSpan.FromMinutes(Preferences.Default.Get(REMINDER_START_TIME_KEY, 480)); // 默认为8:00 AM
            // Stored as whole minutes after midnight, so seconds are dropped: 8:30:45 is saved as
            // 510 and read back as 8:30. The getter's default of 480 is 8:00.
            set => Preferences.Default.Set(REMINDER_START_TIME_KEY, (int)value.TotalMinutes);
        }

        /// <summary>
        /// 获取或设置提醒结束时间
        /// </summary>
        public TimeSpan ReminderEndTime
        {
            get => TimeSpan.FromMinutes(Preferences.Default.Get(REMINDER_END_TIME_KEY, 1320)); // 默认为10:00 PM
            set => Preferences.Default.Set(REMINDER_END_TIME_KEY, (int)value.TotalMinutes);
        }

        /// <summary>
        /// 获取或设置提醒间隔（分钟）
        /// </summary>
        public int ReminderIntervalMinutes
        {
            get => Preferences.Default.Get(REMINDER_INTERVAL_KEY, 60); // 默认60分钟
            set => Preferences.Default.Set(REMINDER_INTERVAL_KEY, value);
        }
        
        /// <summary>
        /// 初始化提醒服务
        /// </summary>
        public ReminderService()
        {
            // 如果是首次运行，设置默认值
            if (!Preferences.Default.ContainsKey(REMINDER_START_TIME_KEY))
            {
                ReminderStartTime = TimeSpan.FromHours(8); // 8:00 AM
            }
            
            if (!Preferences.Default.ContainsKey(REMINDER_END_TIME_KEY))
            {
                ReminderEndTime = TimeSpan.FromHours(22); // 10:00 PM
            }
            
            if (!Preferences.Default.ContainsKey(REMINDER_INTERVAL_KEY))
            {
                ReminderIntervalMinutes = 60; // 1小时
            }
        }

        /// <summary>
        /// 安排基于用户设置和时间的提醒
        /// </summary>
        public void ScheduleReminders()
        {
            // When reminders are off this returns before cancelling, so pending notifications stay
            // until EnableReminders(false) clears them.
            if (!RemindersEnabled)
                return;
                
            // 先取消所有现有通知
            LocalNotificationCenter.Current.CancelAll();
            
            var today = DateTime.Today;
            var startDateTime = today.Add(ReminderStartTime);
            var endDateTime = today.Add(ReminderEndTime);
            
            // 如果当前时间已超过开始时间，则从当前时间开始
            if (startDateTime < DateTime.Now)
                startDateTime = DateTime.Now;
                
            // 计算需要创建的提醒数量
            var interval = TimeSpan.FromMinutes(ReminderIntervalMinutes);
            // With start 8:00, end 22:00, interval 60 and a call at 13:20, the first slot is
            // 13:20. That is the time read a moment earlier, so it is usually not later than the
            // fresh DateTime.Now check. Slots then run from 14:20 through 21:20, giving 8
            // reminders, and 22:20 passes the end. An end time before the start schedules nothing.
            var nextReminder = startDateTime;
            // Ids restart at 1 on every call, which the CancelAll above allows, and grow only for
            // reminders actually shown.
            int notificationId = 1;
            
            // Each pass adds interval to nextReminder, so the loop ends only when the interval is
            // positive.
            while (nextReminder <= endDateTime)
            {
                // 只创建未来的提醒
                if (nextReminder > DateTime.Now)
                {
                    var notification = new NotificationRequest
                    {
                        NotificationId = notificationId,
                        Title = "HydroPal Reminder",
                        Description = "Time to drink water! Stay hydrated for better health.",
                        Schedule = new NotificationRequestSchedule
                        {
                            NotifyTime = nextReminder
                        }
                    };
                    
                    LocalNotificationCenter.Current.Show(notification);
                    notificationId++;
                }
                
                // 添加时间间隔
                nextReminder = nextReminder.Add(interval);
            }
        }
        
        /// <summary>
        /// 启用或禁用提醒
        /// </summary>
        public void EnableReminders(bool enable)
        {
            // The flag is saved before scheduling because ScheduleReminders returns early while it
            // is false.
            RemindersEnabled = enable;
            
            if (enable)
            {
                ScheduleReminders();
            }
            else
            {
                LocalNotificationCenter.Current.CancelAll();
            }
        }
        
        /// <summary>
        /// 更新提醒时间设置
        /// </summary>
        public void UpdateReminderSettings(TimeSpan startTime, TimeSpan endTime, int intervalMinutes)
        {
            // All three values are saved even when reminders are off and take effect at the next
            // scheduling.
            ReminderStartTime = startTime;
            ReminderEndTime = endTime;
            ReminderIntervalMinutes = intervalMinutes;
            
            if (RemindersEnabled)
            {
                ScheduleReminders();
            }
        }
    }
} 
