/*
 * Defines the JSON data contracts for a shared-chest transfer record and its receipt. It also
 * provides a serializer codec and two checks used when a receipt comes back: whether accepted
 * counts fit the offered counts, and whether a receipt answers a given sequence and hash.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace InventoryTweaks;

[DataContract]
public sealed class ChestTransaction
{
    [DataMember] public int version = 1;
    [DataMember] public int phase;
    [DataMember] public long character, sequence, world, chestUser;
    [DataMember] public uint chestId;
    [DataMember] public float radius;
    [DataMember] public bool nearby;
    [DataMember] public string? payload, hash;
    [DataMember] public int[]? accepted;
}

[DataContract]
public sealed class ChestReceipt
{
    [DataMember] public long sequence;
    [DataMember] public string? hash;
    [DataMember] public int[]? accepted;
}

public static class ChestTransactionCodec
{
    public static string Encode<T>(T value)
    {
        using var stream = new MemoryStream();
        new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
        return Encoding.UTF8.GetString(stream.ToArray());
    }
    /// <summary>
    /// Null, empty, or longer than 2,000,000 characters is rejected before parsing. Malformed JSON
    /// throws from the serializer itself.
    /// </summary>
    public static T Decode<T>(string? text)
    {
        if (string.IsNullOrEmpty(text) || text!.Length > 2_000_000) throw new InvalidDataException("Invalid transfer record size");
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
    }
    /// <summary>
    /// Requires equal lengths and, at each index, 0 ≤ accepted ≤ original. For example, [5,3] with
    /// [5,0] passes, but [5,3] with [5,4] fails.
    /// </summary>
    public static bool ValidCounts(int[]? original, int[]? accepted)
    {
        if (original == null || accepted == null || original.Length != accepted.Length) return false;
        for (var i = 0; i < original.Length; i++) if (original[i] < 0 || accepted[i] < 0 || accepted[i] > original[i]) return false;
        return true;
    }
    /// <summary>
    /// Returns 0 when no receipt exists yet or it is for an older sequence. It returns 1 for the
    /// same sequence and hash, and -1 for a newer sequence or a hash mismatch.
    /// </summary>
    public static int ReceiptMatch(ChestReceipt? receipt, long sequence, string hash)
    {
        if (receipt == null || receipt.sequence < sequence) return 0;
        return receipt.sequence == sequence && receipt.hash == hash ? 1 : -1;
    }
}
