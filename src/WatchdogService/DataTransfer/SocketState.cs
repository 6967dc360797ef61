/*
 * Per-connection receive state: the socket, a 1024-byte read buffer, and the hex text gathered so
 * far.
 */
using System.Net.Sockets;
using System.Text;

namespace ZennoTo.WatchdogService.DataTransfer
{
	/// <summary>
	/// データストレージ
	/// </summary>
	public class SocketState
	{
		public const int BufferSize = 1024;
		public Socket WorkSocket = null;
		public byte[] Buffer = new byte[SocketState.BufferSize];
		public StringBuilder Contents = new StringBuilder();
	}
}
