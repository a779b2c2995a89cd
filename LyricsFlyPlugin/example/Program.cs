using System;
using System.Linq;
using System.Xml.Linq;
using IntermediaSoftware;

namespace LyricsFlyPlugin {
  // Does the host's part: loads the plug-in, searches the title and artist given on the command
  // line, and asks for the first item's result.
  public static class Program {
    public static void Main(string[] args) {
      IIntermediaPluginInterface plugin = new HeliumMusicManagerPlugin();
      Console.WriteLine("{0} {1} ({2})", plugin.PluginName(), plugin.PluginVersion(), plugin.InternalPluginType());

      IIntermediaLyricsInformationEx lyrics = (IIntermediaLyricsInformationEx)plugin;
      string search = lyrics.GetLyricsSearch(args[0], args[1], 1);
      Console.WriteLine(search);

      XElement item = XElement.Parse(search).Elements("item").FirstOrDefault();
      if (item != null)
        Console.WriteLine(lyrics.GetLyricsResult((string)item.Element("id"), (string)item.Element("data")));
    }
  }
}
