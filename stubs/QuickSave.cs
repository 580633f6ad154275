// QuickSave の置き換え: ストアのアセットで、どのレジストリにもない。
// ルートごとに StorageLocation に JSON ファイルを 1 つ書き、キーのオブジェクトとして読み書きする。
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CI.QuickSave
{
    public static class QuickSaveGlobalSettings
    {
        public static string StorageLocation { get; set; } = AppContext.BaseDirectory;
    }

    public class QuickSaveException : Exception
    {
        public QuickSaveException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class QuickSaveReader
    {
        internal static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        private readonly JsonObject keys;

        private QuickSaveReader(JsonObject keys)
        {
            this.keys = keys;
        }

        internal static string PathOf(string root)
        {
            return Path.Combine(QuickSaveGlobalSettings.StorageLocation, root + ".json");
        }

        // ファイルがなければ空、読めなければ QuickSaveException
        internal static JsonObject Load(string root)
        {
            string path = PathOf(root);
            if (!File.Exists(path))
            {
                return new JsonObject();
            }
            try
            {
                return JsonNode.Parse(File.ReadAllText(path)).AsObject();
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is NullReferenceException)
            {
                throw new QuickSaveException($"{path} can't be read", e);
            }
        }

        public static QuickSaveReader Create(string root)
        {
            return new QuickSaveReader(Load(root));
        }

        public bool Exists(string key)
        {
            return keys.ContainsKey(key);
        }

        public void Read<T>(string key, Action<T> result)
        {
            try
            {
                result(keys[key].Deserialize<T>(options));
            }
            catch (Exception e) when (e is JsonException || e is NotSupportedException)
            {
                throw new QuickSaveException($"{key} can't be read", e);
            }
        }
    }

    public class QuickSaveWriter
    {
        private readonly string root;
        private readonly JsonObject keys;

        private QuickSaveWriter(string root, JsonObject keys)
        {
            this.root = root;
            this.keys = keys;
        }

        // ファイルにあるキーは残す。読めないファイルは書き直す
        public static QuickSaveWriter Create(string root)
        {
            try
            {
                return new QuickSaveWriter(root, QuickSaveReader.Load(root));
            }
            catch (QuickSaveException)
            {
                return new QuickSaveWriter(root, new JsonObject());
            }
        }

        public void Write<T>(string key, T value)
        {
            keys[key] = JsonSerializer.SerializeToNode(value, QuickSaveReader.options);
        }

        public void Commit()
        {
            Directory.CreateDirectory(QuickSaveGlobalSettings.StorageLocation);
            File.WriteAllText(QuickSaveReader.PathOf(root), keys.ToJsonString(QuickSaveReader.options));
        }
    }
}
