/*
 * Each test gets a new GameObject with one UploadAndDownload, its own temporary folder and fresh
 * lists, while the server, its port and its seeded folder come from static fields set up once for
 * the class. The constructor adds list-appending handlers to the component's static events, and
 * Dispose stops the component and removes them, so a later test's events never reach an earlier
 * test's lists. Requests go straight to the component, then helpers run frames until a new
 * completion, answer or error shows up or a frame cap is hit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives UploadAndDownload through the engine stand-in's frames, against the web server stand-in
/// serving a temporary folder on 127.0.0.1.
/// </summary>
public class UploadAndDownloadTests : IDisposable
{
	// A 3 x 2 PNG image.
	static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg==");
	/// <summary>
	/// 20000 copies of a 15-character line make 300000 bytes, more than 18 times the stub's
	/// 16384-byte chunk, so the download spans many reads.
	/// </summary>
	static readonly string Text = new StringBuilder().Insert(0, "a line of text\n", 20000).ToString();
	/// <summary>
	/// Static initializers run in text order, so Root must stay above Url: StartServer writes into
	/// Root and hands it to the server.
	/// </summary>
	static readonly string Root = Directory.CreateTempSubdirectory("served").FullName;
	static readonly string Url = StartServer();

	readonly GameObject game = new GameObject();
	readonly UploadAndDownload component;
	readonly string dir = Directory.CreateTempSubdirectory("local").FullName;
	readonly List<string> errors = new List<string>(), saved = new List<string>(), answers = new List<string>();
	readonly List<float> progress = new List<float>(), uploadProgress = new List<float>();
	readonly List<UploadAndDownload.Data> completed = new List<UploadAndDownload.Data>();

	static string StartServer()
	{
		// The names with a space and a literal %2F test how saved names are unescaped.
		File.WriteAllBytes(Path.Combine(Root, "image.png"), Png);
		File.WriteAllText(Path.Combine(Root, "text.txt"), Text);
		File.WriteAllText(Path.Combine(Root, "a b.txt"), "saved text");
		File.WriteAllText(Path.Combine(Root, "photos%2Fcat.txt"), "saved text");
		// Binding port 0 lets the system pick a free loopback port, which is read and then
		// released for the server to take.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		// The server's top-level program runs through its assembly's entry point on a background
		// thread, because app.Run blocks until shutdown.
		MethodInfo main = Assembly.Load("WebServer").EntryPoint;
		string[] args = { "--root", Root, "--urls", url, "--Logging:LogLevel:Default=Warning" };
		new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
		using HttpClient client = new HttpClient();
		// Any HTTP answer, even the 404 for a GET of the root, means the server listens; failures
		// retry every 100 ms, and the 101st escapes the filter.
		for (int i = 0; ; i++)
		{
			try { client.GetAsync(url).Wait(); return url; }
			catch (AggregateException) when (i < 100) { Thread.Sleep(100); }
		}
	}

	public UploadAndDownloadTests()
	{
		component = game.AddComponent<UploadAndDownload>();
		UploadAndDownload.onError += errors.Add;
		UploadAndDownload.onSaved += saved.Add;
		UploadAndDownload.onProgress += progress.Add;
		UploadAndDownload.onUploadProgress += uploadProgress.Add;
		UploadAndDownload.onDownloadComplete += completed.Add;
		UploadAndDownload.onUploadComplete += answers.Add;
	}

	public void Dispose()
	{
		component.Stop();
		UploadAndDownload.onError -= errors.Add;
		UploadAndDownload.onSaved -= saved.Add;
		UploadAndDownload.onProgress -= progress.Add;
		UploadAndDownload.onUploadProgress -= uploadProgress.Add;
		UploadAndDownload.onDownloadComplete -= completed.Add;
		UploadAndDownload.onUploadComplete -= answers.Add;
	}

	/// <summary>Runs frames until the condition holds, or the given number of frames.</summary>
	void RunFrames(Func<bool> until, int frames = 2000)
	{
		// The condition is checked before each frame, so one already true runs none; at the cap,
		// about 10 s, it returns quietly and the assertions report it.
		for (int i = 0; i < frames && !until(); i++)
		{
			game.RunFrame();
			Thread.Sleep(5);
		}
	}

	void Download(string url, bool save = false, bool fromDisk = false)
	{
		// Counting from the totals before the call lets the helper run again in one test and wait
		// only for the new event.
		int events = completed.Count + errors.Count;
		component.Download(url, save, fromDisk);
		RunFrames(() => completed.Count + errors.Count > events);
	}

	void RunUpload()
	{
		RunFrames(() => answers.Count + errors.Count > 0);
		Assert.Empty(errors);
	}

	[Fact]
	public void DownloadOverHttpGivesBytesTextAndTexture()
	{
		Download(Url + "/image.png");
		Download(Url + "/text.txt");
		Assert.Empty(errors);
		Assert.Equal(Png, completed[0].bytes);
		Assert.Equal(Url + "/image.png", completed[0].url);
		Assert.Equal(new[] { 3, 2 }, new[] { completed[0].texture.width, completed[0].texture.height });
		Assert.Equal(Text, completed[1].text);
		Assert.Null(completed[1].texture);
		Assert.NotEmpty(progress);
	}

	[Fact]
	public void DownloadFromDiskTakesAPlainPath()
	{
		string file = Path.Combine(dir, "local file.txt");
		File.WriteAllText(file, "from disk");
		Download(file, fromDisk: true);
		Assert.Equal("from disk", completed[0].text);
		// A game that listens to neither progress nor completion reads DownloadedData.
		UploadAndDownload.onProgress -= progress.Add;
		UploadAndDownload.onDownloadComplete -= completed.Add;
		component.Download(file, false, true);
		RunFrames(() => !component.IsDownloading);
		Assert.Equal("from disk", component.DownloadedData.text);
	}

	[Fact]
	public void AutoSaveWritesUnderTheUnescapedName()
	{
		// One frame first so Start has run before the directory is set;
		// DirectoryAssignedBeforeStartIsKept covers the other order.
		game.RunFrame();
		component.downloadDirectory = dir;
		Download(Url + "/a%20b.txt", save: true);
		string file = Path.Combine(dir, "a b.txt");
		Assert.Equal(new[] { file }, saved);
		Assert.Equal("saved text", File.ReadAllText(file));
		File.Delete(file);
		Download(Url + "/a%20b.txt");
		Assert.Empty(Directory.GetFiles(dir));
		// The saved file is named cat.txt, the part after the unescaped slash.
		Download(Url + "/photos%2Fcat.txt", save: true);
		Assert.Equal("saved text", File.ReadAllText(Path.Combine(dir, "cat.txt")));
	}

	[Fact]
	public void UploadFileStoresItOnTheServer()
	{
		string file = Path.Combine(dir, "up.png");
		File.WriteAllBytes(file, Png);
		component.UploadFile(Url + "/upload", "files", file);
		RunUpload();
		Assert.Equal(Png, File.ReadAllBytes(Path.Combine(Root, "files", "up.png")));
		Assert.StartsWith("Saved " + Path.Combine("files", "up.png") + ", 73 bytes", answers[0]);
		Assert.NotEmpty(uploadProgress);
	}

	[Fact]
	public void UploadBytesStoresThemOnTheServer()
	{
		component.UploadBytes(Url + "/upload", "bytes", "b.txt", Encoding.UTF8.GetBytes("uploaded"));
		RunUpload();
		Assert.Equal("uploaded", File.ReadAllText(Path.Combine(Root, "bytes", "b.txt")));
		Assert.Single(answers);
	}

	[Fact]
	public void StopEndsADownloadWithoutCompleting()
	{
		component.Download(Url + "/text.txt", false, false);
		// One frame lets the request get under way before Stop; the 50 frames after give a
		// completion time to show up if one were still coming.
		game.RunFrame();
		component.Stop();
		RunFrames(() => false, 50);
		Assert.Empty(completed);
		Assert.False(component.IsDownloading);
	}

	[Fact]
	public void BusyComponentRefusesNewRequests()
	{
		byte[] bytes = { 1 };
		// No frame runs, so each refusal comes during the call: while downloading, the next three
		// calls give the downloading message; after Stop an UploadBytes starts, and the three
		// calls after it give the uploading message.
		component.Download(Url + "/text.txt", false, false);
		component.Download(Url + "/text.txt", false, false);
		component.UploadBytes(Url, "busy", "b", bytes);
		component.UploadFile(Url, "busy", "b");
		component.Stop();
		component.UploadBytes(Url, "busy", "b", bytes);
		component.Download(Url + "/text.txt", false, false);
		component.UploadBytes(Url, "busy", "b", bytes);
		component.UploadFile(Url, "busy", "b");
		string downloading = "Another downloading is in progress.", uploading = "Another uploading is in progress.";
		Assert.Equal(new[] { downloading, downloading, downloading, uploading, uploading, uploading }, errors);
	}

	[Fact]
	public void UploadFileOfAMissingFileReportsIt()
	{
		component.UploadFile(Url + "/upload", "missing", Path.Combine(dir, "none.txt"));
		Assert.StartsWith("Error in file reading\n", Assert.Single(errors));
		Assert.False(component.IsUploading);
	}

	[Fact]
	public void NotFoundRaisesTheStatusOnceAndLeavesTheComponentFree()
	{
		Download(Url + "/none.png");
		RunFrames(() => false, 20);
		Assert.Equal(new[] { "404 Not Found" }, errors);
		Assert.False(component.IsDownloading);
		Download(Url + "/a%20b.txt");
		Assert.Single(completed);
	}

	[Fact]
	public void CompleteHandlerCanChainASavedDownload()
	{
		game.RunFrame();
		component.downloadDirectory = dir;
		// completed.Add was subscribed in the constructor, before this handler, so for the first
		// download the count is already 1; the chained completion makes it 2 and chains nothing.
		UploadAndDownload.Complete chain = data => { if (completed.Count == 1) component.Download(Url + "/text.txt", true, false); };
		UploadAndDownload.onDownloadComplete += chain;
		Download(Url + "/image.png", save: true);
		RunFrames(() => completed.Count + errors.Count > 1);
		UploadAndDownload.onDownloadComplete -= chain;
		Assert.Equal(Png, File.ReadAllBytes(Path.Combine(dir, "image.png")));
		Assert.Equal(Text, File.ReadAllText(Path.Combine(dir, "text.txt")));
	}

	[Fact]
	public void DirectoryAssignedBeforeStartIsKept()
	{
		component.downloadDirectory = dir;
		Download(Url + "/a%20b.txt", save: true);
		Assert.True(File.Exists(Path.Combine(dir, "a b.txt")));
	}
}
