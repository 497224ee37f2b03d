/*
 * Obtains a Steam auth session ticket for the signed-in user and presents its bytes, written as
 * hex text, as both the access token and the refresh token of an online session.
 */
using Carbon.Online;
using Carbon.Online.Authentication;
using Steamworks;
using System;

namespace Systems.Online.Steam.Authentication
{
  internal class AuthToken : IOnlineSession
  {
    public uint TicketHandle
    {
      get { return mTicket.m_HAuthTicket; }
    }

    public string AccessToken
    {
      get; private set;
    }

    public string RefreshToken
    {
      get; private set;
    }

    public int ExpireInSeconds
    {
      get; private set;
    }

    public AuthToken()
    {
      mTicketData = new byte[kMaxTicketSize];
      mTicketSize = 0;
    }

    public bool Load()
    {
      // Steam fills the buffer and reports the number of bytes written through mTicketSize.
      mTicket = SteamUser.GetAuthSessionTicket(mTicketData, kMaxTicketSize, out mTicketSize);

      // Did we just fail to get a legit ticket?
      if (mTicketSize < 1 || mTicket.m_HAuthTicket == 0)
      {
        return false;
      }

      // BitConverter writes dash-separated hex pairs, so the bytes 0x1A, 0x2B become "1A-2B".
      AccessToken = RefreshToken = BitConverter.ToString(mTicketData, 0, (int)mTicketSize);
      // Five hours, reported as 18000 seconds.
      ExpireInSeconds = (int)TimeSpan.FromHours(5).TotalSeconds;

      return true;
    }

    private const int kMaxTicketSize = 1024;
    private HAuthTicket mTicket;
    private readonly byte[] mTicketData;
    private uint mTicketSize;
  }
}
