// Stand-in for the track server: a small ASP.NET Core app on 127.0.0.1 that signs users in from
// data/users.json, issues tokens, serves catalogs, survey questions and answer images per
// language, and stores uploaded tracks as files. Start: --urls http://127.0.0.1:PORT [--data DIR].
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TrackServerStandIn
{
	public static class TrackServer
	{
		public static WebApplication Create(string[] _args)
		{
			WebApplicationBuilder _builder = WebApplication.CreateBuilder(_args);
			_builder.Logging.SetMinimumLevel(LogLevel.Warning);
			WebApplication _app = _builder.Build();
			string _data = Path.GetFullPath(_app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
			string _tokens = Path.Combine(_data, "tokens.txt");
			Directory.CreateDirectory(Path.Combine(_data, "tracks"));
			object _lock = new object();

			// Tokens are kept as "token,userID" lines.
			string UserOfToken(string _token)
			{
				lock (_lock)
					return File.Exists(_tokens) ? File.ReadLines(_tokens).Select(_l => _l.Split(',')).FirstOrDefault(_p => _p[0] == _token)?[1] : null;
			}

			// A file of this language, or null for a language the server doesn't have.
			string LanguageFile(string _folder, string _lang, string _ext)
			{
				string _file = Path.Combine(_data, _folder, Path.GetFileName(_lang) + _ext);
				return File.Exists(_file) ? _file : null;
			}

			_app.MapPost("/services/user/login/", async (HttpRequest _request) =>
			{
				IFormCollection _form = await _request.ReadFormAsync();
				JsonNode _user = JsonNode.Parse(File.ReadAllText(Path.Combine(_data, "users.json"))).AsArray()
					.FirstOrDefault(_u => (string)_u["name"] == _form["username"] && (string)_u["password"] == _form["password"]);
				if (_user == null)
					return Results.StatusCode(403);
				string _token = Guid.NewGuid().ToString("N");
				lock (_lock)
					File.AppendAllText(_tokens, _token + "," + _user["id"] + "\n");
				Console.WriteLine("login " + _form["username"]);
				return Results.Json(new { userID = (string)_user["id"], userToken = _token });
			});

			_app.MapPost("/services/localization/app/{lang}", (string lang) =>
			{
				string _file = LanguageFile("lang", lang, ".json");
				return _file == null ? Results.NotFound() : Results.Text(File.ReadAllText(_file), "application/json");
			});

			// Answer images are named in the data file and served from this server.
			_app.MapPost("/services/questions/app/{lang}", (string lang, HttpRequest _request) =>
			{
				string _file = LanguageFile("questions", lang, ".json");
				if (_file == null)
					return Results.NotFound();
				JsonNode _questions = JsonNode.Parse(File.ReadAllText(_file));
				foreach (JsonNode _answer in _questions.AsArray().SelectMany(_q => _q["answers"].AsArray()))
					_answer["imageURL"] = _request.Scheme + "://" + _request.Host + "/images/" + (string)_answer["image"];
				return Results.Text(_questions.ToJsonString(), "application/json");
			});

			_app.MapGet("/images/{name}", (string name) =>
			{
				string _file = Path.Combine(_data, "images", Path.GetFileName(name));
				return File.Exists(_file) ? Results.File(_file, "image/png") : Results.NotFound();
			});

			_app.MapPost("/services/track/send/", async (HttpRequest _request) =>
			{
				string _body = await new StreamReader(_request.Body).ReadToEndAsync();
				JsonNode _track;
				try
				{
					_track = JsonNode.Parse(_body);
				}
				catch (Exception)
				{
					return Results.BadRequest();
				}
				if (_track?["trackData_points"] is not JsonArray _points || _track["extrainfo"] == null)
					return Results.BadRequest();
				string _user = UserOfToken((string)_track["token"] ?? "");
				if (_user == null)
					return Results.StatusCode(403);
				string _name = "track_" + _user + "_" + _track["trackStart"] + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json";
				File.WriteAllText(Path.Combine(_data, "tracks", _name), _body);
				Console.WriteLine("track from user " + _user + ": " + _points.Count + " points, start " + _track["trackStart_hr"] + ", end " + _track["trackEnd_hr"]);
				return Results.Ok();
			});
			return _app;
		}

		public static void Main(string[] _args)
		{
			Create(_args).Run();
		}
	}
}
