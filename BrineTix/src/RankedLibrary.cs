/*
 * Before the first scene loads, reads the Ranked text resource and parses it as a RankedDocument.
 * It passes the result to RankedRules.Configure with a short SHA-256 fingerprint of the raw bytes.
 * A missing asset only logs a warning and returns, and any exception from parsing or configuring
 * is logged rather than thrown.
 */
using System;
using System.Security.Cryptography;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    // Single tunables resource shared by client and Authority. Bundle/build hash proves or rejects same data.
    public static class RankedLibrary
    {
        public const string ResourcePath = "Ranked";
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Load()
        {
            TextAsset asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null) { Debug.LogWarning("Ranked.json не найден: используются значения из кода."); return; }
            try { RankedRules.Configure(JsonUtility.FromJson<RankedDocument>(asset.text), Hash(asset.bytes)); }
            catch (Exception ex) { Debug.LogError("Настройки рейтинга не загружены: " + ex.Message); }
        }
        static string Hash(byte[] bytes)
        {
            // Hex-encodes the 32-byte digest as 64 lowercase characters and keeps the first 16,
            // which is 64 bits of the hash.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes))
                .Replace("-", "").ToLowerInvariant().Substring(0, 16);
        }
    }
}
