/*
 * Supplies the 32-byte key of an encrypted pack by its key id. The caller zeroes the returned
 * array after use, so a provider hands out a copy.
 */
namespace OpenFM.Core;

public interface IOfmKeyProvider
{
    byte[] GetKey(string keyId);
}
