/*
 * Appends timestamped UTF-8 lines to a main debug log or to per-feature files. It drops any
 * message containing one of a fixed set of markers and any feature whose name matches a silenced
 * name. The log directory is resolved on first use: the assembly's folder if a probe file can be
 * written there, else RastrNet\logs under local application data. All writes share one lock and
 * swallow I/O failures, so logging does not throw to callers.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace App;

public static class Logger
{
	private static readonly object _lock = new object();

	private static readonly Encoding _utf8NoBom = new UTF8Encoding(false);

	private static readonly string[] _silencedFeatures = new string[] { "Registration", "HardwareId", "UI", "License", "Key", "Keys" };

	private static readonly string[] _silencedMarkers = new string[]
	{
		"[HardwareId]", "[Simple3Des]", "[StringObf]", "[Reg]", "[IsCurrentKey]", "[SaveFile]", "[GetCoder]", "[RegistrationService]", "[LicenseGate]", "[Fallback]",
		"[License]", "gvky=", "auth XML", "hwid=", "sep="
	};

	/// <summary>
	/// This is set on the first LogDirectory read and then reused. It is not guarded by _lock, so
	/// concurrent first reads may each run the probe.
	/// </summary>
	private static string? _resolvedLogDir;

	private static string LogDirectory
	{
		get
		{
			if (_resolvedLogDir != null)
			{
				return _resolvedLogDir;
			}
			string? dir = null;
			try
			{
				dir = Path.GetDirectoryName(typeof(Logger).Assembly.Location);
			}
			catch
			{
			}
			if (string.IsNullOrEmpty(dir))
			{
				dir = AppContext.BaseDirectory;
			}
			try
			{
				Directory.CreateDirectory(dir);
				// Writing and deleting a probe file tests write access, which CreateDirectory
				// alone does not show.
				string path = Path.Combine(dir, ".rastrnet_wprobe");
				File.WriteAllText(path, "x");
				File.Delete(path);
			}
			catch
			{
				dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RastrNet", "logs");
				try
				{
					Directory.CreateDirectory(dir);
				}
				catch
				{
				}
			}
			// The fallback path is kept even if creating it failed. Later appends to it then fail
			// silently inside WriteLine.
			_resolvedLogDir = dir ?? ".";
			return _resolvedLogDir;
		}
	}

	public static string DebugLogPath => Path.Combine(LogDirectory, "RastrNet_debug.log");

	private static string LogFolder
	{
		get
		{
			// Per-feature files go in a logs subfolder under the resolved directory, which is
			// created again if needed on every access.
			string dir = Path.Combine(LogDirectory, "logs");
			try
			{
				Directory.CreateDirectory(dir);
			}
			catch
			{
			}
			return dir;
		}
	}

	[Conditional("DEBUG")]
	public static void WriteDebug(string? message)
	{
		WriteLine(DebugLogPath, Stamp(message));
	}

	public static void Write(string? message)
	{
		if (!HasSilencedMarker(message))
		{
			WriteLine(DebugLogPath, Stamp(message));
		}
	}

	/// <summary>
	/// A null or empty feature goes to the main debug log. A feature exactly matching a silenced
	/// name is written nowhere.
	/// </summary>
	public static void WriteCategory(string? featureName, string? message)
	{
		if (string.IsNullOrEmpty(featureName))
		{
			Write(message);
		}
		else if (!IsSilencedFeature(featureName) && !HasSilencedMarker(message))
		{
			// Invalid file-name characters become underscores, so a feature named "Net/Io" writes
			// to "Net_Io.log".
			WriteLine(Path.Combine(LogFolder, SanitizeFileName(featureName!) + ".log"), Stamp(message));
		}
	}

	public static void WriteException(string? featureName, Exception? ex)
	{
		// Only the feature name is screened here, and the exception text is written unfiltered. A
		// null exception goes through Write, which screens the combined text.
		if (HasSilencedMarker(featureName))
		{
			return;
		}
		if (ex == null)
		{
			Write(featureName + ": (null exception)");
			return;
		}
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(Stamp(featureName + ": " + ex.GetType().FullName + ": " + ex.Message));
		if (ex.InnerException != null)
		{
			stringBuilder.Append(Stamp("  inner: " + ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message));
		}
		WriteLine(DebugLogPath, stringBuilder.ToString());
	}

	/// <summary>
	/// This is a case-insensitive substring test, so "HWID=" also matches. Null or empty input
	/// never matches.
	/// </summary>
	private static bool HasSilencedMarker(string? value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return false;
		}
		foreach (string marker in _silencedMarkers)
		{
			if (value!.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
		}
		return false;
	}

	private static bool IsSilencedFeature(string? value)
	{
		foreach (string feature in _silencedFeatures)
		{
			if (string.Equals(value, feature, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}
		return false;
	}

	private static string Stamp(string? message)
	{
		// Each stamped entry ends with its own newline, so WriteException's two stamped parts come
		// out as two lines.
		return string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}\n", DateTime.Now, message);
	}

	private static void WriteLine(string path, string line)
	{
		try
		{
			lock (_lock)
			{
				File.AppendAllText(path, line, _utf8NoBom);
			}
		}
		catch
		{
		}
	}

	private static string SanitizeFileName(string name)
	{
		char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
		foreach (char oldChar in invalidFileNameChars)
		{
			name = name.Replace(oldChar, '_');
		}
		return name;
	}
}
