/*
 * Declares a native helper that sets one attribute on a window handle through dwmapi, and a static
 * holder of trial-related values: an enabled flag plus endpoint, modulus and exponent strings.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace OrbitaSchedule
{
    internal static class GridNative
    {
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd,int attribute,ref int value,int size);
        /// <summary>
        /// Passes the value 1 as a four-byte int for attribute 20 of the given handle. The returned
        /// status code is ignored, and any exception from loading or calling the native entry point
        /// is swallowed, so callers never fail here.
        /// </summary>
        public static void DarkCaption(nint handle) { try { var dark=1; DwmSetWindowAttribute(handle,20,ref dark,4); } catch {} }
    }
}

public static class OrbitaTrialSettings
{
    public static readonly bool Enabled;
    public const string Endpoint = "";
    public const string Modulus = "2Cz5cucJL6SD8t/ydiW2Wp6W57V0R6S80dwM6oua7lib7mJT5iHuzqFiB/Z9v0CATdrVaS79ozNuPSbXpNoiSeUo+NWLGaKHQv3XPreaeoAPangR4AuMz6Ik5efyN6D1s525H61d6h5gzJZtTFnakh9LjlOLpoxI84/cutVVhoXEvqSsQtjdODkVVIO4dccnclqhrZ/NsDEloiftbteTqEA24NkIUoq75gKs0j5u4Gg3D3RlWJVFvzl/JbIjtNFwKAR1VmJY3I01M4Spr2AtIbmQutTh3e6DooBa+PexFSfLrZcFkQADG4zrnDVlIjc5teSEvLtiNGNH9iz36dtxGhP4DLqnU9dGQ/+5C1iuTNJ0KujBboo6DrCuaAa8fTVBX3fLw9EwQO1okzIOUUUnIKZQk7B7zD4fEDyPzi07x9jJsrPNIALoAEwOvUz2x34RhfZRhXmwQVIdY7KQgvkFSW9gD0J2zIQ60pV4s6uTAFNkvreSgaAwzTkqGyU36gE9";
    public const string Exponent = "AQAB";
}
