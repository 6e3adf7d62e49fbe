namespace Nordelin.Core.Web
{
  public interface IAppVersionProvider
  {
    /// <summary>
    /// Returns true and sets newVersion when the version information was retrieved; the caller
    /// compares it with its own version.
    /// </summary>
    bool CheckForNewVersion(out AppVersionInfo newVersion);
  }
}
