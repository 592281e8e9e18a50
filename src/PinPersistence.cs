/*
 * Stores per-character slot pins and pickup filters as JSON. PinCodec converts between PinDocument
 * and JSON and rejects a document whose version is not 1 or whose entries are malformed or
 * duplicated. PinFileStore keeps one file per character id. Load picks the newer of that file and
 * a JSON copy from the caller, falling back to a .bak file. Save writes a temporary file and swaps
 * it into place, keeping the previous file as the backup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Text;

namespace InventoryTweaks
{
    public static class PinCodec
    {
        public static string Serialize(PinDocument document)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PinDocument));
                serializer.WriteObject(stream, document);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static PinDocument Deserialize(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PinDocument));
                PinDocument document = (PinDocument)serializer.ReadObject(stream);
                if (document == null || document.version != 1)
                {
                    throw new InvalidDataException("Unsupported character settings document");
                }
                // Missing lists become empty lists, so callers can iterate without null checks.
                if (document.pins == null)
                {
                    document.pins = new List<SlotPin>();
                }
                if (document.filters == null)
                {
                    document.filters = new List<PickupFilterEntry>();
                }
                // Pins need non-negative coordinates and a prefab, and no two may share a cell.
                // For example, two pins at (2,0) throw. Upper bounds are not checked here.
                if (document.pins.Any(pin => pin == null || pin.x < 0 || pin.y < 0 ||
                        String.IsNullOrEmpty(pin.prefab)) ||
                    document.pins.GroupBy(pin => Tuple.Create(pin.x, pin.y))
                        .Any(group => group.Count() > 1))
                {
                    throw new InvalidDataException("Invalid slot bindings");
                }
                // Prefabs are compared ordinally, so "Wood" and "wood" count as different filters.
                if (document.filters.Any(filter => filter == null || String.IsNullOrEmpty(filter.prefab)) ||
                    document.filters.GroupBy(filter => filter.prefab, StringComparer.Ordinal)
                        .Any(group => group.Count() > 1))
                {
                    throw new InvalidDataException("Invalid pickup filter");
                }
                return document;
            }
        }
    }

    public sealed class PinFileStore
    {
        private readonly string directory;

        public PinFileStore(string directory)
        {
            this.directory = directory;
        }

        public string FilePath(long characterId)
        {
            // An id of zero is treated as not yet assigned. Other ids become invariant digits, so
            // 12345 maps to "12345.json".
            if (characterId == 0)
            {
                throw new ArgumentException("Character ID is not ready");
            }
            return Path.Combine(directory, characterId.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        /// <summary>
        /// Parse errors are kept rather than thrown, and the later one wins.
        /// </summary>
        public PinDocument Load(long characterId, string characterJson)
        {
            string path = FilePath(characterId);
            Exception error = null;
            PinDocument file = null;
            PinDocument character = null;
            if (File.Exists(path))
            {
                try
                {
                    file = PinCodec.Deserialize(File.ReadAllText(path, Encoding.UTF8));
                }
                catch (Exception exception)
                {
                    error = exception;
                }
            }
            if (!String.IsNullOrEmpty(characterJson))
            {
                try
                {
                    character = PinCodec.Deserialize(characterJson);
                }
                catch (Exception exception)
                {
                    error = exception;
                }
            }
            // The caller's copy wins only when its updatedUtcTicks is strictly greater, so ties go
            // to the file.
            if (character != null && (file == null || character.updatedUtcTicks > file.updatedUtcTicks))
            {
                return character;
            }
            if (file != null)
            {
                return file;
            }
            // The backup is read only when neither primary source parsed.
            if (File.Exists(path + ".bak"))
            {
                try
                {
                    return PinCodec.Deserialize(File.ReadAllText(path + ".bak", Encoding.UTF8));
                }
                catch (Exception exception)
                {
                    error = exception;
                }
            }
            // Throws only when some source failed and nothing usable was found. With no data at
            // all, a fresh document is returned.
            if (error != null)
            {
                throw new InvalidDataException("Cannot restore character bindings", error);
            }
            return new PinDocument();
        }

        public void Save(long characterId, string json)
        {
            // Parsing here only validates, so invalid JSON throws before anything on disk changes.
            PinCodec.Deserialize(json);
            string path = FilePath(characterId);
            Directory.CreateDirectory(directory);
            // Identical content skips the write, which leaves the existing backup untouched.
            if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == json)
            {
                return;
            }
            // The random suffix plus CreateNew keeps two saves from sharing one temporary file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    // No byte order mark is written. Flush(true) pushes the bytes to disk before
                    // the swap.
                    byte[] bytes = new UTF8Encoding(false).GetBytes(json);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    // File.Replace moves the old file to .bak, the file Load falls back to.
                    File.Replace(temporary, path, path + ".bak");
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            finally
            {
                // The temporary file still exists only if writing or swapping failed, so it is
                // removed here.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }
}
