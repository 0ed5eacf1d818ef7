// Stand-in for System.Security.Cryptography.AesGcm, which .NET Framework 4.8 lacks:
// only the members AssetVault calls, with the work done by BouncyCastle's GCM over AES.
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;

namespace System.Security.Cryptography;

/// <summary>AES-GCM authenticated encryption with a fixed key and tag size.</summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagBits;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagBits = tagSizeInBytes * 8;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext,
        Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
    }

    /// <exception cref="CryptographicException">The tag doesn't verify.</exception>
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
        Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        try { Run(false, nonce, input, associatedData).CopyTo(plaintext); }
        catch (InvalidCipherTextException e) { throw new CryptographicException(e.Message, e); }
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> aad)
    {
        var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagBits, nonce.ToArray(), aad.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, n);
        return output;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
