// Stand-in for Steamworks' SteamNetworking: reliable, ordered P2P packets between the stand-in's
// users (SteamStandIn.Lobbies.cs), every call acting as the calling thread's user.
namespace Steamworks
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// P2P packets between users. Sessions open by themselves: a packet sent is a packet received.
	/// </summary>
	public static class SteamNetworking
	{
		/// <summary>
		/// Queues a copy of the first size bytes for the remote user, from the caller.
		/// </summary>
		public static bool SendP2PPacket(CSteamID remote, byte[] data, uint size, EP2PSend type)
		{
			lock (SteamStandIn.Sync)
			{
				var bytes = new byte[size];
				Array.Copy(data, bytes, size);
				SteamStandIn.Inbox(remote).Add(new KeyValuePair<CSteamID, byte[]>(SteamStandIn.CurrentUser, bytes));
				return true;
			}
		}

		/// <summary>
		/// Whether a packet waits for the caller, and the size of the next one.
		/// </summary>
		public static bool IsP2PPacketAvailable(out uint size)
		{
			lock (SteamStandIn.Sync)
			{
				var inbox = SteamStandIn.Inbox(SteamStandIn.CurrentUser);
				size = inbox.Count > 0 ? (uint)inbox[0].Value.Length : 0;
				return inbox.Count > 0;
			}
		}

		/// <summary>
		/// Takes the caller's next packet (the one IsP2PPacketAvailable reported), copying at most destSize bytes.
		/// </summary>
		public static bool ReadP2PPacket(byte[] dest, uint destSize, out uint size, out CSteamID remote)
		{
			lock (SteamStandIn.Sync)
			{
				var inbox = SteamStandIn.Inbox(SteamStandIn.CurrentUser);
				size = 0;
				remote = CSteamID.Nil;
				if (inbox.Count == 0)
					return false;

				var packet = inbox[0];
				inbox.RemoveAt(0);
				size = Math.Min((uint)packet.Value.Length, destSize);
				Array.Copy(packet.Value, dest, size);
				remote = packet.Key;
				return true;
			}
		}

		/// <summary>
		/// Sessions need no acceptance here.
		/// </summary>
		public static bool AcceptP2PSessionWithUser(CSteamID remote)
		{
			return true;
		}

		/// <summary>
		/// Ends the session with the remote user: the packets from it that the caller has not read are dropped.
		/// </summary>
		public static bool CloseP2PSessionWithUser(CSteamID remote)
		{
			lock (SteamStandIn.Sync)
			{
				SteamStandIn.Inbox(SteamStandIn.CurrentUser).RemoveAll(p => p.Key == remote);
				return true;
			}
		}
	}
}
