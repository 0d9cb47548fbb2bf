// Stand-in for the Unity engine: WWW and WWWForm, doing real HTTP and file reads on a background task.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWWForm
	{
		internal readonly MultipartFormDataContent content = new MultipartFormDataContent();

		public void AddField(string fieldName, string value)
		{
			content.Add(new StringContent(value), fieldName);
		}

		public void AddBinaryData(string fieldName, byte[] contents, string fileName)
		{
			content.Add(new ByteArrayContent(contents), fieldName, fileName);
		}
	}

	public class WWW : IDisposable
	{
		// The bytes moved between two progress updates, in a download and an upload alike.
		const int ChunkSize = 16384;
		static readonly HttpClient client = new HttpClient();
		private readonly CancellationTokenSource cancel = new CancellationTokenSource();
		private readonly Task task;
		private long sent, toSend, received, toReceive;

		public WWW(string url) : this(url, null) { }

		public WWW(string url, WWWForm form)
		{
			this.url = url;
			task = Task.Run(() => Run(form));
		}

		public string url { get; private set; }
		public string error { get; private set; }
		public byte[] bytes { get; private set; }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }
		public bool isDone { get { return task.IsCompleted; } }
		public float progress { get { return isDone ? 1 : Fraction(received, toReceive); } }
		public float uploadProgress { get { return isDone ? 1 : Fraction(sent, toSend); } }

		static float Fraction(long done, long total)
		{
			return total > 0 ? (float)done / total : 0;
		}

		public static string UnEscapeURL(string s)
		{
			return Uri.UnescapeDataString(s);
		}

		/// <summary>Decodes the downloaded image into the texture; bytes that are no image throw.</summary>
		public void LoadImageIntoTexture(Texture2D tex)
		{
			// Unity does not throw on bytes that are no image but loads a small question-mark
			// image into the texture.
			tex.Load(bytes);
		}

		public void Dispose()
		{
			cancel.Cancel();
		}

		async Task Run(WWWForm form)
		{
			try
			{
				Uri uri = new Uri(url);
				if (uri.IsFile)
				{
					bytes = await File.ReadAllBytesAsync(uri.LocalPath, cancel.Token);
					return;
				}
				HttpRequestMessage request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, uri);
				if (form != null)
				{
					byte[] body = await form.content.ReadAsByteArrayAsync(cancel.Token);
					toSend = body.Length;
					request.Content = new UploadContent(body, this);
					request.Content.Headers.ContentType = form.content.Headers.ContentType;
				}
				using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
				if (!response.IsSuccessStatusCode)
				{
					error = (int)response.StatusCode + " " + response.ReasonPhrase;
					return;
				}
				toReceive = response.Content.Headers.ContentLength ?? 0;
				using Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token);
				MemoryStream result = new MemoryStream();
				byte[] buffer = new byte[ChunkSize];
				int n;
				while ((n = await stream.ReadAsync(buffer, cancel.Token)) > 0)
				{
					result.Write(buffer, 0, n);
					received += n;
				}
				bytes = result.ToArray();
			}
			catch (Exception ex)
			{
				error = ex.Message;
			}
		}

		/// <summary>The form's body, sent in pieces so that uploadProgress follows the bytes sent.</summary>
		class UploadContent : HttpContent
		{
			private readonly byte[] body;
			private readonly WWW owner;

			public UploadContent(byte[] body, WWW owner)
			{
				this.body = body;
				this.owner = owner;
			}

			protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
			{
				for (int i = 0; i < body.Length; i += ChunkSize)
				{
					int n = Math.Min(ChunkSize, body.Length - i);
					await stream.WriteAsync(body, i, n, owner.cancel.Token);
					owner.sent = i + n;
				}
			}

			protected override bool TryComputeLength(out long length)
			{
				length = body.Length;
				return true;
			}
		}
	}
}
