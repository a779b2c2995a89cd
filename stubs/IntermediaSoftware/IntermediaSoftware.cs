// Stand-in for the host program's plug-in contract (the host is not here): only what the plug-ins
// call. toXML writes a result's items as plain XML.
using System.Collections.Generic;
using System.Xml.Linq;

namespace IntermediaSoftware {
  public enum IntermediaPluginType { ENLyricsSearch }

  public interface IIntermediaPluginInterface {
    string PluginName();
    string PluginVersion();
    IntermediaPluginType InternalPluginType();
  }

  public interface IIntermediaLyricsInformationEx {
    string GetLyricsSearch(string title, string artist, int page);
    string GetLyricsResult(string itemID, string data);
  }

  public class SearchResultItem {
    public string Title { get; set; }
    public string ID { get; set; }
    public string Data { get; set; }
  }

  public class SearchResults {
    public List<SearchResultItem> ResultList { get; } = new List<SearchResultItem>();
  }

  public class IntermediaPluginResult {
    public SearchResults SearchResults { get; } = new SearchResults();

    public string toXML() {
      XElement result = new XElement("result");
      foreach (SearchResultItem item in SearchResults.ResultList)
        result.Add(new XElement("item", new XElement("title", item.Title), new XElement("id", item.ID), new XElement("data", item.Data)));
      return result.ToString();
    }
  }

  public class IntermediaEmptyPluginResult {
    public string toXML() {
      return new IntermediaPluginResult().toXML();
    }
  }
}
