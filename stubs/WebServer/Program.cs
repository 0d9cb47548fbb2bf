// Stand-in for the web server that UploadAndDownload downloads from and uploads to: a GET serves the
// files of the root folder, a POST saves the form's "file" part under root/<its "path" field>.
// Usage: dotnet run --project stubs/WebServer -- --root DIR [--urls http://127.0.0.1:8080]
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:8080");
string root = Path.GetFullPath(builder.Configuration["root"] ?? ".");
Directory.CreateDirectory(root);

WebApplication app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(root), ServeUnknownFileTypes = true });
app.Run(async context =>
{
	if (!HttpMethods.IsPost(context.Request.Method))
	{
		context.Response.StatusCode = StatusCodes.Status404NotFound;
		return;
	}
	IFormCollection form = await context.Request.ReadFormAsync();
	IFormFile file = form.Files["file"];
	string folder = Path.Combine(root, form["path"].ToString());
	Directory.CreateDirectory(folder);
	string saved = Path.Combine(folder, Path.GetFileName(file.FileName));
	using (FileStream stream = File.Create(saved))
		await file.CopyToAsync(stream);
	await context.Response.WriteAsync("Saved " + Path.GetRelativePath(root, saved) + ", " + file.Length + " bytes, frameCount " + form["frameCount"]);
});
app.Run();
