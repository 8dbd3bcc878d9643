/*
 * Declares two private string constants, a product name and a settings key, for this partial
 * static class.
 */
using System.Text.Json;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;

namespace App.Map;

public static partial class AppConstants
{
    private const string ProductName = "RastrNet";
    private const string SettingsKey = "RasterizeSettings";
}
