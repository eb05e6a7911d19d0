namespace WelbeVel.Networking
{
    /// <summary>
    /// Receives the room and message callbacks of an ITransport.
    /// </summary>
    public interface ITransportListener
    {
        void OnRoomSetupProgress(float percent);
        void OnRoomConnected(bool success);
        void OnLeftRoom();
        void OnParticipantLeft(NetworkEntity participant);
        void OnPeersConnected(string[] participantIds);
        void OnPeersDisconnected(string[] participantIds);
        void OnRealTimeMessageReceived(bool isReliable, string senderId, NetworkReader data);
    }
}
