// Stand-in for the LyricsFly web API (api.lyricsfly.com is not reachable here). Start it with a
// port; it answers GET /api/api.php?i=…&a=…&t=…, also when it is used as an HTTP proxy, from the
// songs in lyrics.txt beside it ("artist|title", then the song's lines, then a blank line); a
// song that is not there gives <start/> with no sg element.
// % in a query matches any run of characters, case is ignored, and the user id i is not checked.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LyricsFlyApi {
  public static class Program {
    public static void Main(string[] args) {
      string[][] songs = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "lyrics.txt")).Replace("\r", "").Split("\n\n")
        .Select(s => s.Trim('\n').Split('\n')).ToArray();
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add(string.Format("http://+:{0}/", args[0]));
      listener.Start();
      Console.WriteLine("LyricsFly stand-in listening on port {0}", args[0]);
      while (true) {
        HttpListenerContext context = listener.GetContext();
        string artist = context.Request.QueryString["a"] ?? "";
        string title = context.Request.QueryString["t"] ?? "";
        string[] song = songs.FirstOrDefault(s => Matches(artist + "|" + title, s[0]));
        XElement start = new XElement("start");
        if (song != null)
          start.Add(new XElement("sg", new XElement("tx", string.Concat(song.Skip(1).Select(line => line + "[br]\n")))));
        byte[] body = Encoding.UTF8.GetBytes(start.ToString());
        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/api/api.php" ? 200 : 404;
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
      }
    }

    // Each % of the query stands for any run of characters.
    private static bool Matches(string query, string song) {
      string pattern = string.Join(".*", query.Split('%').Select(Regex.Escape));
      return Regex.IsMatch(song, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }
  }
}
