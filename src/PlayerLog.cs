/*
 * Writes player messages to the shared log under the source name Player, at Error or Information
 * level, through a logger created from the global factory.
 */
using System;
using ZenriVel.DotNetShared;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib
{
	public class PlayerLog : Log
	{
		public const string LogSource = "Player"; 

		public PlayerLog() : base(Global.LogFactory.CreateLogger("PlayerLog"))
		{
		}

		public void LogError(string message, Exception exception = null)
		{
            Add(LogSource, message, LogLevel.Error, exception);
		}

		public void LogInfo(string message)
		{
            Add(LogSource, message, LogLevel.Information, null);
        }
		
	}
}
