using System.IO;

namespace Basemap;

/// <summary>
/// Registration key check (twin of 001 App.Map.RegistrationKeyStore). No key format exists in
/// this code, so the key file is read but never accepted and no key is made.
/// </summary>
public class LicenseRegistrationCheck
{
    public bool IsRegistered()
    {
        string path = LicenseGate2.GetKeyFilePath();
        if (File.Exists(path))
            RuntimeLog.WriteLine("[License] " + path + ": " + File.ReadAllBytes(path).Length + " B, key not accepted");
        return false;
    }
}
