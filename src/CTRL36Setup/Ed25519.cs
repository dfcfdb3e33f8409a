/// <summary>
/// Ed25519 signatures (RFC 8032), handed to BouncyCastle.
/// </summary>
public static class Ed25519
{
    /// <summary>
    /// True when signature is the signature of message under publicKey; a key that is
    /// not 32 bytes or a signature that is not 64 is no signature.
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // message is not checked and must not be null. The length checks keep a key or signature
        // of the wrong size from reaching BouncyCastle.
        if (publicKey == null || publicKey.Length != 32 || signature == null || signature.Length != 64)
            return false;
        return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0,
            message, 0, message.Length);
    }
}
