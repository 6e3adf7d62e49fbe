namespace Nordelin.Core.Engine.DataEnvelopes.Models
{
  /// <summary>
  /// Encapsulates related settings for encrypting or signing data
  /// </summary>
  public enum DataEnvelopeType
  {
    // "Hash" only; will not have certificate included in data envelope
    HashEnvelopedData = 0,
    // "Auth" will have certificate included in data envelope
    AuthEnvelopedData,
    // "AuthEncrypt" will have certificate included in data envelope
    AuthEncryptedEnvelopedData,
  }
}
