using System;

namespace uarm.Common.Tools
{
	/// <summary>
	/// Исключение программы
	/// </summary>
	public class OevException : Exception
	{
		public OevException(string message) : base(message)
		{
		}
	}
}
