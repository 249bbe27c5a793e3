/*
 * Holds the target animation frame rate, 60 or 120 fps, and builds dispatcher timers that tick at
 * that rate. The constructor decides high-rate support once, from the platform being Android at
 * major version 10 or later. It then starts in standard mode whatever that result is.
 * EnableHighFrameRate switches to 120 only when support was detected, and StartAnimationTimer
 * reads the interval at the moment it is called.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;

namespace HydroPal.Services
{
    /// <summary>
    /// 管理应用程序的帧率，特别是针对支持高帧率(120fps)的设备
    /// </summary>
    public class FrameRateService
    {
        // 当前推荐的帧率值
        private const int DEFAULT_FPS = 60; // 默认帧率(标准)
        /// <summary>
        /// FrameIntervalMs is 1000 divided by the current rate: about 16.67 ms at 60 fps and about
        /// 8.33 ms at 120 fps.
        /// </summary>
        private const int HIGH_FPS = 120;   // 高帧率(支持的设备)
        
        // 当前的帧率目标值(毫秒)
        public double FrameIntervalMs => 1000.0 / _currentFps;
        
        // 是否启用了高帧率模式
        public bool IsHighFrameRateEnabled { get; private set; } = false;
        
        // 设备是否支持高帧率
        public bool DeviceSupportsHighFrameRate { get; private set; } = false;
        
        // 当前帧率
        private int _currentFps = DEFAULT_FPS;
        
        // 构造函数
        public FrameRateService()
        {
            // 检测设备是否支持高帧率
            DetectHighFrameRateSupport();
            
            // 设置默认帧率
            SetStandardFrameRate();
        }
        
        // 检测设备是否支持高帧率显示
        private void DetectHighFrameRateSupport()
        {
            try
            {
                // Android部分旗舰设备支持高刷新率
                
                // 获取设备信息并判断是否支持高帧率
                DeviceSupportsHighFrameRate = DeviceInfo.Platform == DevicePlatform.Android && 
                    DeviceInfo.Version.Major >= 10; // Android 10+ 部分旗舰设备支持
                
                System.Console.WriteLine($"设备支持高帧率: {DeviceSupportsHighFrameRate}");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"检测高帧率支持时出错: {ex.Message}");
                DeviceSupportsHighFrameRate = false;
            }
        }
        
        // 启用高帧率模式(如果设备支持)
        public void EnableHighFrameRate()
        {
            if (!DeviceSupportsHighFrameRate)
            {
                System.Console.WriteLine("设备不支持高帧率，将使用标准帧率");
                // On an unsupported device this resets to standard mode, so IsHighFrameRateEnabled
                // ends up false.
                SetStandardFrameRate();
                return;
            }
            
            _currentFps = HIGH_FPS;
            IsHighFrameRateEnabled = true;
            System.Console.WriteLine($"已启用高帧率模式: {_currentFps}fps");
        }
        
        // 设置标准帧率
        public void SetStandardFrameRate()
        {
            _currentFps = DEFAULT_FPS;
            IsHighFrameRateEnabled = false;
            System.Console.WriteLine($"已设置标准帧率模式: {_currentFps}fps");
        }
        
        // 启动按当前帧率运行的动画计时器
        public IDispatcherTimer? StartAnimationTimer(Func<bool> callback)
        {
            if (callback == null)
                return null;
                
            var timer = Application.Current.Dispatcher.CreateTimer();
            // The interval is fixed when the timer is created, so switching the frame rate later
            // does not change timers that are already running.
            timer.Interval = TimeSpan.FromMilliseconds(FrameIntervalMs);
            timer.Tick += (s, e) => 
            {
                // The callback returns true to keep ticking, and returning false stops this timer
                // after that tick. The timer is returned so the caller can also stop it. A null
                // callback returns null without creating a timer.
                if (!callback())
                {
                    timer.Stop();
                }
            };
            
            timer.Start();
            return timer;
        }
    }
} 
