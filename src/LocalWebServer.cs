/*
 * Runs a small HTTP server on localhost that serves JSON endpoints and static files from a web
 * root found next to the executable. StartIfAvailable picks the web root, starts an HttpListener
 * and a background thread running ListenLoop, which hands each accepted request to the thread pool
 * for ProcessRequest. ProcessRequest dispatches by path: api/sync merges a posted snapshot into
 * admin_data.json and shared_inventory.json, api/admin/state and api/inventory read or overwrite
 * those files, api/send-otp drops a mail file into a pickup folder, and other paths are served
 * from disk. Stop clears isRunning and closes the listener, which ends the loop. All request
 * threads share the static fields.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace TALDARIO.PostalInventory.Native
{
    public static class LocalWebServer
    {
        /// <summary>
        /// Shared by ListenLoop and Stop; closing it in Stop is what unblocks the GetContext call
        /// waiting in ListenLoop.
        /// </summary>
        private static HttpListener listener;
        private static Thread serverThread;
        /// <summary>
        /// Prevents a second start, and tells ListenLoop whether a failed GetContext means shutdown
        /// or a transient error.
        /// </summary>
        private static bool isRunning = false;
        /// <summary>
        /// Set in StartIfAvailable and read by every request to locate the admin, app and mail
        /// folders.
        /// </summary>
        private static string webRoot;
        /// <summary>
        /// Only the api/sync read-modify-write of the admin and inventory files takes this lock.
        /// </summary>
        private static readonly object dataLock = new object();

        /// <summary>
        /// If anything fails up to and including listener.Start, isRunning stays false, so no
        /// thread is started and a later call can try again.
        /// </summary>
        public static void StartIfAvailable(int port = 5173)
        {
            if (isRunning) return;
            try
            {
                // Find web root (folder containing 'app' and 'admin')
                webRoot = AppDomain.CurrentDomain.BaseDirectory;
                // Keeps the base directory when it contains admin; otherwise it tries the
                // directory returned by Directory.GetParent, and it keeps the base directory if
                // neither has admin.
                if (!Directory.Exists(Path.Combine(webRoot, "admin")))
                {
                    DirectoryInfo parent = Directory.GetParent(webRoot);
                    if (parent != null && Directory.Exists(Path.Combine(parent.FullName, "admin")))
                    {
                        webRoot = parent.FullName;
                    }
                }

                listener = new HttpListener();
                // Binds only the localhost host name on the given port; HttpListener prefixes must
                // end with '/'.
                listener.Prefixes.Add("http://localhost:" + port + "/");
                listener.Start();
                // Set only after Start succeeds, so the loop condition already holds when the
                // thread begins.
                isRunning = true;

                serverThread = new Thread(ListenLoop);
                // A background thread does not keep the process alive once the form's message loop
                // ends.
                serverThread.IsBackground = true;
                serverThread.Start();
            }
            catch (Exception)
            {
                // Graceful fallback: Port in use or permission error. 
                // The desktop app will run normally without starting the web bridge.
            }
        }

        /// <summary>
        /// isRunning is cleared first so that the exception from the blocked GetContext, raised
        /// when the listener stops, is read as shutdown. Every step swallows errors, so this can
        /// run from Main's finally even when the server never started and listener is null. Stop
        /// and Close sit in separate tries so that Close still runs if Stop throws.
        /// </summary>
        public static void Stop()
        {
            isRunning = false;
            try
            {
                if (listener != null && listener.IsListening)
                {
                    listener.Stop();
                }
            }
            catch { }
            try
            {
                if (listener != null) listener.Close();
            }
            catch { }
        }

        /// <summary>
        /// GetContext blocks until a request arrives, and each context goes to the thread pool so
        /// that a slow request does not hold up the accepting of the next. The loop also ends once
        /// the listener stops listening.
        /// </summary>
        private static void ListenLoop()
        {
            while (isRunning && listener != null && listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(ProcessRequest, context);
                }
                catch
                {
                    // While still running, the error is ignored and the loop condition is
                    // rechecked before the next accept.
                    if (!isRunning) break;
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Each branch writes its response, closes the output stream
        /// and returns. Any exception ends in the 500 JSON response built in the catch below.
        /// </summary>
        private static void ProcessRequest(object state)
        {
            var ctx = (HttpListenerContext)state;
            try
            {
                HttpListenerRequest request = ctx.Request;
                HttpListenerResponse response = ctx.Response;

                // Enable CORS for the bridge's own pages only; a write from any other site's page is refused
                string ownOrigin = "http://localhost:" + request.Url.Port;
                response.AddHeader("Access-Control-Allow-Origin", ownOrigin);
                response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Authorization");
                // Only a POST whose Origin header is present and differs from ownOrigin gets a
                // 403. Requests without an Origin header, and all other methods, continue.
                if (request.HttpMethod == "POST" && !string.IsNullOrEmpty(request.Headers["Origin"]) && request.Headers["Origin"] != ownOrigin)
                {
                    response.StatusCode = 403;
                    response.OutputStream.Close();
                    return;
                }

                // Preflight requests get the CORS headers added above and an empty 200 body.
                if (request.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 200;
                    response.OutputStream.Close();
                    return;
                }

                // LocalPath excludes the query string; leading slashes are trimmed. Example: "/"
                // becomes "" and then "index.html", and "/admin/x.js" becomes "admin/x.js".
                string path = request.Url.LocalPath.TrimStart('/');
                if (string.IsNullOrEmpty(path)) path = "index.html";

                string adminRoot = Path.Combine(webRoot, "admin");
                string appRoot = Path.Combine(webRoot, "app");

                string adminDataFile = Path.Combine(adminRoot, "admin_data.json");
                string inventoryDataFile = Path.Combine(appRoot, "shared_inventory.json");

                // Serializer
                JavaScriptSerializer json = new JavaScriptSerializer();
                // Raised so that large snapshots and databases serialize and deserialize; the
                // serializer's default length limit is far smaller.
                json.MaxJsonLength = int.MaxValue;

                // 1. API Endpoint: Cloud Sync Stream Snapshot
                if (path == "api/sync")
                {
                    response.ContentType = "application/json; charset=utf-8";
                    if (request.HttpMethod == "POST")
                    {
                        string body;
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        {
                            body = reader.ReadToEnd();
                        }

                        // Malformed JSON throws here, outside the locked try, and goes straight to
                        // the 500 handler. A body of "null" yields a null snapshot, which fails
                        // inside the try below.
                        var snapshot = json.Deserialize<Dictionary<string, object>>(body);
                        // Local server time; the same value goes into lastSyncInfo, into matching
                        // licenses and into the response's serverTime.
                        string syncTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        // 1. Update inventory directory database records (one sync at a time)
                        lock (dataLock) try
                        {
                            Dictionary<string, object> adminDb = null;
                            if (File.Exists(adminDataFile))
                            {
                                adminDb = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(adminDataFile, Encoding.UTF8));
                            }
                            // A missing file, or a file containing JSON null, starts an empty
                            // database; a malformed file throws and fails the sync.
                            if (adminDb == null)
                            {
                                adminDb = new Dictionary<string, object>();
                            }

                            // Extract metadata from snapshot
                            string deviceId = snapshot.ContainsKey("deviceId") && snapshot["deviceId"] != null ? snapshot["deviceId"].ToString() : "";
                            // A missing or null deviceId becomes an empty string; officeName
                            // defaults to "Postal Office".
                            string officeName = snapshot.ContainsKey("officeName") && snapshot["officeName"] != null ? snapshot["officeName"].ToString() : "Postal Office";

                            // 1.1 Update peer device sync details
                            var lastSyncMap = new Dictionary<string, object>();
                            lastSyncMap["deviceId"] = deviceId;
                            lastSyncMap["officeName"] = officeName;
                            lastSyncMap["syncTime"] = syncTime;
                            lastSyncMap["status"] = "Online • Live Synced";
                            if (snapshot.ContainsKey("stats")) lastSyncMap["stats"] = snapshot["stats"];
                            adminDb["lastSyncInfo"] = lastSyncMap;

                            // 1.2 Update matching license records
                            if (adminDb.ContainsKey("licenses") && adminDb["licenses"] is ArrayList licenses)
                            {
                                foreach (object licObj in licenses)
                                {
                                    if (licObj is Dictionary<string, object> lic)
                                    {
                                        if (lic.ContainsKey("deviceId") && lic["deviceId"] != null && lic["deviceId"].ToString() == deviceId)
                                        {
                                            lic["customerName"] = officeName;
                                            lic["lastSync"] = syncTime;
                                            if (snapshot.ContainsKey("license") && snapshot["license"] is Dictionary<string, object> licState)
                                            {
                                                // Status is normalized: "activated" in any case
                                                // gives "Activated" and any other value gives
                                                // "Trial", e.g. "ACTIVATED" becomes "Activated" and
                                                // "expired" becomes "Trial". plan is copied as is,
                                                // and licenseKey is stored under "key".
                                                if (licState.ContainsKey("status")) lic["status"] = licState["status"].ToString().Equals("activated", StringComparison.OrdinalIgnoreCase) ? "Activated" : "Trial";
                                                if (licState.ContainsKey("plan")) lic["plan"] = licState["plan"];
                                                if (licState.ContainsKey("licenseKey")) lic["key"] = licState["licenseKey"];
                                            }
                                        }
                                    }
                                }
                            }

                            // Write updated admin databases
                            if (!Directory.Exists(adminRoot)) Directory.CreateDirectory(adminRoot);
                            // The admin file is written before the inventory file; if the
                            // inventory write then fails, the admin update stays on disk while the
                            // request still returns 500.
                            File.WriteAllText(adminDataFile, json.Serialize(adminDb), Encoding.UTF8);

                            // 2. Update client's shared inventory directory
                            if (snapshot.ContainsKey("fullDatabase") && snapshot["fullDatabase"] != null)
                            {
                                if (!Directory.Exists(appRoot)) Directory.CreateDirectory(appRoot);
                                File.WriteAllText(inventoryDataFile, json.Serialize(snapshot["fullDatabase"]), Encoding.UTF8);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new IOException("The sync snapshot could not be stored: " + ex.Message, ex);
                        }

                        // Sent only after both writes have succeeded.
                        var resObj = new Dictionary<string, object>();
                        resObj["status"] = "success";
                        resObj["message"] = "Synchronized successfully with TALDARIO Server & Admin Portal";
                        resObj["serverTime"] = syncTime;
                        byte[] resBytes = Encoding.UTF8.GetBytes(json.Serialize(resObj));
                        response.StatusCode = 200;
                        response.ContentLength64 = resBytes.Length;
                        response.OutputStream.Write(resBytes, 0, resBytes.Length);
                        response.OutputStream.Close();
                        return;
                    }
                    else
                    {
                        // Any method other than POST gets online:true plus the stored
                        // lastSyncInfo; an unreadable admin file only leaves that field out.
                        var pingObj = new Dictionary<string, object>();
                        pingObj["online"] = true;
                        if (File.Exists(adminDataFile))
                        {
                            try {
                                var adminDb = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(adminDataFile, Encoding.UTF8));
                                if (adminDb != null && adminDb.ContainsKey("lastSyncInfo")) pingObj["lastSyncInfo"] = adminDb["lastSyncInfo"];
                            } catch { }
                        }
                        byte[] pingBytes = Encoding.UTF8.GetBytes(json.Serialize(pingObj));
                        response.StatusCode = 200;
                        response.ContentLength64 = pingBytes.Length;
                        response.OutputStream.Write(pingBytes, 0, pingBytes.Length);
                        response.OutputStream.Close();
                        return;
                    }
                }

                // 2. API Endpoint: Explicit Cloud Overwrite of Admin Dashboard State
                if (path == "api/admin/state")
                {
                    response.ContentType = "application/json; charset=utf-8";
                    // The POST body is written verbatim, without parsing and without dataLock,
                    // replacing the whole admin file, including the licenses that api/sync merges
                    // into. GET returns the raw file bytes, or "{}" when there is no file.
                    if (request.HttpMethod == "POST")
                    {
                        string body;
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        {
                            body = reader.ReadToEnd();
                        }
                        if (!Directory.Exists(adminRoot)) Directory.CreateDirectory(adminRoot);
                        File.WriteAllText(adminDataFile, body, Encoding.UTF8);

                        byte[] resBytes = Encoding.UTF8.GetBytes("{\"status\":\"success\"}");
                        response.StatusCode = 200;
                        response.ContentLength64 = resBytes.Length;
                        response.OutputStream.Write(resBytes, 0, resBytes.Length);
                        response.OutputStream.Close();
                        return;
                    }
                    else
                    {
                        byte[] fileBytes = File.Exists(adminDataFile) ? File.ReadAllBytes(adminDataFile) : Encoding.UTF8.GetBytes("{}");
                        response.StatusCode = 200;
                        response.ContentLength64 = fileBytes.Length;
                        response.OutputStream.Write(fileBytes, 0, fileBytes.Length);
                        response.OutputStream.Close();
                        return;
                    }
                }

                // 3. API Endpoint: Client Inventory JSON (GET api/restore serves the last synced database, when one exists)
                if (path == "api/restore" && request.HttpMethod == "GET" && File.Exists(inventoryDataFile)) path = "api/inventory";
                if (path == "api/inventory")
                {
                    response.ContentType = "application/json; charset=utf-8";
                    // As with the admin state, the POST body replaces shared_inventory.json
                    // verbatim and GET returns the file or "{}".
                    if (request.HttpMethod == "POST")
                    {
                        string body;
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        {
                            body = reader.ReadToEnd();
                        }
                        if (!Directory.Exists(appRoot)) Directory.CreateDirectory(appRoot);
                        File.WriteAllText(inventoryDataFile, body, Encoding.UTF8);

                        byte[] resBytes = Encoding.UTF8.GetBytes("{\"status\":\"success\"}");
                        response.StatusCode = 200;
                        response.ContentLength64 = resBytes.Length;
                        response.OutputStream.Write(resBytes, 0, resBytes.Length);
                        response.OutputStream.Close();
                        return;
                    }
                    else
                    {
                        byte[] fileBytes = File.Exists(inventoryDataFile) ? File.ReadAllBytes(inventoryDataFile) : Encoding.UTF8.GetBytes("{}");
                        response.StatusCode = 200;
                        response.ContentLength64 = fileBytes.Length;
                        response.OutputStream.Write(fileBytes, 0, fileBytes.Length);
                        response.OutputStream.Close();
                        return;
                    }
                }

                // 4. API Endpoint: Official Email OTP, delivered into the mail pickup folder under the web root
                if (path == "api/send-otp" && request.HttpMethod == "POST")
                {
                    Dictionary<string, object> otpReq;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        otpReq = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    }
                    string office = otpReq.ContainsKey("officeName") ? Convert.ToString(otpReq["officeName"]) : "Postal Office";
                    var mail = new System.Net.Mail.MailMessage("TALDARIO Postal Inventory <no-reply@localhost>", Convert.ToString(otpReq["email"]));
                    mail.Subject = "Official Email Verification OTP - " + office;
                    mail.Body = "Dear Officer,\r\n\r\nYour One-Time Password (OTP) for verifying the official email of " + office + " is: " + Convert.ToString(otpReq["otp"]) + "\r\n\r\nThe code is valid for 10 minutes. Do not share it with anyone.\r\n\r\nTALDARIO Postal Inventory";
                    string pickup = Path.Combine(webRoot, "mail");
                    Directory.CreateDirectory(pickup);
                    // With SpecifiedPickupDirectory, SmtpClient writes the message as a file into
                    // webRoot/mail and makes no network connection; CreateDirectory above does
                    // nothing if the folder already exists.
                    using (var smtp = new System.Net.Mail.SmtpClient { DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = pickup })
                    {
                        smtp.Send(mail);
                    }
                    byte[] resBytes = Encoding.UTF8.GetBytes("{\"status\":\"success\"}");
                    response.ContentType = "application/json; charset=utf-8";
                    response.StatusCode = 200;
                    response.ContentLength64 = resBytes.Length;
                    response.OutputStream.Write(resBytes, 0, resBytes.Length);
                    response.OutputStream.Close();
                    return;
                }

                // 5. Static File Server
                string filePath = null;
                // "admin" and "admin/" map to admin/index.html. Other "admin/..." paths drop their
                // first six characters ("admin/") and resolve under adminRoot without an existence
                // check here. Every other path is tried under app first and then under the web
                // root. Example: "index.html" serves app/index.html if it exists, otherwise
                // webRoot/index.html.
                if (path == "admin" || path == "admin/")
                {
                    filePath = Path.Combine(adminRoot, "index.html");
                }
                else if (path.StartsWith("admin/"))
                {
                    string sub = path.Substring(6);
                    if (string.IsNullOrEmpty(sub)) sub = "index.html";
                    filePath = Path.Combine(adminRoot, sub);
                }
                else
                {
                    // Check app directory first
                    string appPath = Path.Combine(appRoot, path);
                    if (File.Exists(appPath))
                    {
                        filePath = appPath;
                    }
                    else
                    {
                        // Check web root
                        string rootPath = Path.Combine(webRoot, path);
                        if (File.Exists(rootPath))
                        {
                            filePath = rootPath;
                        }
                    }
                }

                // Serve nothing outside the web root
                if (filePath != null && !Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(webRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)) filePath = null;

                if (filePath != null && File.Exists(filePath))
                {
                    // Lowercased so that ".PNG" gets the same MIME type as ".png".
                    string ext = Path.GetExtension(filePath).ToLower();
                    response.ContentType = GetMimeType(ext);
                    byte[] fileBytes = File.ReadAllBytes(filePath);
                    response.ContentLength64 = fileBytes.Length;
                    response.StatusCode = 200;
                    response.OutputStream.Write(fileBytes, 0, fileBytes.Length);
                }
                else
                {
                    // The 404 body is plain text with no content type set.
                    response.StatusCode = 404;
                    byte[] notFoundBytes = Encoding.UTF8.GetBytes("404 Not Found");
                    response.OutputStream.Write(notFoundBytes, 0, notFoundBytes.Length);
                }
                // Closes the response for both the file case and the 404 case.
                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                // Setting the status or headers throws once headers have already been sent, for
                // example after output has begun, so writing the error is attempted separately
                // from the final close.
                try
                {
                    byte[] errBytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", "error" }, { "message", ex.Message } }));
                    ctx.Response.StatusCode = 500;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.ContentLength64 = errBytes.Length;
                    ctx.Response.OutputStream.Write(errBytes, 0, errBytes.Length);
                }
                catch { }
                try { ctx.Response.OutputStream.Close(); } catch { }
            }
        }

        /// <summary>
        /// Expects a lowercase extension that includes the dot; unknown extensions fall back to
        /// application/octet-stream.
        /// </summary>
        private static string GetMimeType(string ext)
        {
            switch (ext)
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }
    }
}
