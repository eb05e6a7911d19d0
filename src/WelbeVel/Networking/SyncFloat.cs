/*
 * A float SyncVar whose owner broadcasts a 5-byte message, MessageID then the float, whenever
 * Value changes; the other peers read the float back.
 */
namespace WelbeVel.Networking
{
    public class SyncFloat : SyncVar<float>
    {
        public SyncFloat(byte _messageID, string _playerID, bool _isPlayer, System.Action callback = null) : base(_messageID, _playerID, _isPlayer, callback)
        {
        }

        protected override bool IsEqual(float value)
        {
            // Exact comparison, so assigning the current value sends nothing.
            return _value == value;
        }

        protected override void ReceiveBytes(NetworkReader reader)
        {
            _value = reader.ReadFloat();
        }

        protected override void SendBytes()
        {
            writer = new NetworkWriter(32);
            writer.Write(MessageID);
            writer.Write(_value);
            NetworkGameHandler.SendMessageToAll(true, writer.ToArray());
        }
    }
}
