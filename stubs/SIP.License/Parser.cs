// Stand-in for the outside SIP.License licence library (Parser.Check), which no package
// registry serves. It validates nothing and refuses every key: Check always returns a non-empty
// errorMsg that does not start with "future", so LicenseCheckService never counts a key as
// valid. No key, argument, setting or date makes it pass.

namespace SIP.License;

/// <summary>
/// Result of <see cref="Parser.Check"/>. A non-empty errorMsg means the key was refused.
/// </summary>
public class CheckResult
{
    public string errorMsg = string.Empty;
}

public static class Parser
{
    /// <summary>
    /// Always refuses: the licence library this stands in for is not available.
    /// </summary>
    public static CheckResult Check(string key, string product, int option, object? extra)
    {
        return new CheckResult
        {
            errorMsg = "License check is not available in this build.",
        };
    }
}
