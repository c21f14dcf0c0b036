// Stand-in for the game's server (the real one can't be had): health, sign-in (guest, email code), logout, consent,
// deletion and restore, the bootstrap, the balance file and the active match seat.
using System;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using BrineTix.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BrineTix.Server
{
    static partial class Http
    {
        /// <summary>Names no player may take: they would pass for the game's own staff.</summary>
        static readonly string[] Reserved = { "admin", "moderator", "support", "system" };
        const int CodeSeconds = 600, ResendSeconds = 30, CodeTries = 5, DeletionDays = 7;

        /// <summary>Why a nickname is refused (400: malformed or reserved; 409: taken), or null when it may be held.</summary>
        static (int status, string error) Refusal(string nickname, bool known, Account except = null)
        {
            if (!(known ? AccountClient.ValidKnownNickname(nickname) : AccountClient.ValidNickname(nickname)))
                return (400, "Имя: от " + (known ? AccountClient.KnownNicknameMinLength : AccountClient.NicknameMinLength) + " до " + AccountClient.NicknameMaxLength + " букв, цифр, пробелов, _ или -");
            if (Reserved.Any(r => nickname.Contains(r, StringComparison.OrdinalIgnoreCase))) return (400, "Это имя нельзя использовать");
            return Store.Free(nickname.Trim(), except) ? (0, null) : (409, "Это имя уже занято");
        }

        /// <summary>A free nickname like the one asked for: the name with a number, or the game's guardian name when
        /// the name itself may not be used.</summary>
        static string Similar(string nickname, bool refused)
        {
            var stem = refused ? "Guardian" : nickname.Trim();
            stem = stem.Substring(0, Math.Min(stem.Length, AccountClient.NicknameMaxLength - 4));
            string name;
            do name = stem + RandomNumberGenerator.GetInt32(1000, 10000);
            while (!Store.Free(name));
            return name;
        }

        static void MapAuth(WebApplication app)
        {
            app.MapGet("/health", () => Raw(Join(new AccountReply { status = "ok", apiVersion = Program.ApiVersion, emailLogin = true }, new BalanceVersion(), new Versions())));

            // A guest is known by the secret its device made: the same secret signs the same account in again.
            Open<AccountRequest>(app, "/api/auth/guest", (c, r) =>
            {
                if (string.IsNullOrEmpty(r.guestSecret) || r.guestSecret.Length < 32) return Fail(400, "Нет ключа гостя");
                var a = Store.Accounts.FirstOrDefault(x => x.guestSecret == r.guestSecret);
                var reply = new AccountReply { status = "ok" };
                if (a == null)
                {
                    var nickname = (r.nickname ?? "").Trim();
                    var (status, error) = Refusal(nickname, r.allowSimilar);
                    if (error != null && !r.allowSimilar) return Fail(status, error);
                    if (error != null)
                    {
                        reply.renamedFrom = nickname;
                        reply.renameReason = status == 409 ? "taken" : "refused";
                        nickname = Similar(nickname, status != 409);
                    }
                    a = Store.Create(nickname);
                    a.guestSecret = r.guestSecret;
                }
                reply.token = Store.Issue(a);
                reply.nickname = a.profile.nickname;
                return Json(reply);
            });

            // The code can't be mailed: it is written to standard output.
            Open<AccountRequest>(app, "/api/auth/email/request", (c, r) =>
            {
                var email = (r.email ?? "").Trim();
                if (!MailAddress.TryCreate(email, out var parsed) || parsed.Address != email || !parsed.Host.Contains('.')) return Fail(400, "Неверный адрес почты");
                var link = r.purpose == "link";
                var caller = link ? Caller(c) : null;
                if (link && caller == null) return Fail(401, "Войдите снова");
                var holder = Store.Accounts.FirstOrDefault(x => string.Equals(x.profile.email, email, StringComparison.OrdinalIgnoreCase));
                if (link && holder != null && holder != caller) return Fail(409, "Эта почта уже привязана к другому аккаунту");
                if (!link && holder == null)
                {
                    var (status, error) = Refusal((r.nickname ?? "").Trim(), true);
                    if (error != null) return Fail(status, error);
                }
                var challenge = new EmailChallenge
                {
                    id = Guid.NewGuid().ToString("N"), email = email, nickname = (r.nickname ?? "").Trim(), linkTo = caller?.profile.id,
                    code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"), expires = DateTime.UtcNow.AddSeconds(CodeSeconds)
                };
                Store.Challenges[challenge.id] = challenge;
                Console.WriteLine("email code for " + email + ": " + challenge.code);
                return Json(new AccountReply { status = "ok", challengeId = challenge.id, expiresIn = CodeSeconds, resendAfter = ResendSeconds });
            });

            Open<AccountRequest>(app, "/api/auth/email/verify", (c, r) =>
            {
                if (!Store.Challenges.TryGetValue(r.challengeId ?? "", out var challenge) || challenge.expires < DateTime.UtcNow)
                    return Fail(400, "Код устарел. Запросите новый.");
                if (challenge.code != (r.code ?? "").Trim())
                {
                    if (++challenge.tries >= CodeTries) Store.Challenges.Remove(challenge.id);
                    return Fail(400, "Неверный код");
                }
                Store.Challenges.Remove(challenge.id);
                var a = challenge.linkTo != null ? Store.Accounts.FirstOrDefault(x => x.profile.id == challenge.linkTo)
                    : Store.Accounts.FirstOrDefault(x => string.Equals(x.profile.email, challenge.email, StringComparison.OrdinalIgnoreCase));
                if (a == null && challenge.linkTo != null) return Fail(401, "Войдите снова");
                a ??= Store.Create(Store.Free(challenge.nickname) ? challenge.nickname : Similar(challenge.nickname, false));
                a.profile.email = challenge.email;
                a.profile.emailVerified = true;
                return Json(new AccountReply { status = "ok", token = Store.Issue(a), nickname = a.profile.nickname });
            });

            app.MapPost("/api/auth/logout", (HttpContext c) =>
            {
                lock (Store.Gate) Store.Revoke(c.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
                return Json(new AccountReply { status = "ok" });
            });

            Post<ConsentRequest>(app, "/api/account/consent", (a, r) =>
            {
                if (!ConsentPolicy.ValidVersion(r.privacyVersion)) return Fail(400, "Неизвестная версия политики");
                a.consent = new AccountConsent { privacyVersion = r.privacyVersion, marketing = r.marketing };
                return Json(a.consent);
            });

            // Deletion waits DeletionDays, and the account can be restored until then.
            Post<DeletionRequest>(app, "/api/account/delete", (a, r) =>
            {
                if (string.IsNullOrWhiteSpace(r.confirm)) return Fail(400, "Подтвердите удаление");
                a.deletionAt = Stamp(DateTime.UtcNow.AddDays(DeletionDays));
                return Json(new DeletionReply { deletionAt = a.deletionAt });
            });

            Post<AccountRequest>(app, "/api/account/restore", (a, r) =>
            {
                if (a.deletionAt == "") return Fail(409, "Аккаунт не ждёт удаления");
                a.deletionAt = "";
                return Json(new AccountReply { status = "ok" });
            });

            Get(app, "/api/bootstrap", (a, q) => Raw(Join(Bootstrap(a), new Versions())));

            // The balance this server plays by, in the client's balance file form, and its patch notes when published.
            app.MapGet("/api/balance/{hash}", (string hash) => hash == Balance.Version
                ? Results.Bytes(BalanceBinary.Encode(Balance.Data), "application/octet-stream") : Fail(404, "Нет такого баланса"));
            app.MapGet("/api/balance/{hash}/notes", (string hash) => hash == Balance.Version && Program.Notes != null
                ? Json(Program.Notes) : Fail(404, "Нет заметок к балансу"));

            Get(app, "/api/match/active", (a, q) => Json(a.seat ?? new AccountClient.ActiveMatchSeat()));
        }
    }
}
