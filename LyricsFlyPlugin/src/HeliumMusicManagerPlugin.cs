/*
 * Answers lyrics searches by building a query URL from a title and artist, loading the XML reply
 * and wrapping any lyrics text in a single result item. strRepl normalizes each search term before
 * GetLyricsSearch URL-encodes it. The lyrics travel inside the search result itself, so
 * GetLyricsResult only returns an empty result.
 */
using System;
using System.Web;
using System.Xml.Linq;
using System.Threading;
using IntermediaSoftware;

namespace LyricsFlyPlugin {
  public static class LyricsFlyConsts {
    /// <summary>
    /// The placeholders take the user id, the artist and the title, in that order, as filled in
    /// GetLyricsSearch.
    /// </summary>
    public const string downloadURL = "http://api.lyricsfly.com/api/api.php?i={0}&a={1}&t={2}";
    public const string uid = "YOUR_LYRICSFLY_USER_ID";
  }

  public class HeliumMusicManagerPlugin : IIntermediaPluginInterface, IIntermediaLyricsInformationEx {
    public string PluginName() {
      return "LyricsFly Plug-in";
    }

    public string PluginVersion() {
      return "1.0.0.0";
    }

    public IntermediaPluginType InternalPluginType() {
      return IntermediaPluginType.ENLyricsSearch;
    }

    // modifies a string for sending via URL
    private string strRepl(string inputString) {
      // A null term becomes just "%"; otherwise every listed punctuation character turns into "%"
      // and one more "%" is appended, so "Don't Stop" gives "don%t+stop%".
      if (inputString == null) return "%";
      string ret = inputString.ToLower();

      ret = ret.Replace(" ", "+");

      ret = ret.Replace("'", "%");
      ret = ret.Replace("$", "%");
      ret = ret.Replace("^", "%");
      ret = ret.Replace("*", "%");

      ret = ret.Replace("=", "%");

      ret = ret.Replace(":", "%");
      ret = ret.Replace(";", "%");
      ret = ret.Replace(",", "%");
      ret = ret.Replace("|", "%");
      ret = ret.Replace("#", "%");
      ret = ret.Replace("@", "%");
      ret = ret.Replace("}", "%");
      ret = ret.Replace("{", "%");
      ret = ret.Replace("]", "%");
      ret = ret.Replace("[", "%");
      ret = ret.Replace("!", "%");
      ret = ret.Replace(".", "%");
      ret = ret.Replace("-", "%");
      ret = ret.Replace("_", "%");

      ret = ret.Replace("\\", "%");
      return ret + "%";
    }

    public string GetLyricsSearch(string title, string artist, int page) {
      // UrlEncode writes the "+" that strRepl puts for a space as "%2b", so it is put back.
      string safeArtist = HttpUtility.UrlEncode(strRepl(artist?.ToLower())).Replace("%2b", "+");
      string safeTitle = HttpUtility.UrlEncode(strRepl(title?.ToLower())).Replace("%2b", "+");
      // After encoding, "don%t+stop%" is sent as "don%25t+stop%25".
      string url = string.Format(LyricsFlyConsts.downloadURL, LyricsFlyConsts.uid, safeArtist, safeTitle);
      XDocument doc = XDocument.Load(url);

      string lyrics = string.Empty;
      // The reply must have a root element named start; a missing sg or tx element leaves lyrics
      // empty.
      if (doc.Element("start").Element("sg")?.Element("tx") != null)
        lyrics = doc.Element("start").Element("sg").Element("tx").Value;

      // Every search waits half a second before returning, even when nothing was found.
      Thread.Sleep(500);

      IntermediaPluginResult result = new IntermediaPluginResult();

      // Return empty if nothing found
      if (lyrics == string.Empty)
        return result.toXML();

      SearchResultItem item = new SearchResultItem();
      item.Title = string.Format("{0} - {1}", artist, title);
      // Use the URL as the item ID
      item.ID = url;
      // Collapsing "[br]\n" first keeps a break marker followed by a newline from becoming two
      // newlines, so "a[br]\nb" becomes "a\nb".
      lyrics = lyrics.Replace("[br]\n", "[br]");
      lyrics = lyrics.Replace("[br]", "\n");
      item.Data = lyrics;
      result.SearchResults.ResultList.Add(item);

      return result.toXML();
    }

    // Return empty result as lyrics are already given in the search request
    public String GetLyricsResult(string itemID, string data) {
      return new IntermediaEmptyPluginResult().toXML();
    }
  }
}
