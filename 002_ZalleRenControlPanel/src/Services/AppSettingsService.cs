using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalleRen.ControlPanel.Services;

/// <summary>
/// Đọc/ghi appsettings.json của service (cài cạnh bảng điều khiển) dưới dạng cây JSON.
/// Khoá là đường dẫn qua các object lồng nhau, ví dụ ("Gate", "Device", "AntennaMask"); thiếu khoá
/// hoặc sai kiểu thì trả giá trị mặc định. Lưu lại cả file, giữ nguyên mọi khoá bảng điều khiển không biết.
/// </summary>
public sealed class AppSettingsService
{
    private static readonly JsonWriterOptions WriteOptions = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private JsonObject _root = new();

    public AppSettingsService(string? configPath = null)
    {
        ConfigPath = configPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
    }

    public string ConfigPath { get; }

    /// <summary>Ném lỗi khi file hỏng — MainForm hiện lỗi đó trong hộp thoại.</summary>
    public void Load()
    {
        JsonNode? node = JsonNode.Parse(File.ReadAllText(ConfigPath),
            new JsonNodeOptions { PropertyNameCaseInsensitive = true },
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        _root = node as JsonObject ?? throw new InvalidDataException("appsettings.json phải là một object JSON.");
    }

    public void Save()
    {
        using FileStream file = File.Create(ConfigPath);
        using Utf8JsonWriter writer = new(file, WriteOptions);
        _root.WriteTo(writer);
    }

    public bool Has(params string[] keys) => Find(keys) is not null;

    public int GetInt(int defaultValue, params string[] keys) =>
        Find(keys) is JsonValue v && v.TryGetValue(out int i) ? i : defaultValue;

    public bool GetBool(bool defaultValue, params string[] keys) =>
        Find(keys) is JsonValue v && v.TryGetValue(out bool b) ? b : defaultValue;

    public string GetString(string defaultValue, params string[] keys) =>
        Find(keys) is JsonValue v && v.TryGetValue(out string? s) ? s : defaultValue;

    public List<int> GetIntArray(params string[] keys) => GetArray<int>(keys);

    public List<string> GetStringArray(params string[] keys) => GetArray<string>(keys);

    public void SetInt(int value, params string[] keys) => Set(value, keys);

    public void SetBool(bool value, params string[] keys) => Set(value, keys);

    public void SetString(string value, params string[] keys) => Set(value, keys);

    public void SetIntArray(IEnumerable<int> values, params string[] keys) =>
        Set(new JsonArray(values.Select(v => (JsonNode?)v).ToArray()), keys);

    public void SetStringArray(IEnumerable<string> values, params string[] keys) =>
        Set(new JsonArray(values.Select(v => (JsonNode?)v).ToArray()), keys);

    /// <summary>
    /// Ghi mask + công suất anten vào entry của chi nhánh trong Gate:BranchProfiles (dạng
    /// GateBranchProfile mà service đọc); chưa có entry thì thêm mới.
    /// </summary>
    public void SetBranchProfileAntenna(string branchId, string? branchName, int mask, int[] power)
    {
        if (string.IsNullOrWhiteSpace(branchId))
        {
            return;
        }
        JsonObject gate = GetOrAddObject(_root, "Gate");
        if (gate["BranchProfiles"] is not JsonArray profiles)
        {
            profiles = new JsonArray();
            gate["BranchProfiles"] = profiles;
        }
        JsonObject? entry = profiles.OfType<JsonObject>().FirstOrDefault(p =>
            p["BranchId"] is JsonValue v && v.TryGetValue(out string? id) && string.Equals(id, branchId, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            entry = new JsonObject { ["Name"] = branchName ?? "", ["BranchId"] = branchId };
            profiles.Add(entry);
        }
        entry["AntennaMask"] = mask;
        entry["PowerPerAntenna"] = new JsonArray(power.Select(v => (JsonNode?)v).ToArray());
    }

    private JsonNode? Find(string[] keys)
    {
        JsonNode? node = _root;
        foreach (string key in keys)
        {
            node = node is JsonObject o && o.TryGetPropertyValue(key, out JsonNode? child) ? child : null;
        }
        return node;
    }

    private List<T> GetArray<T>(string[] keys) =>
        Find(keys) is JsonArray a
            ? a.OfType<JsonValue>().Where(v => v.TryGetValue(out T? _)).Select(v => v.GetValue<T>()).ToList()
            : new List<T>();

    /// <summary>Tạo các object còn thiếu trên đường dẫn (thay cả giá trị không phải object).</summary>
    private void Set(JsonNode value, string[] keys)
    {
        JsonObject parent = _root;
        foreach (string key in keys.Take(keys.Length - 1))
        {
            parent = GetOrAddObject(parent, key);
        }
        parent[keys[keys.Length - 1]] = value;
    }

    private static JsonObject GetOrAddObject(JsonObject parent, string key)
    {
        if (parent[key] is not JsonObject child)
        {
            child = new JsonObject();
            parent[key] = child;
        }
        return child;
    }
}
