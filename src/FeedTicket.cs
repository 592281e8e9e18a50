/*
 * A data-contract record carrying a character, a sequence, world and station identifiers, a
 * radius, a fuel flag and a payload; accepted starts at -1.
 */
using System.Runtime.Serialization;

namespace InventoryTweaks
{
    [DataContract]
    sealed class FeedTicket
    {
        [DataMember] public long character;
        [DataMember] public long sequence;
        [DataMember] public long world;
        [DataMember] public long stationUser;
        [DataMember] public uint stationId;
        [DataMember] public float radius;
        [DataMember] public bool fuel;
        [DataMember] public string payload;
        [DataMember] public int accepted = -1;
    }
}
