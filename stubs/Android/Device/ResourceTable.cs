// Text device: the app's resources (generated ids, Resources/ folder next to the binaries, manifest).
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace AndroidDevice;

internal sealed class ResourceTable
{
	public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
	public static readonly XNamespace AppNs = "http://schemas.android.com/apk/res-auto";

	// Designer class names to Android resource type names.
	static readonly Dictionary<string, string> TypeNames = new() {
		["Id"] = "id", ["Layout"] = "layout", ["String"] = "string", ["Color"] = "color", ["Style"] = "style",
		["Dimension"] = "dimen", ["Array"] = "array", ["Plurals"] = "plurals", ["Boolean"] = "bool",
		["Integer"] = "integer", ["Menu"] = "menu", ["Drawable"] = "drawable", ["Mipmap"] = "mipmap",
		["Xml"] = "xml", ["Raw"] = "raw", ["Animation"] = "anim", ["Font"] = "font",
	};

	// Platform strings the app may name as @android:string/...
	static readonly Dictionary<string, string> PlatformStrings = new() {
		["ok"] = "OK", ["cancel"] = "Cancel", ["yes"] = "Yes", ["no"] = "No", ["copy"] = "Copy",
	};

	readonly Dictionary<int, (string Type, string Name)> byId = new();
	readonly Dictionary<(string Type, string Name), int> byName = new();
	// values folder qualifier ("" for values, "de" for values-de ...) -> (type, name) -> value
	readonly Dictionary<string, Dictionary<(string, string), object>> values = new(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, XDocument> xmlCache = new();
	int nextPlatformId = 0x01020000;

	public string Dir { get; }
	public string PackageName { get; private set; } = "app";
	public string VersionName { get; private set; } = "1.0";
	public int VersionCode { get; private set; } = 1;
	public string Label { get; private set; }

	public ResourceTable(Assembly app, string binDir)
	{
		Dir = Path.Combine(binDir, "Resources");
		var designer = app.GetType("_Microsoft.Android.Resource.Designer.ResourceConstant");
		if (designer != null)
			foreach (var nested in designer.GetNestedTypes()) {
				var type = TypeNames.TryGetValue(nested.Name, out var t) ? t : nested.Name.ToLowerInvariant();
				foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
					if (f.IsLiteral && f.FieldType == typeof(int)) {
						var id = (int)f.GetRawConstantValue();
						byId[id] = (type, f.Name);
						byName[(type, f.Name)] = id;
					}
			}
		if (Directory.Exists(Dir))
			foreach (var dir in Directory.GetDirectories(Dir)) {
				var folder = Path.GetFileName(dir);
				if (folder != "values" && !folder.StartsWith("values-"))
					continue;
				var qualifier = folder == "values" ? "" : folder.Substring(7);
				var table = values.TryGetValue(qualifier, out var v) ? v : values[qualifier] = new();
				foreach (var file in Directory.GetFiles(dir, "*.xml"))
					LoadValues(XDocument.Load(file), table);
			}
		var manifestPath = Path.Combine(binDir, "AndroidManifest.xml");
		if (File.Exists(manifestPath)) {
			var manifest = XDocument.Load(manifestPath).Root;
			PackageName = (string)manifest.Attribute("package") ?? PackageName;
			VersionName = (string)manifest.Attribute(AndroidNs + "versionName") ?? VersionName;
			VersionCode = int.TryParse((string)manifest.Attribute(AndroidNs + "versionCode"), out var code) ? code : VersionCode;
			var label = (string)manifest.Element("application")?.Attribute(AndroidNs + "label");
			Label = label == null ? null : ResolveText(label, "");
		}
	}

	static void LoadValues(XDocument doc, Dictionary<(string, string), object> table)
	{
		foreach (var e in doc.Root.Elements()) {
			var name = (string)e.Attribute("name");
			if (name == null)
				continue;
			name = name.Replace('.', '_');
			switch (e.Name.LocalName) {
				case "string": table[("string", name)] = Unescape(e); break;
				case "string-array":
				case "array":
				case "integer-array": table[("array", name)] = e.Elements("item").Select(Unescape).ToArray(); break;
				case "plurals": table[("plurals", name)] = e.Elements("item").ToDictionary(i => (string)i.Attribute("quantity"), Unescape); break;
				case "color": table[("color", name)] = e.Value.Trim(); break;
				case "dimen": table[("dimen", name)] = e.Value.Trim(); break;
				case "bool": table[("bool", name)] = e.Value.Trim(); break;
				case "integer": table[("integer", name)] = e.Value.Trim(); break;
				case "style": table[("style", name)] = e; break;
			}
		}
	}

	/// <summary>Android's rules for string values: quotes keep spaces, backslash escapes.</summary>
	public static string Unescape(XElement e) => Unescape(e.Value);

	public static string Unescape(string s)
	{
		var sb = new StringBuilder();
		bool quoted = false, space = false;
		for (int i = 0; i < s.Length; i++) {
			var c = s[i];
			if (c == '"') {
				quoted = !quoted;
				continue;
			}
			if (c == '\\' && i + 1 < s.Length) {
				var n = s[++i];
				if (n == 'u' && i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out var code)) {
					sb.Append((char)code);
					i += 4;
				}
				else
					sb.Append(n switch { 'n' => '\n', 't' => '\t', _ => n });
				space = false;
				continue;
			}
			if (!quoted && char.IsWhiteSpace(c)) {
				if (!space)
					sb.Append(' ');
				space = true;
				continue;
			}
			space = false;
			sb.Append(c);
		}
		return sb.ToString().Trim(' ');
	}

	public (string Type, string Name)? Lookup(int id) => byId.TryGetValue(id, out var r) ? r : null;

	public string NameOf(int id) => id == 0 || id == -1 ? null : byId.TryGetValue(id, out var r) ? (r.Name) : "0x" + id.ToString("x8");

	public int GetId(string type, string name)
	{
		if (name.StartsWith("android:")) {
			name = name.Substring(8);
			if (!byName.TryGetValue(("android:" + type, name), out var pid)) {
				// Platform ids are handed out in order of first use from this counter, so they do
				// not match the fixed values of android.R.
				pid = nextPlatformId++;
				byName[("android:" + type, name)] = pid;
				byId[pid] = (type, "android:" + name);
			}
			return pid;
		}
		return byName.TryGetValue((type, name.Replace('.', '_')), out var id) ? id : 0;
	}

	/// <summary>A value of the given type, looked up for the locale first, then in values.</summary>
	public object GetValue(string type, string name, string locale)
	{
		foreach (var q in Qualifiers(locale))
			if (values.TryGetValue(q, out var table) && table.TryGetValue((type, name), out var value))
				return value;
		return null;
	}

	static IEnumerable<string> Qualifiers(string locale)
	{
		// Only locale qualifiers are tried, so a folder such as values-night or values-v21 is used
		// only when the locale string equals its qualifier; Android picks such folders by device
		// configuration.
		if (!string.IsNullOrEmpty(locale)) {
			var parts = locale.Replace('_', '-').Split('-');
			if (parts.Length > 1)
				yield return parts[0] + "-r" + parts[1].ToUpperInvariant();
			yield return parts[0];
		}
		yield return "";
	}

	public string GetString(int id, string locale)
	{
		var r = Lookup(id);
		if (r == null || r.Value.Type != "string")
			throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
		return GetValue("string", r.Value.Name, locale) as string
			?? throw new Android.Content.Res.Resources.NotFoundException("String resource " + r.Value.Name);
	}

	public string[] GetArray(int id, string locale)
	{
		var r = Lookup(id) ?? throw new Android.Content.Res.Resources.NotFoundException("Array resource ID #0x" + id.ToString("x"));
		var items = GetValue("array", r.Name, locale) as string[] ?? throw new Android.Content.Res.Resources.NotFoundException("Array resource " + r.Name);
		return items.Select(i => ResolveText(i, locale)).ToArray();
	}

	/// <summary>Text from a layout, menu or preference attribute: @string/ references or a literal.</summary>
	public string ResolveText(string value, string locale)
	{
		if (value == null)
			return null;
		if (value.StartsWith("@android:string/"))
			return PlatformStrings.TryGetValue(value.Substring(16), out var p) ? p : value.Substring(16);
		if (value.StartsWith("@string/"))
			return GetValue("string", value.Substring(8).Replace('.', '_'), locale) as string ?? value;
		if (value.StartsWith("\\@") || value.StartsWith("\\?"))
			return value.Substring(1);
		return value.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"");
	}

	/// <summary>The id an attribute like "@+id/name" or "@layout/name" names, 0 if none.</summary>
	public int ResolveReference(string value)
	{
		if (value == null || !value.StartsWith("@"))
			return 0;
		var v = value.TrimStart('@').Replace("+", "");
		var android = v.StartsWith("android:");
		if (android)
			v = v.Substring(8);
		var slash = v.IndexOf('/');
		if (slash < 0)
			return 0;
		var type = v.Substring(0, slash);
		var name = v.Substring(slash + 1);
		return GetId(type, android ? "android:" + name : name);
	}

	/// <summary>The XML of a layout, menu or xml resource.</summary>
	public XDocument GetXml(int id)
	{
		var r = Lookup(id) ?? throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
		var key = r.Type + "/" + r.Name;
		lock (xmlCache) {
			if (xmlCache.TryGetValue(key, out var doc))
				return doc;
			var path = Path.Combine(Dir, r.Type, r.Name + ".xml");
			if (!File.Exists(path))
				throw new Android.Content.Res.Resources.NotFoundException("Resource file " + key + ".xml");
			return xmlCache[key] = XDocument.Load(path);
		}
	}

	/// <summary>A dimension in pixels ("16dp", "@dimen/x", "12sp", "3px").</summary>
	public int Dimension(string value, float density)
	{
		if (value == null)
			return 0;
		if (value.StartsWith("@dimen/"))
			value = GetValue("dimen", value.Substring(7), null) as string ?? "0";
		var number = new string(value.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
		if (!float.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f))
			return 0;
		// Every unit other than px, including sp, pt, in and mm, is multiplied by the density as
		// dp is; Android scales sp by the font scale and converts pt, in and mm by physical size.
		return value.EndsWith("px") ? (int)f : (int)Math.Round(f * density);
	}
}
