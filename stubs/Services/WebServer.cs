// Stands in for the vendor's web server: update files, manifest, news, rom bins and the score service, over HTTP on loopback.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Services;

public class Kit
{
    public string Serial { get; set; }
    public string Cex { get; set; }
    public string Pin { get; set; }
    public string Nickname { get; set; } = "";
}

// An alias groups kits, named by their nicknames.
public class Alias
{
    public string Name { get; set; }
    public string Nick { get; set; }
}

public class Score
{
    public int Game { get; set; }
    [JsonPropertyName("score")] public int Value { get; set; }
    public string Nick { get; set; } = "";
    public string Initials { get; set; } = "";
    public string Date { get; set; }
}

public class WebServer
{
    class Data
    {
        public List<Kit> Kits { get; set; } = new List<Kit>();
        public List<Alias> Aliases { get; set; } = new List<Alias>();
        public List<Score> Scores { get; set; } = new List<Score>();
    }

    static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    readonly string www;
    readonly HttpListener listener = new HttpListener();

    public List<Kit> Kits { get; }
    public List<Alias> Aliases { get; }
    public List<Score> Scores { get; }
    // Paths as requested (raw, so the "//wp-json" of some calls shows); lock the list to read it.
    public List<string> Requests { get; } = new List<string>();
    public string BaseUrl { get; private set; }

    public WebServer(string wwwDir, string dataFile)
    {
        www = wwwDir;
        Data d = File.Exists(dataFile) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), Json) : new Data();
        (Kits, Aliases, Scores) = (d.Kits, d.Aliases, d.Scores);
    }

    public void Start(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext c = await listener.GetContextAsync();
                    _ = Task.Run(() => Handle(c));
                }
                catch (Exception) { }
            }
        });
    }

    public void Stop() => listener.Close();

    void Handle(HttpListenerContext c)
    {
        string path = c.Request.RawUrl.Split('?')[0];
        lock (Requests) Requests.Add(path);
        string[] s = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        byte[] body = null;
        string type = "application/json";
        c.Response.StatusCode = 404;
        try
        {
            string file;
            if (s.Length > 3 && s[0] == "wp-json" && s[1] == "cm")
            {
                lock (Kits)
                {
                    object reply = Api(s[2] + "/" + s[3], s[4..]);
                    if (reply != null) body = JsonSerializer.SerializeToUtf8Bytes(reply, Json);
                }
            }
            else if (s.Length > 2 && s[0] == "bkm" && (s[1] == "remix" || s[1] == "updates" && s[2] == "K9")
                && File.Exists(file = Path.Combine([www, .. s])))
            {
                body = File.ReadAllBytes(file);
                type = "application/octet-stream";
                if (file.EndsWith(".xml"))
                {
                    // Targets in the XML download from this server.
                    body = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(body).Replace("{server}", BaseUrl));
                    type = "text/xml";
                }
            }
            if (body != null) c.Response.StatusCode = 200;
        }
        catch (Exception e)
        {
            Console.WriteLine("Web server: " + path + ": " + e.Message);
            c.Response.StatusCode = 500;
        }
        c.Response.ContentType = type;
        if (body != null)
        {
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body);
        }
        c.Response.Close();
    }

    // The score service; a = the path segments after the route. Text replies are JSON strings.
    object Api(string route, string[] a)
    {
        string arg = a.Length > 0 ? a[0] : "";
        Kit kit;
        switch (route)
        {
            case "v2/regBK2": // serial/cex; a new kit gets a 5-digit PIN
                kit = Kits.Find(k => k.Serial == a[0]);
                if (kit == null)
                {
                    string pin;
                    do pin = Random.Shared.Next(10000, 100000).ToString(); while (Kits.Any(k => k.Pin == pin));
                    Kits.Add(kit = new Kit { Serial = a[0], Pin = pin });
                }
                kit.Cex = a[1];
                return "OK";
            case "v2/bitkit": // pin -> nickname
                return Kits.Find(k => k.Pin == arg && k.Nickname != "")?.Nickname ?? "OK";
            case "v2/alias": // may this alias be created?
                if (Kits.Any(k => Same(k.Nickname, arg))) return "Bitkit exists";
                return Aliases.Any(x => Same(x.Name, arg)) ? "Alias already taken" : "OK";
            case "v2/aliases": // nick -> "alias:nick"
                Alias al = Aliases.Find(x => x.Nick == arg);
                return al == null ? "OK" : al.Name + ":" + al.Nick;
            case "v2/add" when arg == "alias": // alias:nick, a kit has one alias
                string[] p = a[1].Split(':');
                Aliases.RemoveAll(x => x.Nick == p[1]);
                Aliases.Add(new Alias { Name = p[0], Nick = p[1] });
                return "OK";
            case "v2/delete" when arg == "alias":
                string[] q = a[1].Split(':');
                Aliases.RemoveAll(x => x.Name == q[0] && x.Nick == q[1]);
                return "OK";
            case "v2/initials": // the initials used in a kit's scores
                if (!Kits.Any(k => k.Nickname != "" && k.Nickname == arg)) return "Bitkit not found";
                List<string> ini = Scores.Where(x => x.Nick == arg && x.Initials != "").Select(x => x.Initials).Distinct().Order().ToList();
                return ini.Count == 0 ? "OK" : ini;
            case "v1/nick": // cex -> nickname, or nick/cex sets it
                kit = Kits.Find(k => a.Length > 0 && k.Cex == a[^1]);
                if (kit == null) return "Bitkit ID not found";
                if (a.Length == 1) return kit.Nickname == "" ? "OK" : kit.Nickname;
                if (Kits.Any(k => k != kit && Same(k.Nickname, arg))) return "Nickname already taken";
                kit.Nickname = arg;
                return "OK";
            case "v2/submit": // romid/score[/initials]/cex
                kit = Kits.Find(k => k.Cex == a[^1]);
                if (kit == null) return "Bitkit ID not found";
                Scores.Add(new Score { Game = int.Parse(a[0]), Value = int.Parse(a[1]), Nick = kit.Nickname, Initials = a.Length > 3 ? a[2] : "", Date = DateTime.Now.ToString("yyyy-MM-dd") });
                return "OK";
            case "v2/score": // all of one game
                return Games(Scores.Where(x => x.Game.ToString() == arg));
            case "v2/scores":
                if (a.Length == 0) return Games(Scores.GroupBy(x => x.Game).Select(g => g.MaxBy(x => x.Value)));
                // bitkit/NICK:FILTER or ALIAS:FILTER
                bool bk = arg == "bitkit";
                string[] nf = (bk ? (a.Length > 1 ? a[1] : "") : arg).Split(':', 2);
                List<string> nicks = bk ? new List<string> { nf[0] } : Aliases.Where(x => x.Name == nf[0]).Select(x => x.Nick).ToList();
                string f = nf.Length > 1 ? nf[1] : "";
                return Games(Scores.Where(x => nicks.Contains(x.Nick) && Filter(f, x.Initials)));
        }
        return null;
    }

    static bool Same(string a, string b) => a != "" && a.Equals(b, StringComparison.OrdinalIgnoreCase);

    // ALL or none: all; NONE: no initials; 1X: all but X; 2X: none or X; X: only X.
    static bool Filter(string f, string ini) => f switch
    {
        "" or "ALL" => true,
        "NONE" => ini == "",
        _ when f[0] == '1' => ini != f[1..],
        _ when f[0] == '2' => ini == "" || ini == f[1..],
        _ => ini == f
    };

    // [{"games":[{"id":..,"scores":[{"nick","initials","date","score"}..]}..]}], best first.
    static object Games(IEnumerable<Score> list) => new[]
    {
        new
        {
            games = list.GroupBy(x => x.Game).OrderBy(g => g.Key).Select(g => new
            {
                id = g.Key,
                scores = g.OrderByDescending(x => x.Value).Select(x => new { nick = x.Nick, initials = x.Initials, date = x.Date, score = x.Value })
            })
        }
    };
}
