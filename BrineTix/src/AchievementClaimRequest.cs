/*
 * Keeps an achievement id, version string and tier as public fields of a Serializable class.
 */
using System;
using System.Security.Cryptography;
using BrineTix.Core;
using UnityEngine;
using UnityEngine.Networking;
namespace BrineTix
{[Serializable]
    internal sealed class AchievementClaimRequest
    {
        public string achievementId;
        public string version;
        public int tier;
    }

}
