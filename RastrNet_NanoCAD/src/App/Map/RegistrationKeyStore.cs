using System.IO;

namespace App.Map;

/// <summary>
/// Registration key check (twin of 004 Basemap.LicenseRegistrationCheck). No key format exists in
/// this code, so the key file is read but never accepted and no key is made.
/// </summary>
public class RegistrationKeyStore
{
    public bool HasValidKey() => b();

    public bool b()
    {
        string path = LicenseGate.KeyFilePath();
        if (File.Exists(path))
            DiagnosticLog.LogLine("[License] " + path + ": " + File.ReadAllBytes(path).Length + " B, key not accepted");
        return false;
    }
}
