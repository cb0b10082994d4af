/*
 * Defines the exception raised when a provider cannot be registered.
 */
namespace ZalnoNo.ADOInstaller 
{
	using System;

	public class InstallException : Exception 
	{
		public InstallException(string message) : base(message) 
		{
		}
	}
}
