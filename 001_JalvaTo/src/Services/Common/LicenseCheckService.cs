/*
 * Checks the license key stored in license.txt next to the executable and keeps the result in the
 * static LicenseValid property, which stays false until Check runs.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using JalvaTo.Tools;

namespace JalvaTo.Services.Common;

public static class LicenseCheckService
{
    public static readonly string LicenseFilePath = Path.Combine(AppContext.BaseDirectory, "license.txt");

    public static bool LicenseValid { get; set; }

    public static (bool valid, string? message) ValidateKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return (false, Messages.Localization.GetString("MSG112"));
        var result = SIP.License.Parser.Check(key.Trim(), "OCL", 0, null);
        // An error message that begins with "future", ignoring case, still counts as a valid key.
        // Any other non-empty message is returned as the reason the key is invalid.
        if (!string.IsNullOrEmpty(result.errorMsg) && !result.errorMsg.StartsWith("future", StringComparison.OrdinalIgnoreCase))
            return (false, result.errorMsg);
        return (true, null);
    }

    public static void Check()
    {
        var licFile = new FileInfo(LicenseFilePath);
        // If the file is missing, the key is not read and the license is invalid.
        LicenseValid = licFile.Exists && ValidateKey(File.ReadAllText(licFile.FullName).Trim()).valid;
    }

}
