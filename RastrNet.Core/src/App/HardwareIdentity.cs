/*
 * Builds a machine identifier by joining a firmware UUID, a network identifier, the CPU name and
 * the logical processor count, each followed by a separator. The joined text is Base64-encoded
 * twice and cached for the life of the process. GetHardwareId is the public entry: it retries the
 * computation once on an exception and returns an empty string rather than throwing. The separator
 * comes from NativeMethods.GMST and falls back to "|" when that returns null or empty.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using RastrNet.Core;

namespace App;

public static class HardwareIdentity
{
	private static bool _diagnostic;

	private static int _callCounter;

	private static string? _cached;

	private static readonly string DiagLogFolder;

	public static bool Enabled
	{
		get
		{
			return _diagnostic;
		}
		set
		{
			_diagnostic = value;
		}
	}

	static HardwareIdentity()
	{
		_diagnostic = false;
		// When no assembly directory is found, Combine("", "logs") gives a relative "logs" path
		// under the current directory.
		DiagLogFolder = Path.Combine(Path.GetDirectoryName(typeof(HardwareIdentity).Assembly.Location) ?? "", "logs");
	}

	/// <summary>
	/// Builds without DEBUG drop these calls along with their argument evaluation, and failures
	/// writing either log are swallowed.
	/// </summary>
	[Conditional("DEBUG")]
	private static void Diag(string msg)
	{
		try
		{
			string text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [tid={Thread.CurrentThread.ManagedThreadId} MTA={Thread.CurrentThread.GetApartmentState()}] {msg}\n";
			File.AppendAllText(Path.Combine(DiagLogFolder, "HardwareId.log"), text);
			Logger.Write("[HardwareId] " + msg);
		}
		catch
		{
		}
	}

	public static string GetHardwareId(bool unused, bool ignoreDiag = false)
	{
		Interlocked.Increment(ref _callCounter);
		try
		{
			return Compute() ?? "";
		}
		catch (Exception)
		{
			// The second attempt only runs after an exception. Compute catches most failures
			// itself and returns "", which is not retried.
			try
			{
				return Compute() ?? "";
			}
			catch
			{
				return "";
			}
		}
	}

	private static string? Compute()
	{
		// Only a successful result is cached. A caught failure returns "" without setting _cached,
		// so the next call recomputes.
		if (_cached != null)
		{
			return _cached;
		}
		try
		{
			StringBuilder stringBuilder = new StringBuilder();
			string text = NativeMethods.GMST(12, false);
			if (string.IsNullOrEmpty(text))
			{
				text = "|";
			}
			string value = FirmwareUuidReader.ReadSystemUuid();
			string value2 = NetworkIdentity.GetNetworkId();
			string value3;
			try
			{
				value3 = GetCpuName();
			}
			catch
			{
				value3 = "unknown_cpu";
			}
			string value4 = Environment.ProcessorCount.ToString();
			stringBuilder.Append(value).Append(text);
			stringBuilder.Append(value2).Append(text);
			stringBuilder.Append(value3).Append(text);
			stringBuilder.Append(value4).Append(text);
			// Example: uuid U, network N, CPU C, 8 processors and separator "|" give "U|N|C|8|"
			// before encoding. The separator also trails the last field.
			return _cached = Base64Helper.EncodeBase64(Base64Helper.EncodeBase64(stringBuilder.ToString()));
		}
		catch (Exception)
		{
			return "";
		}
	}

	private static string GetCpuName()
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			try
			{
				string[] array = File.ReadAllText("/proc/cpuinfo").Split('\n');
				foreach (string text in array)
				{
					// The first matching line that contains a colon wins, and the text after the
					// colon is trimmed.
					if (text.StartsWith("model name") || text.StartsWith("Hardware"))
					{
						int num = text.IndexOf(':');
						if (num >= 0)
						{
							return text.Substring(num + 1).Trim();
						}
					}
				}
			}
			catch
			{
			}
			return "unknown_cpu";
		}
		try
		{
			using RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0");
			if (registryKey != null)
			{
				return registryKey.GetValue("ProcessorNameString")?.ToString() ?? "unknown_cpu";
			}
		}
		catch
		{
		}
		return "unknown_cpu";
	}
}
