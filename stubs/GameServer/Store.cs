// Stand-in for the game's server (the real one can't be had): the accounts and what they share (friends, chat), in
// memory. Every read or change of an account happens under Store.Gate.
using System;
using System.Collections.Generic;
using BrineTix;
using BrineTix.Core;

namespace BrineTix.Server
{
    /// <summary>One account as the server holds it: the profile and progress the client reads in its bootstrap.</summary>
    sealed class Account
    {
        public AccountProfile profile = new AccountProfile();
        public ProfileProgress progress = new ProfileProgress();
        public string token, guestSecret;
    }

    static partial class Store
    {
        public static readonly object Gate = new object();
        static readonly Dictionary<string, Account> s_ByToken = new Dictionary<string, Account>();
        static readonly List<Account> s_Accounts = new List<Account>();

        /// <summary>The account whose access token this is, or null.</summary>
        public static Account ByToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (Gate) return s_ByToken.TryGetValue(token, out var a) ? a : null;
        }
    }
}
