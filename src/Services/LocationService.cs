using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
#if ANDROID
using Android.Locations;
using Android.Content;
#endif
using Microsoft.Maui.Storage;

namespace HydroPal.Services
{
    public class LocationService
    {
        private CancellationTokenSource _cancellationTokenSource;
        
        // 添加常量，用于从存储中获取最后使用的城市
        private const string LAST_KNOWN_CITY_KEY = "last_known_city";
        
        public async Task<Location> GetCurrentLocationAsync()
        {
            try
            {
                System.Console.WriteLine("Starting location request...");
                
                // 首先检查位置服务是否已启用
                if (!await IsLocationEnabledAsync())
                {
                    System.Console.WriteLine("Location services are not enabled on the device");
                    return null;
                }
                
                // 检查位置权限
                var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                System.Console.WriteLine($"Initial location permission status: {status}");
                
                if (status != PermissionStatus.Granted)
                {
                    System.Console.WriteLine("Requesting location permission...");
                    status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                    System.Console.WriteLine($"Location permission status after request: {status}");
                    
                    if (status != PermissionStatus.Granted)
                    {
                        System.Console.WriteLine("User denied location permission");
                        return null;
                    }
                }

                // 配置位置请求参数
                var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
                _cancellationTokenSource = new CancellationTokenSource();

                // 获取位置
                System.Console.WriteLine("Getting location...");
                var location = await Geolocation.GetLocationAsync(request, _cancellationTokenSource.Token);
                
                if (location != null)
                {
                    System.Console.WriteLine($"Successfully got location: Latitude={location.Latitude}, Longitude={location.Longitude}");
                    return location;
                }
                else
                {
                    System.Console.WriteLine("Location returned null");
                    return null;
                }
            }
            catch (FeatureNotSupportedException ex)
            {
                // 设备不支持位置功能
                System.Console.WriteLine($"Device does not support location functionality: {ex.Message}");
                return null;
            }
            catch (FeatureNotEnabledException ex)
            {
                // 位置功能未启用
                System.Console.WriteLine($"Location functionality not enabled: {ex.Message}");
                return null;
            }
            catch (PermissionException ex)
            {
                // 权限错误
                System.Console.WriteLine($"Location permission error: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                // 其他错误
                System.Console.WriteLine($"Unable to get location: {ex.GetType().Name} - {ex.Message}");
                if (ex.InnerException != null)
                {
                    System.Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                return null;
            }
        }
        
        /// <summary>
        /// 检查位置服务是否已启用
        /// </summary>
        /// <returns>如果位置服务已启用，返回true；否则返回false</returns>
        private async Task<bool> IsLocationEnabledAsync()
        {
            try
            {
                // 先检查权限是否已授予
                var locationStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                if (locationStatus != PermissionStatus.Granted)
                {
                    System.Console.WriteLine("Location permissions not granted, requesting permission");
                    locationStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                    if (locationStatus != PermissionStatus.Granted)
                    {
                        System.Console.WriteLine("User denied location permission request");
                        return false;
                    }
                }
                
                // Android特定检查: 检查位置提供程序是否开启
                #if ANDROID
                try 
                {
                    // 使用Android原生API检查位置服务
                    var locationManager = Android.App.Application.Context.GetSystemService(Context.LocationService) as Android.Locations.LocationManager;
                    bool isGpsEnabled = locationManager?.IsProviderEnabled(LocationManager.GpsProvider) ?? false;
                    bool isNetworkEnabled = locationManager?.IsProviderEnabled(LocationManager.NetworkProvider) ?? false;
                    
                    System.Console.WriteLine($"Android location service status: GPS={isGpsEnabled}, Network={isNetworkEnabled}");
                    
                    // 如果两个提供程序都未启用，则位置服务被禁用
                    if (!isGpsEnabled && !isNetworkEnabled)
                    {
                        System.Console.WriteLine("Android device location services not enabled");
                        return false;
                    }
                    
                    return true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Error checking Android location service: {ex.Message}");
                    // 继续其他检查方法
                }
                #endif
                
                // 尝试获取最后一次已知位置 - 这是一个轻量级的检查
                try
                {
                    var lastKnownLocation = await Geolocation.GetLastKnownLocationAsync();
                    if (lastKnownLocation != null)
                    {
                        System.Console.WriteLine("Successfully got last known location, location services enabled");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Error getting last known location: {ex.Message}");
                    // 继续后续检查
                }
                
                // 尝试获取当前位置 - 这是最后的检查
                // 如果这能成功，位置服务肯定已启用
                try
                {
                    var location = await Geolocation.GetLocationAsync(new GeolocationRequest
                    {
                        DesiredAccuracy = GeolocationAccuracy.Low, // 使用低精度以更快获取结果
                        Timeout = TimeSpan.FromSeconds(2) // 设置较短的超时，只是用于检查
                    });
                    
                    if (location != null)
                    {
                        System.Console.WriteLine("Successfully got current location, location services enabled");
                        return true;
                    }
                    else
                    {
                        System.Console.WriteLine("Unable to get location, possibly location services not enabled");
                        return false;
                    }
                }
                catch (Microsoft.Maui.ApplicationModel.FeatureNotEnabledException)
                {
                    System.Console.WriteLine("Location services not enabled (FeatureNotEnabledException)");
                    return false;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Error getting current location: {ex.Message}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error checking if location services are enabled: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 保存最后获取的城市名
        /// </summary>
        public void SaveLastKnownCity(string cityName)
        {
            if (!string.IsNullOrEmpty(cityName))
            {
                Preferences.Set(LAST_KNOWN_CITY_KEY, cityName);
                System.Console.WriteLine($"Saved last known city: {cityName}");
            }
        }
        
        /// <summary>
        /// 获取最后使用的城市名
        /// </summary>
        public string GetLastKnownCity()
        {
            string lastCity = Preferences.Get(LAST_KNOWN_CITY_KEY, string.Empty);
            System.Console.WriteLine($"Retrieved last known city: {(string.IsNullOrEmpty(lastCity) ? "None" : lastCity)}");
            return lastCity;
        }
    }
} 
