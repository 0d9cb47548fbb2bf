/*
 * Fetches a URL or local file, and posts files as multipart forms, through one WWW request per
 * component that is polled every frame. Download, UploadFile and UploadBytes refuse to start while
 * either transfer is running, dispose any previous request and set a busy flag. Update then
 * reports progress until the request finishes, fires the error, download-complete or
 * upload-complete event, and clears the flag. A finished download fills Data with bytes, text and
 * a decoded texture and, when asked, is written to the directory Start chose. The events are
 * static, so each subscriber hears every instance.
 */
using UnityEngine;
using System;
using System.IO;


public class UploadAndDownload : MonoBehaviour
{
	/// <summary>
	/// Folder name joined to the persistent data path, or to the Android card path, when Start sets
	/// the default directory; changing it after Start does not change the path.
	/// </summary>
	public string defaultDownloadDir = "Easy Downloader";

	/// <summary>
	/// Filled in place by Update when a download finishes and cleared by Dispose. Being a struct,
	/// it reaches DownloadedData and the completion event as copies.
	/// </summary>
	private Data data;

	/// <summary>
	/// Shared by every instance and null until a subscriber is added, which is why each call site
	/// uses a null-conditional invoke.
	/// </summary>
	static private ErrorInDownload errorHandler;
	static private Saved savedHandler;
	static private Progress progressHandler, uploadProgressHandler;
	static private Complete downloadCompleteHandler;
	static private UploadComplete uploadCompleteHandler;

	private bool isDownloading;
	private bool isUploading;



	/// <summary>
	/// The single live request, used for both directions; isDownloading and isUploading tell Update
	/// which kind it is.
	/// </summary>
	WWW www;
	/// <summary>
	/// Copied from Download's isAutoSave and read only when that download finishes.
	/// </summary>
	bool willSave;
	/// <summary>
	/// Save directory; empty until Start or the downloadDirectory setter fills it.
	/// </summary>
	private string path = string.Empty;



	#region accessor

	public Data DownloadedData
	{
		get { return data; }
	}

	public bool IsDownloading
	{
		get { return isDownloading; }
	}

	public bool IsUploading {
		get {
			return this.isUploading;
		}
	}

	/// <summary>
	/// Setting this before Start overrides the default; SaveToDisk creates the folder if it is
	/// missing.
	/// </summary>
	public string downloadDirectory
	{
		get { return path; }
		set { path = value; }
	}

	/// <summary>
	/// Add and remove read the field, build the new list and swap it in only if the field still
	/// holds the value read, retrying otherwise, so concurrent subscriptions are not lost. The
	/// other five events repeat this pattern.
	/// </summary>
	public static event ErrorInDownload onError {
		add {
			ErrorInDownload oldhandler;
			ErrorInDownload newhandler;
			ErrorInDownload tmp = UploadAndDownload.errorHandler;
			do {
				oldhandler = tmp;
				newhandler = (ErrorInDownload)Delegate.Combine (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<ErrorInDownload> (ref UploadAndDownload.errorHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
		remove {
			ErrorInDownload oldhandler;
			ErrorInDownload newhandler;
			ErrorInDownload tmp = UploadAndDownload.errorHandler;
			do {
				oldhandler = tmp;
				newhandler = (ErrorInDownload)Delegate.Remove (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<ErrorInDownload> (ref UploadAndDownload.errorHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
	}

	public static event Saved onSaved {
		add {
			Saved oldhandler;
			Saved newhandler;
			Saved tmp = UploadAndDownload.savedHandler;
			do {
				oldhandler = tmp;
				newhandler = (Saved)Delegate.Combine (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<Saved> (ref UploadAndDownload.savedHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
		remove {
			Saved oldhandler;
			Saved newhandler;
			Saved tmp = UploadAndDownload.savedHandler;
			do {
				oldhandler = tmp;
				newhandler = (Saved)Delegate.Remove (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<Saved> (ref UploadAndDownload.savedHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
	}


	public static event Progress onProgress {
		add {
			Progress oldhandler;
			Progress newhandler;
			Progress tmp = UploadAndDownload.progressHandler;
			do {
				oldhandler = tmp;
				newhandler = (Progress)Delegate.Combine (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<Progress> (ref UploadAndDownload.progressHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
		remove {
			Progress oldhandler;
			Progress newhandler;
			Progress tmp = UploadAndDownload.progressHandler;
			do {
				oldhandler = tmp;
				newhandler = (Progress)Delegate.Remove (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<Progress> (ref UploadAndDownload.progressHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
	}

	public static event Progress onUploadProgress {
		add {
			Progress oldhandler;
			Progress newhandler;
			Progress tmp = UploadAndDownload.uploadProgressHandler;
			do {
				oldhandler = tmp;
				newhandler = (Progress)Delegate.Combine (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<Progress> (ref UploadAndDownload.uploadProgressHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
		remove {
			Progress oldhandler;
			Progress newhandler;
			Progress tmp = UploadAndDownload.uploadProgressHandler;
			do {
				oldhandler = tmp;
				newhandler = (Progress)Delegate.Remove (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<Progress> (ref UploadAndDownload.uploadProgressHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
	}

	public static event Complete onDownloadComplete {
		add {
			Complete oldhandler;
			Complete newhandler;
			Complete tmp = UploadAndDownload.downloadCompleteHandler;
			do {
				oldhandler = tmp;
				newhandler = (Complete)Delegate.Combine (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<Complete> (ref UploadAndDownload.downloadCompleteHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
		remove {
			Complete oldhandler;
			Complete newhandler;
			Complete tmp = UploadAndDownload.downloadCompleteHandler;
			do {
				oldhandler = tmp;
				newhandler = (Complete)Delegate.Remove (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<Complete> (ref UploadAndDownload.downloadCompleteHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
	}

	public static event UploadComplete onUploadComplete {
		add {
			UploadComplete oldhandler;
			UploadComplete newhandler;
			UploadComplete tmp = UploadAndDownload.uploadCompleteHandler;
			do {
				oldhandler = tmp;
				newhandler = (UploadComplete)Delegate.Combine (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<UploadComplete> (ref UploadAndDownload.uploadCompleteHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
		remove {
			UploadComplete oldhandler;
			UploadComplete newhandler;
			UploadComplete tmp = UploadAndDownload.uploadCompleteHandler;
			do {
				oldhandler = tmp;
				newhandler = (UploadComplete)Delegate.Remove (oldhandler, value);
				tmp = System.Threading.Interlocked.CompareExchange<UploadComplete> (ref UploadAndDownload.uploadCompleteHandler, newhandler, oldhandler);
			} while (tmp != oldhandler);
		}
	}
	#endregion




	#region Unity Life Cycle

	void Start()
	{
		this.SetDefaultDirectoryToSave();
	}

	/// <summary>
	/// Does nothing while idle; while the request is pending, only the progress event for the
	/// running direction fires.
	/// </summary>
	void Update()
	{
		if (!(this.isDownloading || isUploading))
			return;

		if (!www.isDone)
		{
			if (isDownloading)
				progressHandler?.Invoke(www.progress);
			else if (this.isUploading)
				uploadProgressHandler?.Invoke (www.uploadProgress);
			return;
		}

		// A failed request clears both flags and fires only onError, so no completion event
		// follows it.
		if (!string.IsNullOrEmpty(www.error))
		{
			isDownloading = false;
			isUploading = false;
			errorHandler?.Invoke(www.error);
		}
		else if (isDownloading)
		{
			isDownloading = false;
			try
			{
				data.url = www.url;
				data.bytes = www.bytes;
			}
			catch { }
			// Text and texture are read in separate try blocks, so failing to read one form leaves
			// that field null without stopping the others.
			try { data.text = www.text; }
			catch { data.text = null; }
			try
			{
				// A small placeholder that LoadImageIntoTexture resizes and fills; if this throws,
				// texture becomes null.
				data.texture = new Texture2D(4, 4, TextureFormat.DXT1, false);
				www.LoadImageIntoTexture(data.texture);
			}
			catch { data.texture = null; }

			if (willSave)
			{
				// The file name is the last URL segment after escapes are undone, so "a%20b.png" is
				// saved as "a b.png" and an escaped "/" cannot lead out of the download directory.
				SaveToDisk(www.bytes, Path.GetFileName(WWW.UnEscapeURL(www.url)));
			}
			willSave = false;
			// Fires even when saving failed, in which case the save error has already arrived
			// through onError.
			downloadCompleteHandler?.Invoke(data);
		}
		else
		{
			isUploading = false;
			// The response body from the server is passed on as the upload result.
			uploadCompleteHandler?.Invoke (www.text);
		}
	}
	#endregion


	#region Methods

	/// <summary>
	/// Each busy check reports through onError and returns without touching the running request.
	/// </summary>
	public void Download(string url, bool isAutoSave, bool fromDisk)
	{
		if (isDownloading)
		{
			errorHandler?.Invoke("Another downloading is in progress.");
			return;
		}
		if (isUploading)
		{
			errorHandler?.Invoke("Another uploading is in progress.");
			return;
		}

		string tmpUrl = url;
		if (fromDisk)
		{
			tmpUrl = url.Contains ("file://") ? url : "file://" + url;
		}

		// Only spaces are escaped: "my pic.png" becomes "my%20pic.png", and all other characters
		// pass as given.
		tmpUrl = tmpUrl.Replace(" ", "%20"); // added 150927. URI UTF-8 too many thing to handle

		if (www != null) {
			// Dispose also empties DownloadedData, so the previous result is gone once a new
			// request starts.
			Dispose ();
		}
		www = new WWW(tmpUrl);
		willSave = isAutoSave;
		isDownloading = true;
	}

	/// <summary>
	/// Makes no busy check of its own; UploadFile and UploadBytes make it before calling here.
	/// </summary>
	private void Upload(string url, string folderPath, string fileName, byte[] bytes) {
		string tmpUrl = url.Replace(" ", "%20"); // added 150927. URI UTF-8 too many thing to handle

		Debug.Log ("Target Url : " + tmpUrl);
		if (www != null) 
		{
			Dispose ();
		}
		// The form carries the target folder, the current frame number and the bytes under the
		// field "file" with the given file name.
		WWWForm form = new WWWForm ();
		form.AddField ("path", folderPath);
		form.AddField ("frameCount", Time.frameCount.ToString ());
		form.AddBinaryData ("file", bytes, fileName);

		www = new WWW (tmpUrl, form);
		isUploading = true;
	} // end method

	public void UploadFile(string webUrl, string folderPath, string filePath) {
		if (isDownloading)
		{
			errorHandler?.Invoke("Another downloading is in progress.");
			return;
		}
		if (isUploading)
		{
			errorHandler?.Invoke("Another uploading is in progress.");
			return;
		}

		string fileName = Path.GetFileName (filePath);
		try {
			// If the read fails, the exception text goes to onError and no request is started.
			byte [] bytes = File.ReadAllBytes (filePath);
			Upload (webUrl, folderPath, fileName, bytes);
		} catch( Exception ex ) {
			errorHandler?.Invoke ("Error in file reading" + "\n" + ex.ToString ());
		}

	} // end m

	public void UploadBytes(string webUrl, string folderPath, string fileName, byte[] bytes) {
		if (isDownloading)
		{
			errorHandler?.Invoke("Another downloading is in progress.");
			return;
		}
		if (isUploading)
		{
			errorHandler?.Invoke("Another uploading is in progress.");
			return;
		}

		Upload (webUrl, folderPath, fileName, bytes);
	} // end m

	void SaveToDisk(byte[] bytes, string fileName)
	{
		try
		{
			// The folder is created here as well, in case downloadDirectory was changed after
			// Start.
			string path = Path.Combine(this.path, fileName);
			if (!Directory.Exists(this.path))
				Directory.CreateDirectory(this.path);
			File.WriteAllBytes(path, bytes);
			savedHandler?.Invoke(path);
			// On Android the full saved path is sent to a RefreshGallery method on the components
			// of this GameObject.
			if (Application.platform == RuntimePlatform.Android)
				gameObject.SendMessage("RefreshGallery", path);
		}
		catch (Exception ex)
		{
			errorHandler?.Invoke("File Not Saved. " + ex.ToString());
		}
	}

	/// <summary>
	/// Runs in Start; a downloadDirectory assigned before Start is kept, and the default is set only
	/// when none is assigned.
	/// </summary>
	private void SetDefaultDirectoryToSave()
	{
		if (!string.IsNullOrEmpty(this.path))
			return;
		this.path = Path.Combine(Application.persistentDataPath, defaultDownloadDir);
		if (Application.platform == RuntimePlatform.Android && Directory.Exists("/storage/sdcard0"))
			this.path = Path.Combine("/storage/sdcard0", defaultDownloadDir);
		if (!Directory.Exists(this.path))
			Directory.CreateDirectory(this.path);
	}

	void Dispose()
	{
		// Resets all state, so Stop drops a transfer in flight silently: Update then sees no busy
		// flag and fires no event.
		data.bytes = null;
		data.text = null;
		data.texture = null;
		data.url = null;
		if (www != null)
			www.Dispose();
		www = null;
		isDownloading = false;
		isUploading = false;
		willSave = false;
		GC.Collect();
	}

	public void Stop()
	{
		Dispose();
	}
	#endregion



	#region Delegates
	//***************************** Delegates ****************************//

	public delegate void ErrorInDownload(string err);
	public delegate void Saved(string path);
	public delegate void Progress(float progress);
	public delegate void Complete(Data data);
	public delegate void UploadComplete(string msg);
	#endregion

	/// <summary>
	/// Holds the result of one download; text or texture is null when that form could not be read
	/// from the response.
	/// </summary>
	public struct Data
	{
		public string text;
		public Texture2D texture;
		public byte[] bytes;
		public string url;
	}
}
