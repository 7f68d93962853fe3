/*
 * Loads a P-256 ECDSA private key from identity.json in a "selrerio" folder under ApplicationData,
 * or saves the freshly created key there when no file exists. It then publishes the public key and
 * signs hashes. The constructor creates the key object before calling LoadOrGenerate, because
 * loading overwrites that key and generating simply persists it.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;

namespace SelreRio.Core.Crypto;

/// <summary>
/// Manages a local P-256 ECDSA signing identity.
/// Automatically generates a local key pair on first boot and serializes it 
/// to the local computer ApplicationData folder.
/// </summary>
public class NostrIdentity
{
    private ECDsa _ecdsa;

    public string PublicKey { get; private set; } = string.Empty;

    public NostrIdentity()
    {
        _ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        LoadOrGenerate();
    }

    private void LoadOrGenerate()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "selrerio");
        var path = Path.Combine(folder, "identity.json");

        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            var privateKey = JsonSerializer.Deserialize<string>(json);
            // The file holds a JSON string of the base64 private key, the same shape written
            // below.
            _ecdsa.ImportECPrivateKey(Convert.FromBase64String(privateKey ?? string.Empty), out _);
        }
        else
        {
            Directory.CreateDirectory(folder);
            var privateKey = Convert.ToBase64String(_ecdsa.ExportECPrivateKey());
            File.WriteAllText(path, JsonSerializer.Serialize(privateKey));
        }

        var pubInfo = _ecdsa.ExportSubjectPublicKeyInfo();
        // PublicKey is the DER SubjectPublicKeyInfo as lowercase hex, not a raw curve point.
        PublicKey = Convert.ToHexString(pubInfo).ToLowerInvariant();
    }

    public string Sign(string hashHex)
    {
        // hashHex must be valid hex with an even length, or FromHexString throws.
        var hashBytes = Convert.FromHexString(hashHex);
        var signature = _ecdsa.SignHash(hashBytes);
        // SignHash returns the fixed-width r||s form, 64 bytes for P-256, so the result is 128 hex
        // characters.
        return Convert.ToHexString(signature).ToLowerInvariant();
    }
}
