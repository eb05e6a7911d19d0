/*
 * Keeps a network object's position and rotation matched across players. On the owning copy,
 * Update compares against the last values sent and broadcasts unreliably only on change, with
 * rotation as Euler angles. ReceiveData reads the two vectors at once, so the reader must already
 * be past the tag byte and ID.
 */
using UnityEngine;

namespace WelbeVel.Networking
{
    /// <summary>
    /// The owner sends position and rotation when they change (message 0, object ID, values); the
    /// copies apply them.
    /// </summary>
    public class SyncTransform : NetworkGameObject
    {
        private Vector3 lastPosition;
        private Quaternion lastRotation;

        void Update()
        {
            if (Owner == null || !IsOwner())
                return;
            if (transform.position == lastPosition && transform.rotation == lastRotation)
                return;
            lastPosition = transform.position;
            lastRotation = transform.rotation;
            var writer = new NetworkWriter(64);
            writer.Write((byte)0);
            writer.Write(ID);
            writer.Write(lastPosition);
            writer.Write(lastRotation.eulerAngles);
            NetworkGameHandler.SendMessageToAll(false, writer.ToArray());
        }

        public void ReceiveData(NetworkReader reader)
        {
            transform.position = reader.ReadVector3();
            transform.rotation = Quaternion.Euler(reader.ReadVector3());
        }
    }
}
