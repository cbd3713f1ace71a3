// Stand-in for Xamarin.Essentials DeviceInfo: reports this machine.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Model => Dmi("product_name");

        public static string Manufacturer => Dmi("sys_vendor");

        public static string Name => Environment.MachineName;

        public static string VersionString => Environment.OSVersion.Version.ToString();

        /// <summary>
        /// Holds this machine's OS description, not one of the library's named platforms such as
        /// Android.
        /// </summary>
        public static DevicePlatform Platform => new DevicePlatform(RuntimeInformation.OSDescription);

        public static DeviceIdiom Idiom => new DeviceIdiom("Desktop");

        public static DeviceType DeviceType => DeviceType.Physical;

        static string Dmi(string name)
        {
            try
            {
                return File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
            }
            catch (Exception)
            {
                return "unknown";
            }
        }
    }

    public enum DeviceType
    {
        Unknown,
        Physical,
        Virtual
    }

    public readonly struct DevicePlatform
    {
        readonly string name;

        public DevicePlatform(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    public readonly struct DeviceIdiom
    {
        readonly string name;

        public DeviceIdiom(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
