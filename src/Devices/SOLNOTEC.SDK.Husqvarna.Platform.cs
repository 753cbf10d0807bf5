/*
 * Keeps a mower cloud account linked. Link stores the application key and secret, fetches a
 * client-credentials bearer token, loads the mower list and opens a websocket that streams
 * per-mower status changes into the registry. Every asynchronous path (retry timer, socket
 * callbacks, keep-alive, reconnect) captures the link generation it was started under, and it
 * drops out through isStale once Link or Dispose has bumped that counter. httpLock guards the http
 * client, the credentials and the token cache; stateLock guards the generation, the closing flag,
 * the socket and the timers; the Devices dictionary is locked on itself. Failed logins retry with
 * growing delays unless the credentials were refused, and mower commands go out as JSON:API posts
 * through the same token-guarded request path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    // Connection layer for a Husqvarna Automower Connect installation. Owns the two token guarded hosts (Authentication API
    // for the token, Automower Connect API for data and commands) and the websocket status/event stream.
    public class SOLNOTECHusqvarna : SOLNOTECBaseActions
    {

        public SOLNOTECHusqvarna() { }

        #region Plugin data

        /// <summary>
        /// Counter bumped by Link and Dispose under stateLock. Callbacks compare their captured
        /// value with it to know whether they still belong to the current link.
        /// </summary>
        int linkGeneration = 0;
        /// <summary>
        /// Long-lived client bound to the api host. It is swapped and disposed only under httpLock.
        /// </summary>
        SOLNOTECHttp apiClient = null;
        CPLLCWS socket = null;
        SOLNOTECTimer keepAliveTimer = null; // keep-alive
        SOLNOTECTimer reconnectTimer = null; // reconnect countdown
        SOLNOTECTimer retryTimer = null; // reconnect backoff countdown
        /// <summary>
        /// Feeds the exponent in scheduleRetry. It is reset when a connect gets as far as opening
        /// the socket, and when Link starts over.
        /// </summary>
        int failedConnects = 0; // consecutive failed connects, reset on a good answer

        /// <summary>
        /// Serializes token fetches and api requests. request holds it while calling getToken and
        /// expireToken, which lock it again; this works because a Monitor lock is reentrant for the
        /// thread that holds it.
        /// </summary>
        private readonly object httpLock = new object();
        /// <summary>
        /// Guards linkGeneration, closing, socket and the three timers. closeSocket and stopTimers
        /// expect their caller to already hold it.
        /// </summary>
        private readonly object stateLock = new object();

        //! Configuration

        string appKey = string.Empty; // application key (x-api-key)
        string appSecret = string.Empty; // application secret (client secret)

        /// <summary>
        /// These default to the cAuthHost, cApiHost and cWsUrl constants. Link binds the api
        /// client to apiHost, while authHost is used for each token request.
        /// </summary>
        public string authHost { get; set; } = cAuthHost;
        public string apiHost { get; set; } = cApiHost;
        public string wsUrl { get; set; } = cWsUrl;
        /// <summary>
        /// Default mowing duration handed to every mower. setMowMinutes keeps it at 1 or more.
        /// </summary>
        public int mowMinutes { get; set; } = 180;

        //! State

        volatile bool refused = false;
        /// <summary>
        /// UTC moment after which the cached bearerToken is fetched again. MinValue forces a fetch
        /// on the next use.
        /// </summary>
        DateTime tokenExpiry = DateTime.MinValue;
        string bearerToken = string.Empty;
        DateTime lastListFetch = DateTime.MinValue; // last full mower-list fetch
        /// <summary>
        /// Set when the socket opens. socketClosed uses its age to decide whether the reconnect
        /// backoff starts over.
        /// </summary>
        DateTime lastSocketAlive = DateTime.MinValue; // last time the websocket was alive
        /// <summary>
        /// Doubles on each close that follows an open within ten minutes, clamped to the range 5 to
        /// 300 seconds.
        /// </summary>
        int reconnectDelay = 5; // next reconnect delay in seconds

        public bool isConnected
        {
            // Reflects the current socket only, so it is false between a close and the reconnect
            // timer opening a new socket.
            get { return socket?.Connected ?? false; }
        }

        public bool wasRefused
        {
            get { return refused; }
        }

        /// <summary>
        /// Set while a Link restart or Dispose tears things down. isStale treats it like a changed
        /// generation, so callbacks do nothing in the meantime.
        /// </summary>
        volatile bool closing = false; // true while disposing

        public const string cAuthHost = "https://api.authentication.husqvarnagroup.dev/v1/";
        public const string cApiHost = "https://api.amc.husqvarna.dev/v1/";
        public const string cWsUrl = "wss://ws.openapi.husqvarna.dev/v1";
        public const string cMediaType = "application/vnd.api+json";

        #endregion

        #region Mower registry

        /// <summary>
        /// Mowers keyed by their api id. Every read and write locks the dictionary itself, and
        /// handlers receive entries after the lock is released.
        /// </summary>
        readonly Dictionary<string, HusqvarnaMower> devices = new Dictionary<string, HusqvarnaMower>();
        public Dictionary<string, HusqvarnaMower> Devices
        {
            get { return devices; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised with each alert string that derive returns, after the mower's add or update
        /// notification.
        /// </summary>
        public Action<SOLNOTECBaseDevice, string> onAlert;
        /// <summary>
        /// Raised after a mower has left the registry and been marked unavailable.
        /// </summary>
        public Action<SOLNOTECBaseDevice> onRemove;

        #endregion

        #region Link

        /// <summary>
        /// Hands the console sink to the http client, the socket and every mower already known.
        /// Mowers added later pick it up in updateMower.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            if (apiClient != null)
                apiClient.onConsole = console;
            if (socket != null)
                socket.onConsole = console;
            lock (Devices)
            {
                foreach (HusqvarnaMower mower in Devices.Values)
                    mower.onConsole = console;
            }
        }

        public void setMowMinutes(int minutes)
        {
            onConsole?.Invoke($"{this.GetType().Name}.{(new StackTrace()).GetFrame(0).GetMethod().Name}() minutes={minutes};");
            // Clamps to at least one minute (0 or -5 both become 1) and pushes the value to
            // existing mowers. New mowers copy it when they are created.
            mowMinutes = Math.Max(1, minutes);
            lock (Devices)
            {
                foreach (HusqvarnaMower mower in Devices.Values)
                    mower.mowMinutes = mowMinutes;
            }
        }

        /// <summary>
        /// Restarts the link from scratch and returns whether the first connect fully succeeded.
        /// When a connect fails without the credentials being refused, a retry is left scheduled.
        /// </summary>
        public bool Link(string key, string secret)
        {
            onConsole?.Invoke($"{this.GetType().Name}.{(new StackTrace()).GetFrame(0).GetMethod().Name}() key={key}");
            try
            {
                onBegin?.Invoke();
                int generation;
                lock (stateLock)
                {
                    // Bumping the generation and setting closing in one locked step makes every
                    // pending timer and socket callback of the previous link stale before its
                    // socket and timers are torn down.
                    generation = ++linkGeneration;
                    closing = true;
                    stopTimers();
                    closeSocket();
                }
                isLinked = false;
                refused = false;
                failedConnects = 0;

                // The new client is built outside any lock. A concurrent Link or Dispose may bump
                // the generation meanwhile, which the check below catches.
                SOLNOTECHttp client = new SOLNOTECHttp(false, true);
                client.onConsole = onConsole;
                client.onException = onException;
                client.Link(apiHost, 20, cMediaType);

                lock (httpLock)
                {
                    // A newer Link or a Dispose won the race, so this client is discarded instead
                    // of replacing the current one.
                    if (generation != Volatile.Read(ref linkGeneration))
                    {
                        client.Dispose();
                        return false;
                    }
                    apiClient?.Dispose();
                    apiClient = client;
                    // Credentials are trimmed and null becomes empty. requestToken later answers
                    // empty credentials with a refusal, without contacting the server.
                    appKey = (key ?? string.Empty).Trim();
                    appSecret = (secret ?? string.Empty).Trim();
                    // Clearing the cached token forces getToken to sign in with the new
                    // credentials.
                    bearerToken = string.Empty;
                    tokenExpiry = DateTime.MinValue;
                }
                lock (stateLock)
                {
                    if (generation != linkGeneration)
                        return false;
                    // Only from this point may callbacks run again. If the generation has moved
                    // since, closing stays as the newer caller left it.
                    closing = false;
                }

                return connect(generation);
            }
            catch (Exception e)
            {
                onException?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "()", e);
            }
            return false;
        }

        // Credential check with its own client and no locks.
        // null = unanswered, true = accepted, false = refused
        public bool? checkLogin(string key, string secret)
        {
            onConsole?.Invoke($"{this.GetType().Name}.{(new StackTrace()).GetFrame(0).GetMethod().Name}() key={key}");
            try
            {
                // A throwaway client against the auth host, so this check neither touches the
                // cached token nor sets refused.
                using (SOLNOTECHttp client = new SOLNOTECHttp(false, true))
                {
                    client.onConsole = onConsole;
                    client.onException = onException;
                    client.Link(authHost, 10, "application/x-www-form-urlencoded");
                    string accessToken;
                    int expiresIn;
                    return requestToken(client, key, secret, out accessToken, out expiresIn);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "()", e);
            }
            return null;
        }

        /// <summary>
        /// True once Link or Dispose has superseded the given generation, or while a teardown is in
        /// progress. Every asynchronous step checks it before and after slow calls.
        /// </summary>
        bool isStale(int generation)
        {
            lock (stateLock)
                return generation != linkGeneration || closing;
        }

        /// <summary>
        /// One connect attempt for the given generation: token, then mower list, then websocket.
        /// The do/while(false) block lets each step break out to the shared failure handling below.
        /// </summary>
        bool connect(int generation)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            do
            {
                // Check for a close by the client
                if (isStale(generation))
                    break;

                // Get the token
                string accessToken = getToken();
                if (accessToken.Length == 0)
                    break;

                // Get mower list
                if (!refreshMowers(generation))
                    break;

                // The mower fetch can take a while, so staleness is checked again before a socket
                // is opened.
                if (isStale(generation))
                    break;

                // Start connection, keep-alive and reconnect timers
                failedConnects = 0;
                // openSocket returns before the stream is up. isLinked is set here, and the socket
                // reports its opening later through socketOpened.
                openSocket(generation);

                // Complete login
                isLinked = true;
                onEnd?.Invoke();
                return true;
            }
            while (false);

            // Connection attempt failed, maybe cos of a close
            if (isStale(generation))
            {
                // A superseded attempt leaves retries and offline state to whichever call
                // superseded it.
                return false;
            }

            // Not refused, retry later
            if (!refused)
                scheduleRetry(generation);

            // Set to offline
            setOffline();

            return false;
        }

        /// <summary>
        /// Arms a one-shot timer for another connect. The delay is 60 seconds times 2 to the power
        /// of failedConnects (exponent capped at 4), then capped at 900: 60, 120, 240 and 480
        /// seconds, then 900 for every later try, since 960 exceeds the cap.
        /// </summary>
        void scheduleRetry(int generation)
        {
            int delay = Math.Min(900, 60 * (1 << Math.Min(failedConnects, 4)));
            failedConnects++;
            onConsole?.Invoke($"{this.GetType().Name}.{(new StackTrace()).GetFrame(0).GetMethod().Name}() referred retry in {delay}s;");
            lock (stateLock)
            {
                if (generation != linkGeneration || closing)
                    return;
                retryTimer?.Dispose();
                // The callback rechecks refused because another request may have had the
                // credentials rejected while it waited. If this connect fails too, connect
                // schedules the next retry itself.
                retryTimer = new SOLNOTECTimer(delegate (SOLNOTECTimer timer) { retryTimer = null; if (!refused) connect(generation); }, delay, false, false);
            }
        }

        /// <summary>
        /// Bumping the generation under stateLock silences every callback before the socket and
        /// timers go. The http client is then released under httpLock, which waits for any request
        /// currently holding that lock.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            lock (stateLock)
            {
                linkGeneration++;
                closing = true;
                stopTimers();
                closeSocket();
            }
            lock (httpLock)
            {
                apiClient?.Dispose();
                apiClient = null;
            }
            isLinked = false;
        }

        /// <summary>
        /// The caller holds stateLock. Each timer is disposed and then nulled, so a later teardown
        /// does not dispose it a second time.
        /// </summary>
        void stopTimers()
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            retryTimer?.Dispose();
            retryTimer = null;
            keepAliveTimer?.Dispose();
            keepAliveTimer = null;
            reconnectTimer?.Dispose();
            reconnectTimer = null;
        }

        #endregion

        #region API

        // Bearer token for the api host, fetched on demand and cached until shortly before it expires.
        // Returns the empty string for no token.
        string getToken()
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            lock (httpLock)
            {
                // Once refused, no further sign-ins are attempted until Link resets the flag.
                if (refused)
                    return string.Empty;
                if (bearerToken.Length > 0 && DateTime.UtcNow < tokenExpiry)
                    return bearerToken;
                // A fresh client is used for each sign-in against the auth host, and it is
                // disposed in finally whatever the outcome.
                SOLNOTECHttp client = new SOLNOTECHttp(false, true);
                try
                {
                    client.onConsole = onConsole;
                    client.onException = onException;
                    client.Link(authHost, 20, "application/x-www-form-urlencoded");
                    string accessToken;
                    int expiresIn;
                    bool? accepted = requestToken(client, appKey, appSecret, out accessToken, out expiresIn);
                    // A definite refusal stops retries everywhere: connect skips scheduleRetry,
                    // socketClosed and reconnect stop reconnecting, and request returns null.
                    if (accepted == false)
                    {
                        refused = true;
                        onError?.Invoke("Refused by Husqvarna - Invalid key or secret;");
                        onInvalidLogin?.Invoke();
                        return string.Empty;
                    }
                    // The server was unreachable or its answer unusable. Nothing is cached, so the
                    // next caller tries again.
                    if (accepted == null)
                    {
                        onError?.Invoke("No answer - From Husqvarna - Authentication;");
                        return string.Empty;
                    }
                    bearerToken = accessToken;
                    // Caches the token until ten minutes before it lapses, with a floor of one
                    // minute. For example, expires_in 3600 gives 3000 seconds, while 500 gives
                    // max(60, -100) = 60.
                    tokenExpiry = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - 600));
                    return bearerToken;
                }
                finally
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Forces the next getToken to sign in again while keeping the old token string. Used after
        /// a 401, and after a socket error that names the token or session.
        /// </summary>
        void expireToken()
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            lock (httpLock)
                tokenExpiry = DateTime.MinValue;
        }

        /// <summary>
        /// Posts a client-credentials form to the auth host's token endpoint and sorts the outcome
        /// into three states. It returns true with a token, false for a rejection, and null when
        /// the server could not be reached or answered unusably.
        /// </summary>
        bool? requestToken(SOLNOTECHttp client, string clientId, string clientSecret, out string accessToken, out int expiresIn)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "() clientId=" + clientId);
            accessToken = string.Empty;
            expiresIn = 0;
            // Empty credentials count as refused without any request, so a Link with blank values
            // ends with refused set.
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                return false;
            string form = SOLNOTECHttp.form(new string[] { "grant_type", "client_credentials", "client_id", clientId.Trim(), "client_secret", clientSecret.Trim() });
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("Cache-Control", "application/x-www-form-urlencoded");
            string response = client.postString(authHost.TrimEnd('/') + "/token", form, headers, "application/x-www-form-urlencoded");
            if (!client.Answered)
                return null;
            if (client.Succeeded)
            {
                try
                {
                    JObject json = JObject.Parse(response ?? string.Empty);
                    accessToken = HusqvarnaValues.str(json["access_token"]);
                    // A missing expires_in is read as 3600 seconds.
                    expiresIn = (int)HusqvarnaValues.num(json["expires_in"]).GetValueOrDefault(3600);
                    // A success without an access token counts as unanswered rather than refused,
                    // so it gets retried.
                    return accessToken.Length > 0 ? true : null;
                }
                catch
                {
                    return null;
                }
            }
            int status = client.Status;
            onConsole?.Invoke(string.Format("Authentication response {0};\n{1};", status, response));
            // Only 400, 401 and 403 mean the credentials are rejected. Any other status, such as
            // 500 or 429, yields null and leads to a later retry.
            return status == 400 || status == 401 || status == 403 ? false : null;
        }

        // One request against the api host with the current bearer token. urlEnd is the path below api/v1/
        string request(string method, string urlEnd, string body, bool quiet)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "() method=" + method + "; " + urlEnd + "; " + body);
            try
            {
                SOLNOTECHttp client;
                lock (httpLock)
                {
                    client = apiClient;
                    if (client == null || refused)
                        return null;
                    // At most two passes. The second runs only when the first got a 401, after the
                    // cached token was expired so that getToken signs in anew.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        string accessToken = getToken();
                        if (accessToken.Length == 0)
                        {
                            isOnline = false;
                            return null;
                        }
                        // Headers are rebuilt on each pass because the token may have changed
                        // since the previous request.
                        client.ClearDefaultHeaders();
                        client.AddAcceptHeader(cMediaType);
                        client.AddBearerAuthentication(accessToken);
                        client.AddDefaultHeader("X-Api-Key", appKey);
                        client.AddDefaultHeader("Authorization-Provider", "husqvarna");
                        // GET uses a path relative to the api host the client was linked to, while
                        // POST gets the absolute URL. A null body is sent as an empty JSON object.
                        string response = method == SOLNOTECHttp.cGet ? client.getString(urlEnd, 1) : client.postString(apiHost.TrimEnd('/') + "/" + urlEnd, body ?? "{}", null, cMediaType);
                        int status = client.Status;
                        // isOnline follows whether the server answered, except for the Later
                        // outcome, which leaves it unchanged.
                        if (client.Outcome != HttpOutcome.Later)
                            isOnline = client.Answered;
                        if (client.Succeeded)
                        {
                            // Success always returns a non-null string, which the action methods
                            // rely on to report true.
                            return response ?? string.Empty;
                        }
                        if (status == 401 && attempt == 0)
                        {
                            // Token rejected - drop it and repeat exactly once
                            onConsole?.Invoke("From Husqvarna - " + urlEnd + " - repeating once;");
                            expireToken();
                            continue;
                        }
                        // quiet suppresses only the error report; the result is null either way.
                        if (!quiet)
                            onError?.Invoke("From Husqvarna - " + method + "; " + urlEnd + ";\nstatus=" + (client.Answered ? status.ToString() : client.NoAnswerReason) + ";\n" + errorText(response));
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("From Husqvarna - " + method + "; " + urlEnd, e);
            }
            return null;
        }

        /// <summary>
        /// Pulls a readable message from an error body. It uses the detail and errorId of the first
        /// JSON:API error, else a top-level message, else the raw text; a body that is not JSON is
        /// returned as it is.
        /// </summary>
        static string errorText(string response)
        {
            try
            {
                JObject json = JObject.Parse(response ?? string.Empty);
                JToken error = (json["errors"] as JArray)?.FirstOrDefault();
                if (error != null)
                    return (HusqvarnaValues.str(error["detail"]) + "; " + HusqvarnaValues.str(error["errorId"])).Trim();
                return HusqvarnaValues.str(json["message"]).Length > 0 ? HusqvarnaValues.str(json["message"]) : response;
            }
            catch
            {
                return response ?? string.Empty;
            }
        }

        // GET <path> below the api host, returns the body or the empty string
        public string Raw(string url)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "() url=" + url);
            // Returns empty both for a failed request and for an empty body, so the two look the
            // same to callers.
            return request(SOLNOTECHttp.cGet, url, null, false) ?? string.Empty;
        }

        /// <summary>
        /// Fetches the whole mower list, updates or adds each entry, and removes mowers that are no
        /// longer listed. It returns false and leaves the registry untouched when the request, the
        /// parse or a generation check fails.
        /// </summary>
        bool refreshMowers(int generation)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            try
            {
                if (isStale(generation))
                    return false;

                string response = request(SOLNOTECHttp.cGet, "mowers", null, false);
                if (response == null || isStale(generation))
                    return false;

                JArray data;
                try
                {
                    data = JObject.Parse(response)["data"] as JArray;
                }
                catch (Exception parseError)
                {
                    onException?.Invoke("From Husqvarna - Mower list response;", parseError);
                    return false;
                }
                if (data == null)
                    return false;
                // The fetch time is recorded as soon as the list has parsed, even if single mower
                // updates below throw.
                lastListFetch = DateTime.UtcNow;

                HashSet<string> ids = new HashSet<string>();
                foreach (JToken item in data)
                {
                    string id = HusqvarnaValues.str(HusqvarnaValues.at(item, "id"));
                    // Entries without an id, and the reserved cHusqvarnaId, are skipped and never
                    // enter the registry.
                    if (id.Length == 0 || id == HusqvarnaValues.cHusqvarnaId)
                        continue;
                    ids.Add(id);
                    // A faulty mower entry is reported and does not stop the rest of the list from
                    // being processed.
                    try
                    {
                        updateMower(id, HusqvarnaValues.at(item, "attributes") as JObject);
                    }
                    catch (Exception updateError)
                    {
                        onException?.Invoke("Husqvarna - Mower update - " + id, updateError);
                    }
                }

                // Removal of mowers that vanished from the account
                List<string> gone;
                // Anything in the registry but not in this response is removed, so an empty data
                // array removes every mower.
                lock (Devices)
                    gone = Devices.Keys.Where(delegate (string key) { return !ids.Contains(key); }).ToList();
                foreach (string goneId in gone)
                    removeMower(goneId);

                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();", e);
            }
            return false;
        }

        /// <summary>
        /// Looks up or creates the mower under the lock and fills it outside the lock. A new mower
        /// is inserted only after that, so neither onAdd nor the registry ever sees an unfilled
        /// mower.
        /// </summary>
        void updateMower(string id, JObject attributes)
        {
            onConsole?.Invoke((new StackTrace()).GetFrame(0).GetMethod().Name + "() id=" + id);
            HusqvarnaMower mower;
            bool added;
            lock (Devices)
            {
                added = !Devices.TryGetValue(id, out mower);
                if (added)
                {
                    mower = new HusqvarnaMower(id);
                    mower.owner = this;
                    mower.mowMinutes = mowMinutes;
                    mower.onConsole = onConsole;
                    mower.onException = onException;
                }
            }
            // A listed mower is taken as reachable again before its attributes are applied and its
            // state derived.
            mower.setReachable(true);
            mower.apply(attributes);

            // derive returns alerts for the new state. They are raised after onAdd or onUpdate, so
            // listeners already know the mower.
            List<string> alerts = mower.derive();

            if (added)
            {
                lock (Devices)
                    Devices[id] = mower;
                onAdd?.Invoke(mower);
            }
            else
            {
                onUpdate?.Invoke(mower);
            }

            foreach (string alert in alerts)
                raiseAlert(mower, alert);
        }

        // Mower gone - removed from the account
        void removeMower(string id)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "() id=" + id);
            // The mower is removed under the lock, then marked unavailable and announced outside
            // it. An unknown id does nothing.
            HusqvarnaMower mower;
            lock (Devices)
            {
                if (!Devices.TryGetValue(id, out mower))
                    return;
                Devices.Remove(id);
            }
            mower.isAvailable = false;
            onRemove?.Invoke(mower);
        }

        void raiseAlert(SOLNOTECBaseDevice device, string value)
        {
            onConsole?.Invoke((new StackTrace()).GetFrame(0).GetMethod().Name + "() name=" + device.Name + "; value=" + value);
            onAlert?.Invoke(device, value);
        }

        /// <summary>
        /// True if any known mower is still marked available. socketError uses it to skip
        /// setOffline when there is nothing left to mark.
        /// </summary>
        bool anyAvailable()
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            lock (Devices)
                return Devices.Values.Any(delegate (HusqvarnaMower mower) { return mower.isAvailable; });
        }

        /// <summary>
        /// Marks the link offline. Only mowers that are still available are set unreachable,
        /// re-derived and announced, so mowers that are already unavailable get no duplicate
        /// update.
        /// </summary>
        void setOffline()
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            isOnline = false;
            List<HusqvarnaMower> mowers;
            lock (Devices)
                mowers = Devices.Values.ToList();
            foreach (HusqvarnaMower mower in mowers)
            {
                if (mower.isAvailable)
                {
                    mower.setReachable(false);
                    mower.derive();
                    onUpdate?.Invoke(mower);
                }
            }
        }

        #endregion

        #region Websocket

        /// <summary>
        /// Builds a websocket client whose callbacks carry this generation, sets the bearer header,
        /// swaps the client in under stateLock and opens it. The swap is dropped if a newer link
        /// appeared in the meantime.
        /// </summary>
        void openSocket(int generation)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            try
            {
                if (isStale(generation))
                    return;
                CPLLCWS client = new CPLLCWS();
                client.onConsole = onConsole;
                client.onException = onException;
                client.ConnectTimeout = 20;
                client.MaxRetryDelay = 300;
                client.SilentSeconds = 300;
                client.UseOwnClient = true;
                client.onOpened = delegate () { socketOpened(generation); };
                client.onClosed = delegate () { socketClosed(generation); };
                client.onError = delegate (string message) { socketError(generation, message); };
                client.onMessageReceived = delegate (string message) { socketMessage(generation, message); };
                client.Link(wsUrl);
                client.SetRequestHeader("Authorization", "Bearer " + getToken());
                lock (stateLock)
                {
                    if (generation != linkGeneration || closing)
                    {
                        client.Dispose();
                        return;
                    }
                    // Retire the previous connection
                    closeSocket();
                    socket = client;
                }
                // Open is called outside stateLock, so socketOpened, which takes that lock, can
                // run from it.
                client.Open();
            }
            catch (Exception e)
            {
                onException?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();", e);
            }
        }

        /// <summary>
        /// The caller holds stateLock. Disposing the retired socket on a pool thread spares the
        /// caller, and the lock it holds, from waiting on that dispose.
        /// </summary>
        void closeSocket()
        {
            CPLLCWS previous;
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            keepAliveTimer?.Dispose();
            keepAliveTimer = null;
            reconnectTimer?.Dispose();
            reconnectTimer = null;
            previous = socket;
            socket = null;
            if (previous != null)
                ThreadPool.QueueUserWorkItem(delegate (object state) { ((CPLLCWS)state).Dispose(); }, previous);
        }

        /// <summary>
        /// Starts a repeating 60 second keep-alive and a one-shot timer that runs the close
        /// handling when it fires. It also records when the socket was alive, then brings the
        /// mowers back.
        /// </summary>
        void socketOpened(int generation)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            lock (stateLock)
            {
                if (generation != linkGeneration || closing)
                    return;
                keepAliveTimer?.Dispose();
                keepAliveTimer = new SOLNOTECTimer(delegate (SOLNOTECTimer timer) { keepAlive(generation); }, 60, true, false);
                reconnectTimer?.Dispose();
                reconnectTimer = new SOLNOTECTimer(delegate (SOLNOTECTimer timer) { socketClosed(generation); }, 7000, false, false);
                lastSocketAlive = DateTime.UtcNow;
            }
            isOnline = true;
            restoreReachable();
        }

        /// <summary>
        /// Does nothing when every mower is reachable. Otherwise it refetches the full list; only
        /// if that fails are the unreachable mowers flagged reachable locally, keeping their last
        /// known state.
        /// </summary>
        void restoreReachable()
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            List<HusqvarnaMower> mowers;
            lock (Devices)
                mowers = Devices.Values.ToList();
            if (!mowers.Any(delegate (HusqvarnaMower mower) { return !mower.isReachable; }))
                return;
            // Mowers that were offline have to be refetched to pick up what changed while there was no socket
            if (refreshMowers(linkGeneration))
                return;
            foreach (HusqvarnaMower mower in mowers)
            {
                if (!mower.isReachable)
                {
                    mower.setReachable(true);
                    mower.derive();
                    onUpdate?.Invoke(mower);
                }
            }
        }

        // Sent on a one minute timer to keep the websocket alive
        void keepAlive(int generation)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            try
            {
                CPLLCWS client;
                lock (stateLock)
                {
                    if (generation != linkGeneration || closing)
                        return;
                    client = socket;
                }
                // An empty frame is sent only while connected. A missing or closed socket is left
                // to the close and reconnect handling.
                if (client != null && client.Connected)
                    client.Send(string.Empty);
            }
            catch (Exception e)
            {
                onException?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();", e);
            }
        }

        // Sets the mowers offline and renews the token the next connect attempt uses
        void socketError(int generation, string message)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "() message=" + message);
            try
            {
                if (isStale(generation))
                    return;
                CPLLCWS client;
                lock (stateLock)
                    client = socket;
                // Acts only while a socket exists but is down. Errors on a live connection go to
                // the console and are otherwise ignored.
                if (client == null || client.Connected)
                    return;
                if (isOnline || anyAvailable())
                    setOffline();
                // Messages naming jwt or sessionExpired mean the token itself is no longer valid,
                // so it is expired before the header is renewed.
                if ((message ?? string.Empty).Contains("jwt") || (message ?? string.Empty).Contains("sessionExpired"))
                    expireToken();
                // The fresh header serves the socket's own next connect attempt. If the
                // credentials were refused instead, the socket is closed.
                string accessToken = getToken();
                if (accessToken.Length > 0)
                    client.SetRequestHeader("Authorization", "Bearer " + accessToken);
                else if (refused)
                    client.Close(false);
            }
            catch (Exception e)
            {
                onException?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();", e);
            }
        }

        /// <summary>
        /// Schedules a reconnect for the current generation unless it is stale or refused. The
        /// delay starts over at 5 seconds when the socket last opened more than ten minutes ago,
        /// and doubles otherwise.
        /// </summary>
        void socketClosed(int generation)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            lock (stateLock)
            {
                if (generation != linkGeneration || closing || refused)
                    return;
                keepAliveTimer?.Dispose();
                keepAliveTimer = null;
                reconnectTimer?.Dispose();
                // For example, starting from the initial 5, a close soon after opening waits 10
                // seconds, then 20, 40, 80 and 160, then 300, and it stays at 300 while closes
                // keep following recent opens.
                reconnectDelay = (DateTime.UtcNow - lastSocketAlive).TotalSeconds > 600 ? 5 : Math.Min(300, Math.Max(5, reconnectDelay * 2));
                reconnectTimer = new SOLNOTECTimer(delegate (SOLNOTECTimer timer) { reconnect(generation); }, reconnectDelay, false, false);
            }
        }

        // Re-establishes the connection, the mower list is refetched when it is 30 minutes old
        void reconnect(int generation)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();");
            try
            {
                if (isStale(generation) || refused)
                    return;
                // 1800 seconds is the 30 minute age limit. A failed refresh marks everything
                // offline, but the socket is still reopened.
                if ((DateTime.UtcNow - lastListFetch).TotalSeconds >= 1800)
                {
                    if (!refreshMowers(generation))
                    {
                        if (isStale(generation))
                            return;
                        setOffline();
                    }
                }
                // The refresh may have had the credentials refused, which would make opening a
                // socket pointless.
                if (refused)
                    return;
                openSocket(generation);
            }
            catch (Exception e)
            {
                onException?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();", e);
            }
        }

        /// <summary>
        /// Applies one pushed event. Blank or unparsable messages, messages lacking an id or type,
        /// and messages for unknown mowers are dropped; otherwise the attributes are merged by
        /// event type before the state is re-derived and announced.
        /// </summary>
        void socketMessage(int generation, string message)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "(); message=" + message);
            try
            {
                if (isStale(generation) || string.IsNullOrWhiteSpace(message))
                    return;
                JObject json;
                try
                {
                    json = JObject.Parse(message);
                }
                catch
                {
                    return;
                }
                string id = HusqvarnaValues.str(json["id"]);
                string type = HusqvarnaValues.str(json["type"]);
                if (id.Length == 0 || type.Length == 0)
                    return;
                HusqvarnaMower mower;
                lock (Devices)
                    Devices.TryGetValue(id, out mower);
                if (mower == null)
                {
                    onConsole?.Invoke("Husqvarna - Message for unknown mower - " + id);
                    return;
                }
                mower.merge(type, json["attributes"] as JObject);
                List<string> alerts = mower.derive();
                onUpdate?.Invoke(mower);
                foreach (string alert in alerts)
                    raiseAlert(mower, alert);
            }
            catch (Exception e)
            {
                onException?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "();", e);
            }
        }

        #endregion

        #region Actions

        // Mower command, JSON:API envelope with type and attributes
        public bool action(HusqvarnaMower mower, string type, JObject attributes = null)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "() mower=" + mower?.ID + "; " + type);
            // Wraps the type, plus the attributes when given, in a data object, and reports true
            // for any successful response.
            if (mower == null)
                return false;
            JObject command = new JObject();
            command["type"] = type;
            if (attributes != null)
                command["attributes"] = attributes;
            JObject envelope = new JObject();
            envelope["data"] = command;
            return request(SOLNOTECHttp.cPost, "mowers/" + mower.ID + "/actions", envelope.ToString(Formatting.None), false) != null;
        }

        // Mower settings, JSON:API envelope of type settings
        public bool settings(HusqvarnaMower mower, JObject attributes)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "() mower=" + mower?.ID);
            // Both the mower and the attributes are required, and the envelope type is always
            // settings.
            if (mower == null || attributes == null)
                return false;
            JObject command = new JObject();
            command["type"] = "settings";
            command["attributes"] = attributes;
            JObject envelope = new JObject();
            envelope["data"] = command;
            return request(SOLNOTECHttp.cPost, "mowers/" + mower.ID + "/settings", envelope.ToString(Formatting.None), false) != null;
        }

        // Confirms a mower error, the body is empty
        public bool confirmError(HusqvarnaMower mower)
        {
            onConsole?.Invoke(this.GetType().Name + "." + (new StackTrace()).GetFrame(0).GetMethod().Name + "() mower=" + mower?.ID);
            if (mower == null)
                return false;
            // An empty JSON object is posted as the body; true means the server accepted the
            // confirmation.
            return request(SOLNOTECHttp.cPost, "mowers/" + mower.ID + "/command-confirmation", "{}", false) != null;
        }

        #endregion

    }
}
