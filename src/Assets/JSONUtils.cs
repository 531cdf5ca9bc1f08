/*
 * Reads and writes JSON files through Newtonsoft.Json, resolving each relative path against
 * Unity's persistentDataPath. SaveJson and LoadJson work on files, and FromJson parses a string
 * already in memory.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;

namespace Assets
{
    public class JSONUtils
    {
        public static void SaveJson(object obj, string filePath)
        {
            JsonSerializer serializer = JsonSerializer.Create();

            // The path is relative to persistentDataPath, and StreamWriter replaces any existing
            // file with the same name.
            using (StreamWriter writer = new StreamWriter(Path.Combine(Application.persistentDataPath, filePath)))
            {
                serializer.Serialize(writer, obj);
            }
        }

        public static T LoadJson<T>(string filePath)
        {
            Debug.Log("JSON> Loading " + filePath);

            string path = Path.Combine(Application.persistentDataPath, filePath);
            // A missing file is logged and yields default(T), which is null for reference types.
            // Callers must handle that case.
            if (!File.Exists(path))
            {
                Debug.Log("JSON> File not found " + filePath);
                return default(T);
            }

            T result;
            using (StreamReader sr = new StreamReader(path))
            {
                var serializer = JsonSerializer.Create(new JsonSerializerSettings());
                result = (T)serializer.Deserialize(sr, typeof(T));

            }
            return result;
        }

        internal static T FromJson<T>(string json)
        {
            T result;
            using (StringReader sr = new StringReader(json))
            {
                var serializer = JsonSerializer.Create(new JsonSerializerSettings());
                result = (T)serializer.Deserialize(sr, typeof(T));
            }
            return result;
        }
    }
}
