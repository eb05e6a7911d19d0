/*
 * Holds a room participant's id and whether it is the local player, both set by SetNetworkPlayer.
 * Equality and hashing use only the id, so entities with one id match in lists and sets even if
 * IsOurself differs.
 */
namespace WelbeVel.Networking
{
    /// <summary>
    /// A player in the room. Two entities of one participant are equal.
    /// </summary>
    public class NetworkEntity
    {
        public string ParticipantId { get; private set; }
        public bool IsOurself { get; private set; }

        public void SetNetworkPlayer(string participantId, bool isMyself)
        {
            ParticipantId = participantId;
            IsOurself = isMyself;
        }

        public override bool Equals(object obj)
        {
            var other = obj as NetworkEntity;
            return other != null && other.ParticipantId == ParticipantId;
        }

        public override int GetHashCode()
        {
            return ParticipantId == null ? 0 : ParticipantId.GetHashCode();
        }
    }
}
