// Plays the game's part: creates UploadAndDownload on a GameObject, prints its events, runs frames
// about 60 times a second and takes commands, one a line, from standard input.
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using UnityEngine;

const string Usage = "commands: download URL [save] [disk] | upload URL FOLDER FILE | upload-bytes URL FOLDER NAME TEXT | dir PATH | stop | quit";

GameObject game = new GameObject();
UploadAndDownload component = game.AddComponent<UploadAndDownload>();
UploadAndDownload.onError += err => Console.WriteLine("error: " + err);
UploadAndDownload.onSaved += path => Console.WriteLine("saved: " + path);
UploadAndDownload.onProgress += progress => Console.WriteLine("progress: " + progress);
UploadAndDownload.onUploadProgress += progress => Console.WriteLine("upload progress: " + progress);
UploadAndDownload.onDownloadComplete += data => Console.WriteLine("complete: " + data.url + ", " + data.bytes.Length + " bytes, text \""
	+ (data.text ?? "").Split('\n')[0] + "\", texture " + (data.texture == null ? "none" : data.texture.width + " x " + data.texture.height));
UploadAndDownload.onUploadComplete += msg => Console.WriteLine("upload complete: " + msg);

ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
bool inputEnded = false, quit = false;
// A background thread lets the process end while this thread is still blocked in ReadLine.
new Thread(() =>
{
	string line;
	while ((line = Console.ReadLine()) != null)
		lines.Enqueue(line);
	inputEnded = true;
}) { IsBackground = true }.Start();

// Frames keep running after quit or end of input until no download or upload is left, so a
// transfer under way runs to its end.
while (!((quit || inputEnded && lines.IsEmpty) && !component.IsDownloading && !component.IsUploading))
{
	// Once quit is read, the remaining queued lines are not acted on.
	while (!quit && lines.TryDequeue(out string line))
	{
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		switch (words.Length > 0 ? words[0] : "")
		{
			case "download" when words.Length >= 2:
				// Any word after the URL can be save or disk; IndexOf finds the first match, so in
				// "download save save" the URL itself is found at 1 and saving stays off.
				component.Download(words[1], Array.IndexOf(words, "save") > 1, Array.IndexOf(words, "disk") > 1);
				break;
			case "upload" when words.Length == 4:
				component.UploadFile(words[1], words[2], words[3]);
				break;
			case "upload-bytes" when words.Length >= 5:
				// The words after NAME are joined with single spaces, so runs of spaces in TEXT
				// collapse to one.
				component.UploadBytes(words[1], words[2], words[3], Encoding.UTF8.GetBytes(string.Join(" ", words, 4, words.Length - 4)));
				break;
			case "dir" when words.Length == 2:
				component.downloadDirectory = words[1];
				break;
			case "stop":
				component.Stop();
				break;
			case "quit":
				quit = true;
				break;
			default:
				Console.WriteLine(Usage);
				break;
		}
	}
	game.RunFrame();
	// Integer division gives 16 ms, so frames come at most about 62 times a second.
	Thread.Sleep(1000 / 60);
}
