/*
 * Runs the LyricsFlyApi program in-process as an HTTP proxy on a free loopback port, then checks
 * the plugin's search output against it. The class fixture starts that server once for the test
 * class, waits for it to report it is listening, and points HttpClient's default proxy at it. Each
 * test calls the plugin and parses the returned XML into its item elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using IntermediaSoftware;
using LyricsFlyPlugin;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the LyricsFly stand-in on a free loopback port and sends this process's HTTP through
    /// it, as the proxy setting does for the host.
    /// </summary>
    public class LyricsFlyServer
    {
        public LyricsFlyServer()
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and released so
            // the server can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            StringWriter output = new StringWriter();
            // Redirecting Console.Out captures the server's output so the wait below can look for
            // its listening message.
            Console.SetOut(output);
            new Thread(() => LyricsFlyApi.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            // HttpClient.DefaultProxy covers every HttpClient in this process, so LyricsFly
            // requests go to the local server.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
            // The stand-in says so once HttpListener.Start has returned; a connection that comes
            // while Start runs can crash the listener. Console.Out writes under a lock on itself.
            SpinWait.SpinUntil(() => { lock (Console.Out) return output.ToString().Contains("listening"); }, 10000);
        }
    }

    public class LyricsFlyPluginTests : IClassFixture<LyricsFlyServer>
    {
        /// <summary>
        /// xUnit builds a new test-class instance per test, so each test gets its own plugin.
        /// </summary>
        private readonly HeliumMusicManagerPlugin plugin = new HeliumMusicManagerPlugin();

        /// <summary>
        /// Returns the root's item children, and an empty list when there are none.
        /// </summary>
        private static List<XElement> Items(string resultXml)
        {
            return XElement.Parse(resultXml).Elements("item").ToList();
        }

        [Fact]
        public void PluginNamesItselfAsALyricsSearch()
        {
            IIntermediaPluginInterface host = plugin;
            Assert.Equal("LyricsFly Plug-in", host.PluginName());
            Assert.Equal("1.0.0.0", host.PluginVersion());
            Assert.Equal(IntermediaPluginType.ENLyricsSearch, host.InternalPluginType());
        }

        [Fact]
        public void SearchReturnsTheSongsLyricsLineByLine()
        {
            XElement item = Items(plugin.GetLyricsSearch("Lost in the Heap", "Null Pointer", 1)).Single();
            Assert.Equal("Null Pointer - Lost in the Heap", (string)item.Element("title"));
            // Artist and title go into the query in lowercase, with spaces as '+' and each
            // followed by an encoded '%' (%25).
            Assert.Equal("http://api.lyricsfly.com/api/api.php?i=YOUR_LYRICSFLY_USER_ID&a=null+pointer%25&t=lost+in+the+heap%25", (string)item.Element("id"));
            Assert.Equal("Searching for a reference\nFound only empty space\nCollected by the morning\n", (string)item.Element("data"));
            // A track with no artist searches by its title alone.
            Assert.Equal(" - Lost in the Heap", (string)Items(plugin.GetLyricsSearch("Lost in the Heap", null, 1)).Single().Element("title"));
        }

        [Fact]
        public void PunctuationInTheTitleStillFindsTheSong()
        {
            // An apostrophe, an ampersand and an accented letter must not stop the match.
            XElement item = Items(plugin.GetLyricsSearch("Don't Stop the Build", "The Placeholders", 1)).Single();
            Assert.StartsWith("Compile the night away\n", (string)item.Element("data"));
            item = Items(plugin.GetLyricsSearch("Café Noir", "Salt & Pepper Crew", 1)).Single();
            Assert.StartsWith("Two sugars in the dark\n", (string)item.Element("data"));
        }

        [Fact]
        public void UnknownSongGivesTheEmptyResult()
        {
            Assert.Empty(Items(plugin.GetLyricsSearch("No Such Song", "Nobody", 1)));
        }

        [Fact]
        public void LyricsResultIsTheEmptyResult()
        {
            // Any id and lyrics given to GetLyricsResult still give a result with no items.
            Assert.Empty(Items(plugin.GetLyricsResult("http://api.lyricsfly.com/api/api.php", "Some lyrics")));
        }
    }
}
