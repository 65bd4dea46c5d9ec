// Stand-in for the platform part of Xamarin.Essentials: the device's saved settings (in memory, set by the
// host program from its arguments), the installed version and a device whose user grants what is asked.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private static readonly ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>();

        /// <summary>A stored value of another type (a host argument is text) is converted to the asked one.</summary>
        private static T Get<T>(string key, T defaultValue) =>
            Values.TryGetValue(key, out var value) && value != null
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;

        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);
        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);
        public static void Set(string key, string value) => Values[key] = value;
        public static void Set(string key, int value) => Values[key] = value;
        public static void Set(string key, bool value) => Values[key] = value;
        public static void Clear() => Values.Clear();
    }

    public static class VersionTracking
    {
        private static bool _tracked;

        public static void Track() => _tracked = true;

        /// <summary>The version of the program that hosts the app.</summary>
        public static string CurrentVersion =>
            _tracked ? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0" : null;
    }

    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4,
    }

    public static class Permissions
    {
        private static readonly ConcurrentDictionary<Type, PermissionStatus> Statuses = new ConcurrentDictionary<Type, PermissionStatus>();

        public abstract class BasePermission
        {
        }

        public class BasePlatformPermission : BasePermission
        {
        }

        public class Camera : BasePlatformPermission
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(Statuses.TryGetValue(typeof(TPermission), out var status) ? status : PermissionStatus.Unknown);

        /// <summary>The user of this device grants each permission when asked.</summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(Statuses[typeof(TPermission)] = PermissionStatus.Granted);
    }
}
