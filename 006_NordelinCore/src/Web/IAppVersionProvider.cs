namespace Nordelin.Core.Web
{
  public interface IAppVersionProvider
  {
    /// <summary>
    /// Returns true and sets newVersion only when a newer version is available.
    /// </summary>
    bool CheckForNewVersion(out AppVersionInfo newVersion);
  }
}
