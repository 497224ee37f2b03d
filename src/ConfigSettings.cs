/*
 * Holds the Steam application ID plus a key and secret string for Steam setup.
 */
namespace Systems.Online.Steam
{
	using System;
	using Steamworks;
	using Size_t = System.UInt32;	//TYPEDEF unsigned int size_t;

	internal class ConfigSettings
	{
		public AppId_t AppId { get; set; }
		public string AppKey { get; set; }
		public string AppSecret { get; set; }
	}
}
