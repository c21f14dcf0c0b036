/*
 * Drives ErrorReporter every frame and uploads stored error reports to the account server. Update
 * refreshes context once a second, processes pending work, and flushes repeats every 30 seconds.
 * When no upload is in flight and nextSend has passed, TrySend takes a batch of up to ten report
 * files, or one in single mode, and Send posts it as JSON to the endpoint's /api/errors. Answer
 * deletes the files the server accepted and schedules the next attempt, backing off exponentially
 * on failure. All timing uses unscaled time, so slowing the game clock does not delay reporting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace BrineTix.Diagnostics
{
    public sealed class ErrorReporterPump : MonoBehaviour
    {
        private const float ContextSeconds = 1f;
        private const float RepeatSeconds = 30f;
        private const float IdleSeconds = 10f;
        private const float LimitedSeconds = 300f;
        private const float MaxBackoff = 1800f;
        public static int Sent { get; private set; }
        private float nextContext;
        private float nextRepeats;
        /// <summary>
        /// The first send attempt comes 5 seconds after start (30 / 6).
        /// </summary>
        private float nextSend = RepeatSeconds / 6f;
        /// <summary>
        /// Zero means no current failure streak; Retry then starts at 30 seconds.
        /// </summary>
        private float backoff;
        /// <summary>
        /// Set for the whole coroutine, so only one request is in flight at a time.
        /// </summary>
        private bool sending;
        /// <summary>
        /// Set after a 400 or 413 on a multi-file batch, so the next batch carries one file and a
        /// rejected report can be found alone.
        /// </summary>
        private bool single;
        private void Update()
        {
            // All exceptions are swallowed, so reporting never breaks the frame loop.
            try
            {
                float now = Time.unscaledTime;
                if (now >= nextContext) { nextContext = now + ContextSeconds; ErrorReporter.RefreshContext(); }
                ErrorReporter.ProcessPending();
                ErrorReporter.Beat(false);
                if (now >= nextRepeats) { nextRepeats = now + RepeatSeconds; ErrorReporter.FlushRepeats(); }
                if (!sending && now >= nextSend) TrySend(now);
            }
            catch (Exception) { }
        }
        private void OnApplicationPause(bool paused)
        {
            // Context is refreshed only when going to the background, and before the background
            // flag is set.
            try { if (paused) ErrorReporter.RefreshContext(); ErrorReporter.SetBackground(paused); } catch (Exception) { }
        }
        private void OnApplicationQuit() { try { ErrorReporter.MarkCleanExit(); } catch (Exception) { } }
        private void TrySend(float now)
        {
            AccountClient client = AccountClient.Current;
            string endpoint = client != null ? client.Endpoint : "";
            // With no endpoint, no batch is taken and the next check comes 10 seconds later.
            if (string.IsNullOrEmpty(endpoint)) { nextSend = now + IdleSeconds; return; }
            string body = ErrorReporter.NextBatch(single ? 1 : 10, out List<string> files);
            // files lists the reports in the batch; an empty list means nothing is queued.
            if (files.Count == 0) { nextSend = now + IdleSeconds; return; }
            StartCoroutine(Send(endpoint, client.AccessToken, body, files));
        }
        private IEnumerator Send(string endpoint, string token, string body, List<string> files)
        {
            sending = true;
            long status = 0;
            string text = "";
            UnityWebRequest request = null;
            try
            {
                // A limit of 0 refuses redirects, so the body and bearer token go only to this
                // endpoint; requests time out after 20 seconds.
                request = new UnityWebRequest(endpoint + "/api/errors", "POST")
                {
                    timeout = 20,
                    redirectLimit = 0,
                    downloadHandler = new DownloadHandlerBuffer(),
                    uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body))
                };
                request.SetRequestHeader("Content-Type", "application/json");
                if (!string.IsNullOrEmpty(token)) request.SetRequestHeader("Authorization", "Bearer " + token);
            }
            catch (Exception) { request?.Dispose(); request = null; }
            if (request != null)
            {
                yield return request.SendWebRequest();
                try { status = request.responseCode; text = request.downloadHandler?.text ?? ""; }
                catch (Exception) { status = 0; }
                request.Dispose();
            }
            // An exception in Answer falls back to Retry; sending is cleared either way, so a
            // later Update can send again.
            try { Answer(status, text, files); }
            catch (Exception) { Retry(); }
            sending = false;
        }
        private void Answer(long status, string text, List<string> files)
        {
            float now = Time.unscaledTime;
            // On 200, the reply maps each reportId to its verdict; if an id appears twice, the
            // later entry wins.
            if (status == 200)
            {
                ErrorReply reply = null;
                try { reply = JsonUtility.FromJson<ErrorReply>(text); } catch (ArgumentException) { }
                Dictionary<string, string> answers = new Dictionary<string, string>();
                if (reply?.results != null)
                    foreach (ErrorResultLine line in reply.results)
                        if (line != null && !string.IsNullOrEmpty(line.reportId)) answers[line.reportId] = line.status;
                bool limited = false;
                foreach (string file in files)
                {
                    answers.TryGetValue(ErrorReporter.ReportIdOf(file), out string verdict);
                    // These three verdicts end a report, so its file is deleted, but only stored
                    // and repeated count toward Sent. Any other verdict, or a report missing from
                    // the reply, keeps the file and marks the batch limited.
                    if (verdict == "stored" || verdict == "repeated" || verdict == "invalid")
                    {
                        ErrorReporter.Delete(file);
                        if (verdict != "invalid") Sent++;
                    }
                    else limited = true;
                }
                single = false; backoff = 0;
                // A limited batch waits 300 seconds; otherwise the next batch follows after 1
                // second so a backlog drains quickly.
                nextSend = now + (limited ? LimitedSeconds : 1f);
                return;
            }
            if (status == 400 || status == 413)
            {
                // A rejected multi-file batch is retried one file at a time; a rejected single
                // file is deleted. backoff is not reset on this path.
                if (files.Count > 1) { single = true; nextSend = now + 1f; return; }
                foreach (string file in files) ErrorReporter.Delete(file);
                single = false; nextSend = now + 1f;
                return;
            }
            // Every other status, including 0 from a failed request, backs off.
            Retry();
        }
        private void Retry()
        {
            // Backoff doubles 30, 60, 120 and so on, up to 1800 seconds, with ±20% jitter: a
            // 120-second step waits 96 to 144 seconds.
            backoff = backoff <= 0 ? RepeatSeconds : Mathf.Min(MaxBackoff, backoff * 2);
            nextSend = Time.unscaledTime + backoff * UnityEngine.Random.Range(0.8f, 1.2f);
        }
    }
}
