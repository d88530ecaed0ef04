// Stand-in of the networked music player device: a small HTTP server on 127.0.0.1 that keeps a
// player's state and answers the commands and the long-polled /Status that the node's player
// library sends. No real player is on these machines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BluOsPlayerStandIn
{
    public sealed class PlayerDevice : IDisposable
    {
        private readonly object sync = new object();
        private readonly HttpListener listener = new HttpListener();
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly TextWriter log;
        private readonly List<string[]> queue;
        private readonly List<string> slaves = new List<string>();
        private TaskCompletionSource changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private string etag = Guid.NewGuid().ToString("N");
        private string state = "stop";
        private int volume = 30, mute, repeat = 2, shuffle, preset, song;

        /// <param name="tracks">The play queue, each "Title|Artist|Album".</param>
        public PlayerDevice(int port, IEnumerable<string> tracks, TextWriter log)
        {
            Port = port;
            this.log = log;
            queue = tracks.Select(t => t.Split('|')).ToList();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public int Port { get; }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => HandleAsync(context));
                }
            });
        }

        /// <summary>
        /// The player goes away: the listener closes and waiting /Status requests are dropped.
        /// </summary>
        public void Dispose()
        {
            stopping.Cancel();
            listener.Close();
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            lock (log)
            {
                log.WriteLine($"{request.HttpMethod} {request.RawUrl}");
            }
            var query = ParseQuery(request.Url.Query);
            try
            {
                if (request.Url.AbsolutePath == "/Status")
                {
                    await WaitForChangeAsync(query);
                }
                else if (!Apply(request.Url.AbsolutePath, query))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                byte[] body = Encoding.UTF8.GetBytes(StatusXml());
                context.Response.ContentType = "text/xml";
                await context.Response.OutputStream.WriteAsync(body, stopping.Token);
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        /// <summary>
        /// Waits while the caller's etag is the current one, until the state changes or the
        /// timeout passes.
        /// </summary>
        private async Task WaitForChangeAsync(Dictionary<string, string> query)
        {
            Task change;
            lock (sync)
            {
                if (query.GetValueOrDefault("etag") != etag)
                    return;
                change = changed.Task;
            }
            int timeout = int.TryParse(query.GetValueOrDefault("timeout"), out int seconds) ? seconds : 0;
            await Task.WhenAny(change, Task.Delay(TimeSpan.FromSeconds(timeout), stopping.Token));
            stopping.Token.ThrowIfCancellationRequested();
        }

        private bool Apply(string path, Dictionary<string, string> query)
        {
            lock (sync)
            {
                switch (path)
                {
                    case "/Volume":
                        if (query.TryGetValue("level", out string level))
                            volume = Math.Clamp(int.Parse(level), 0, 100);
                        // db is added here straight onto the 0 to 100 level, whereas a real BluOS
                        // player reads db as a change in decibels.
                        if (query.TryGetValue("db", out string db))
                            volume = Math.Clamp(volume + int.Parse(db), 0, 100);
                        if (query.TryGetValue("mute", out string muted))
                            mute = int.Parse(muted);
                        break;
                    case "/Play": state = "play"; break;
                    case "/Pause": state = "pause"; break;
                    case "/Stop": state = "stop"; break;
                    case "/Skip": song = queue.Count == 0 ? 0 : (song + 1) % queue.Count; break;
                    case "/Back": song = queue.Count == 0 ? 0 : (song + queue.Count - 1) % queue.Count; break;
                    case "/Preset":
                        string id = query["id"];
                        preset = id.StartsWith("+") || id.StartsWith("-") ? preset + int.Parse(id) : int.Parse(id);
                        break;
                    case "/Repeat": repeat = int.Parse(query["state"]); break;
                    case "/Shuffle": shuffle = int.Parse(query["state"]); break;
                    case "/AddSlave":
                        string slave = query["slave"] + ":" + query["port"];
                        if (!slaves.Contains(slave))
                            slaves.Add(slave);
                        break;
                    case "/RemoveSlave": slaves.Remove(query["slave"] + ":" + query["port"]); break;
                    default: return false;
                }
                etag = Guid.NewGuid().ToString("N");
                changed.SetResult();
                changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                return true;
            }
        }

        private string StatusXml()
        {
            lock (sync)
            {
                // A status here holds only these elements, while a real BluOS player also reports
                // others, such as the play position and track length. The image path here also
                // matches no route, so fetching it gives 404.
                var status = new XElement("status", new XAttribute("etag", etag),
                    new XElement("state", state),
                    new XElement("volume", volume),
                    new XElement("mute", mute),
                    new XElement("repeat", repeat),
                    new XElement("shuffle", shuffle),
                    new XElement("prid", preset),
                    new XElement("song", song));
                if (song < queue.Count)
                {
                    string[] track = queue[song];
                    status.Add(new XElement("title1", track[0]),
                        new XElement("artist", track.ElementAtOrDefault(1) ?? ""),
                        new XElement("album", track.ElementAtOrDefault(2) ?? ""),
                        new XElement("image", "/Artwork?song=" + song));
                }
                if (slaves.Count > 0)
                    status.Add(new XElement("groupName", "Group of " + (slaves.Count + 1)));
                return status.ToString();
            }
        }

        /// <summary>
        /// Reads the raw query, so that a '+' stays a plus sign.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var values = new Dictionary<string, string>();
            foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=', 2);
                values[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            return values;
        }
    }
}
