/*
 * Keeps one value in step between its owning player and the other peers. The owner (IsPlayer) sets
 * Value, which broadcasts through SendBytes. Every other copy subscribes to
 * NetworkGameHandler.OnMessageReceived at construction and accepts only messages tagged with
 * MessageID from PlayerID.
 */
using System;
using UnityEngine;

namespace WelbeVel.Networking
{
	public abstract class SyncVar<T> where T : struct
	{
		
		protected NetworkWriter writer;

		public readonly byte MessageID;
		public readonly string PlayerID;
		public readonly bool IsPlayer;
		
		protected T _value;

		public System.Action OnValueChanged;

		public SyncVar(byte _messageID, string _playerID, bool _isPlayer, System.Action callback=null)
		{
			MessageID = _messageID;
			PlayerID = _playerID;
			IsPlayer = _isPlayer;
			OnValueChanged = callback;

			if (!_isPlayer) NetworkGameHandler.OnMessageReceived += OnMessageReceived;
		}

		public T Value 
		{
			get {					
				return _value; 
			}
			set {
				if (IsPlayer)
				{
					if (!IsEqual(value)) 
					{
						_value = value;
						SendBytes ();
					}
				}
				else
					Debug.LogError ("Only the owner may adjust the value");
			}	
		}

		/// <summary>
		/// Non-owner copies must call this to unsubscribe; the owner never subscribed.
		/// </summary>
		public void Destroy()
		{
			if (!IsPlayer) NetworkGameHandler.OnMessageReceived -= OnMessageReceived;
		}

		protected void OnMessageReceived(string senderID, NetworkReader reader)
		{
		    if (reader.Data[0] != MessageID || senderID != PlayerID) return;
		    reader.ReadByte();
		    ReceiveBytes(reader);
		    if (OnValueChanged != null)
		        OnValueChanged();
		}

		protected virtual bool IsEqual(T value)
		{
			// The base version treats every value as changed, so each assignment is sent.
			return false;
		}

		protected virtual void ReceiveBytes(NetworkReader bytes)
		{			
		}

		protected virtual void SendBytes()
		{			
		}
	}
}
