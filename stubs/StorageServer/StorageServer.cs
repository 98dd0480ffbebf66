// Stand-in for the Google Cloud Storage service and its sign-in, which can't be had here. It runs as
// its own program on a loopback port over a folder (StorageServer.exe <port> <folder>), or in-process.
// Buckets are folders, objects are files, and a '/' in an object name is a sub-folder. The real
// Google.Cloud.Storage.V1 client reaches it through STORAGE_EMULATOR_HOST=127.0.0.1:<port>. POST /token
// answers a service-account JWT grant, so a key whose token_uri names this server gives a token.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class StorageServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        private readonly string uploadFolder = Path.Combine(Path.GetTempPath(), "storage-uploads-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Resumable uploads under way: upload id to object name.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> uploads = new ConcurrentDictionary<string, string>();

        public StorageServer(int port, string root)
        {
            this.root = Path.GetFullPath(root);
            BaseAddress = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseAddress + "/");
        }

        public string BaseAddress { get; private set; }

        public static void Main(string[] args)
        {
            using (StorageServer server = new StorageServer(int.Parse(args[0]), args[1]))
            {
                server.Start();
                Console.WriteLine("Storage stand-in on " + server.BaseAddress + " over " + server.root);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(uploadFolder);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // Split before unescaping, so a '/' written as %2F stays inside its object name.
            string[] path = context.Request.RawUrl.Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            try
            {
                if (path[0] == "token")
                {
                    Token(context);
                }
                else if (path[0] == "upload" && path.Length == 6)
                {
                    Upload(context, path[4], context.Request.QueryString["upload_id"]);
                }
                else if (path[0] == "b")
                {
                    Storage(context, path);
                }
                else
                {
                    Send(context, 404, Error("No such resource"));
                }
            }
            catch (Exception ex)
            {
                Send(context, 500, Error(ex.Message));
            }
        }

        /// <summary>
        /// GET /b?project=P, GET /b/{bucket}, GET /b/{bucket}/o?prefix=..., GET or DELETE
        /// /b/{bucket}/o/{object} (alt=media for the bytes).
        /// </summary>
        private void Storage(HttpListenerContext context, string[] path)
        {
            if (path.Length == 1)
            {
                // Every sub-folder of the root counts as a bucket here; the project query value is
                // never read, while the real service lists only that project's buckets.
                Send(context, 200, new JObject { ["kind"] = "storage#buckets", ["items"] = new JArray(Directory.GetDirectories(root).Select(folder => BucketJson(Path.GetFileName(folder)))) });
                return;
            }
            string bucket = path[1];
            string bucketFolder = Path.Combine(root, bucket);
            if (!Directory.Exists(bucketFolder))
            {
                Send(context, 404, Error("No such bucket: " + bucket));
            }
            else if (path.Length == 2)
            {
                Send(context, 200, BucketJson(bucket));
            }
            else if (path.Length == 3)
            {
                string prefix = context.Request.QueryString["prefix"] ?? "";
                // There is no delimiter handling or paging, unlike the real listing: every object
                // under the prefix, at any folder depth, comes back in one answer.
                IEnumerable<string> names = Directory.GetFiles(bucketFolder, "*", SearchOption.AllDirectories)
                    .Select(file => file.Substring(bucketFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))
                    .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
                    .OrderBy(name => name, StringComparer.Ordinal);
                Send(context, 200, new JObject { ["kind"] = "storage#objects", ["items"] = new JArray(names.Select(name => ObjectJson(bucket, name))) });
            }
            else
            {
                string file = Path.Combine(bucketFolder, path[3]);
                if (!File.Exists(file))
                {
                    Send(context, 404, Error("No such object: " + bucket + "/" + path[3]));
                }
                else if (context.Request.HttpMethod == "DELETE")
                {
                    File.Delete(file);
                    Send(context, 204, null);
                }
                else if (context.Request.QueryString["alt"] == "media")
                {
                    Send(context, 200, File.ReadAllBytes(file), "application/octet-stream");
                }
                else
                {
                    Send(context, 200, ObjectJson(bucket, path[3]));
                }
            }
        }

        /// <summary>
        /// POST starts a resumable upload from the object's metadata and answers its Location; each
        /// PUT to that location adds bytes, placed by Content-Range "bytes first-last/total" or
        /// "bytes */total". Once all bytes are there the object is written.
        /// </summary>
        private void Upload(HttpListenerContext context, string bucket, string uploadId)
        {
            if (uploadId == null)
            {
                uploadId = Guid.NewGuid().ToString("N");
                uploads[uploadId] = (string)JObject.Parse(Encoding.UTF8.GetString(ReadBody(context.Request)))["name"];
                File.WriteAllBytes(Path.Combine(uploadFolder, uploadId), new byte[0]);
                context.Response.AddHeader("Location", BaseAddress + "/upload/storage/v1/b/" + Uri.EscapeDataString(bucket) + "/o?uploadType=resumable&upload_id=" + uploadId);
                Send(context, 200, new JObject());
                return;
            }
            string name;
            if (!uploads.TryGetValue(uploadId, out name))
            {
                Send(context, 404, Error("No such upload: " + uploadId));
                return;
            }
            string temporary = Path.Combine(uploadFolder, uploadId);
            byte[] body = ReadBody(context.Request);
            // Each PUT's bytes are appended in the order they arrive, and the first-last part of
            // Content-Range is not read, whereas the real service places the bytes at the given
            // offsets.
            using (FileStream file = new FileStream(temporary, FileMode.Append))
            {
                file.Write(body, 0, body.Length);
            }
            long length = new FileInfo(temporary).Length;
            string total = (context.Request.Headers["Content-Range"] ?? "").Split('/').Last();
            if (total == "*" || (total.Length > 0 && long.Parse(total) > length))
            {
                context.Response.AddHeader("Range", "bytes=0-" + (length - 1));
                Send(context, 308, null);
                return;
            }
            uploads.TryRemove(uploadId, out name);
            string target = Path.Combine(root, bucket, name);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(temporary, target, true);
            File.Delete(temporary);
            Send(context, 200, ObjectJson(bucket, name));
        }

        /// <summary>
        /// The sign-in: an access token for a service-account JWT grant.
        /// </summary>
        private void Token(HttpListenerContext context)
        {
            Dictionary<string, string> form = Encoding.UTF8.GetString(ReadBody(context.Request)).Split('&')
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "");
            string grantType, assertion;
            // Google's token endpoint checks the JWT's signature and claims; this one grants a
            // token to any jwt-bearer assertion with three dot-separated parts, and no later
            // request checks the token.
            if (form.TryGetValue("grant_type", out grantType) && grantType == "urn:ietf:params:oauth:grant-type:jwt-bearer"
                && form.TryGetValue("assertion", out assertion) && assertion.Split('.').Length == 3)
            {
                Send(context, 200, new JObject { ["access_token"] = Guid.NewGuid().ToString("N"), ["token_type"] = "Bearer", ["expires_in"] = 3600 });
            }
            else
            {
                Send(context, 400, new JObject { ["error"] = "invalid_grant" });
            }
        }

        private static JObject BucketJson(string bucket)
        {
            return new JObject { ["kind"] = "storage#bucket", ["id"] = bucket, ["name"] = bucket };
        }

        private JObject ObjectJson(string bucket, string name)
        {
            FileInfo file = new FileInfo(Path.Combine(root, bucket, name));
            string time = file.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            // Only a few object fields are filled, and creation and update times both come from
            // the file's last write time; the real object resource also carries fields such as
            // generation and checksums.
            return new JObject
            {
                ["kind"] = "storage#object",
                ["id"] = bucket + "/" + name,
                ["name"] = name,
                ["bucket"] = bucket,
                ["size"] = file.Length.ToString(),
                ["timeCreated"] = time,
                ["updated"] = time
            };
        }

        private static JObject Error(string message)
        {
            return new JObject { ["error"] = new JObject { ["message"] = message } };
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream body = new MemoryStream())
            {
                Stream input = request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream;
                input.CopyTo(body);
                return body.ToArray();
            }
        }

        private static void Send(HttpListenerContext context, int status, JObject json)
        {
            Send(context, status, json == null ? null : Encoding.UTF8.GetBytes(json.ToString()), "application/json");
        }

        private static void Send(HttpListenerContext context, int status, byte[] body, string contentType)
        {
            context.Response.StatusCode = status;
            if (body != null)
            {
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }
    }
}
