/*
 * Carries a notice's string payload, which the notice managers pass to executors as the Data
 * entry.
 */
using System;
using Rice;

namespace Cooker
{
	public class NoticeEventArgs : EventArgs
	{
		public String Data;
		public NoticeEventArgs(String data)
		{
			Data = data;
		}
	}
}
